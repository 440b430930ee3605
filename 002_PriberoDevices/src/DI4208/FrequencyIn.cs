/*
 * Models one frequency input that reports a 16-bit count scaled onto a selectable range, from 0–10
 * up to 0–50000. It also carries a moving-average factor from 1 to 64, with 32 as the default. Raw
 * samples are first moved from signed to unsigned counts, then rescaled from the count range onto
 * the current FrequencyRange. DataRange returns FrequencyRange, so a range change affects later
 * conversions. The Dynamic interfaces expose the same range and factor lists through protected
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4208;

namespace Pribero.Devices.DI4208
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, Dynamic.IFrequencyRanges, Dynamic.IMovingAverage
    {
        #region Protected Fields

        /// <summary>
        /// Span of raw counts after the signed-to-unsigned shift, 0 to 65535. It is the source
        /// range for conversion.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;

        #endregion

        #region Constructors

        public FrequencyIn(int channelNumber)
        {
            if (!Protocol.RateChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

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
                new ReadOnlyRange<double>(0, 50000)
            });
            // Starts at the narrowest range, 0 to 10, as a new Range built from the first entry.
            FrequencyRange = new Range<double>(SupportedFrequencyRanges[0]);

            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample) });

            // Builds the list 1, 2, …, 64. With the continuous flag set, these form an unbroken
            // run of factors.
            List<int> averagingFactors = new List<int>();
            for (int factor = 1; factor <= 64; factor++)
            {
                averagingFactors.Add(factor);
            }
            SupportedAveragingFactors = new ReadOnlyIndexerProperty<int>(averagingFactors);
            AreSupportedAveragingFactorsContinuous = true;
            // AveragingFactor is a plain property and is not checked against
            // SupportedAveragingFactors here.
            AveragingFactor = 32; // default

            mCountRange = new Range<double>(0, 65535);
        }

        private FrequencyIn()
        {
        }

        #endregion

        #region IFrequency Members

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; protected set; }
        public Range<double> FrequencyRange { get; set; }

        #endregion

        #region IMovingAverage Members

        public IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; protected set; }
        public bool AreSupportedAveragingFactorsContinuous { get; protected set; }
        public int AveragingFactor { get; set; }

        #endregion

        #region Dynamic

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IFrequencyRanges.SupportedFrequencyRanges
        {
            get { return DynamicSupportedFrequencyRanges; }
        }

        IReadOnlyIndexerProperty<int> Dynamic.IMovingAverage.SupportedAveragingFactors
        {
            get { return DynamicSupportedAveragingFactors; }
        }

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedFrequencyRanges
        {
            get { return SupportedFrequencyRanges; }
        }

        protected IReadOnlyIndexerProperty<int> DynamicSupportedAveragingFactors
        {
            get { return SupportedAveragingFactors; }
        }

        #endregion

        #region ChannelIn

        public override IReadOnlyRange<double> DataRange
        {
            get { return FrequencyRange; }
        }

        public override double ConvertFromRawData(short sample)
        {
            // Adding 32768 turns the signed sample into 0 to 65535 before rescaling. Raw 0 becomes
            // 32768, about the middle of mCountRange, and raw -32768 becomes 0, its lower end.
            return mCountRange.TransposeValueBetweenRanges(sample + 32768, DataRange);
        }

        #endregion
    }
}
