/*
 * Models a DI-2108 rate input that reports frequency. The constructor checks the channel against
 * the protocol's rate range and offers twelve full-scale ranges, from 0..10 up to 0..50000,
 * starting on the first. It allows only last-sample acquisition and offers moving-average factors
 * 1 through 64, with 32 as the default. Raw words are converted by mapping the 0..65535 count span
 * onto the current FrequencyRange, and the Dynamic interface members return the same lists as the
 * public ones.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;

using Pribero.Protocols.DI2108;

using IChannel = Pribero.Devices.IChannel;


namespace Pribero.Devices.DI2108
{
    /// <summary>
    /// Represents a frequency input channel on a DI-2108.
    /// </summary>
    public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, Dynamic.IFrequencyRanges, Dynamic.IMovingAverage
    {
        /// <summary>
        /// Count span of the raw word once it is offset to unsigned. It is the source range for
        /// every conversion.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;


        public FrequencyIn(int channelNumber)
        {
            if (!Protocols.DI2108.Protocol.RateChannelsRange.ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            SupportedFrequencyRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(0, 10),
                new ReadOnlyRange<double>(0, 20),
                new ReadOnlyRange<double>(0, 50),
                new ReadOnlyRange<double>(0, 100),
                new ReadOnlyRange<double>(0, 200),
                new ReadOnlyRange<double>(0, 500),
                new ReadOnlyRange<double>(0, 1000),
                new ReadOnlyRange<double>(0, 2000),
                new ReadOnlyRange<double>(0, 5000),
                new ReadOnlyRange<double>(0, 10000),
                new ReadOnlyRange<double>(0, 20000),
                new ReadOnlyRange<double>(0, 50000),
            });
            // A new Range built from the first entry (0..10). Because DataRange returns this
            // property, reassigning or editing it changes conversions at once.
            FrequencyRange = new Range<double>(SupportedFrequencyRanges[0]);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample) });
            List<int> averagingFactors = new List<int>();
            // Fills the factors 1 to 64 inclusive, so the list has 64 entries.
            for (int i = 1; i <= 64; ++i) averagingFactors.Add(i);
            SupportedAveragingFactors = new ReadOnlyIndexerProperty<int>(averagingFactors);
            AreSupportedAveragingFactorsContinuous = true;
            AveragingFactor = 32;

            mCountRange = new Range<double>(0, 65535);
        }

        /// <summary>
        /// DataRange has no storage of its own; it always reflects FrequencyRange.
        /// </summary>
        public override IReadOnlyRange<double> DataRange { get { return FrequencyRange; } }
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; protected set; }
        public Range<double> FrequencyRange { get; set; }
        public IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; protected set; }
        public bool AreSupportedAveragingFactorsContinuous { get; protected set; }
        public int AveragingFactor { get; set; }

        /// <summary>
        /// The explicit Dynamic members go through protected properties that return the same
        /// objects as the public ones.
        /// </summary>
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Devices.Dynamic.IFrequencyRanges.SupportedFrequencyRanges { get { return DynamicSupportedFrequencyRanges; } }
        IReadOnlyIndexerProperty<int> Devices.Dynamic.IMovingAverage.SupportedAveragingFactors { get { return DynamicSupportedAveragingFactors; } }

        /// <summary>
        /// Adding 32768 moves the signed word into 0..65535. Sample -32768 becomes count 0 and
        /// 32767 becomes 65535, the two ends of mCountRange, which are then mapped onto DataRange.
        /// </summary>
        public override double ConvertFromRawData(short sample) => mCountRange.TransposeValueBetweenRanges(sample + 32768, DataRange);


        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedFrequencyRanges { get { return SupportedFrequencyRanges; } }
        protected IReadOnlyIndexerProperty<int> DynamicSupportedAveragingFactors { get { return SupportedAveragingFactors; } }

        private FrequencyIn() { }
    }
}
