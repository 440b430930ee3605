/*
 * Defines a frequency input channel that scales each raw 16-bit sample onto the currently selected
 * frequency range. The constructor fills twelve supported ranges, from 0–10 up to 0–50000, selects
 * the first, and offers averaging factors 1 to 64 with 32 as the default. The Dynamic interface
 * members return the same lists as the static ones, through protected properties.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1120;
using System;
using System.Collections.Generic;

namespace Pribero.Devices.DI1120
{
    public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, Dynamic.IFrequencyRanges, Dynamic.IMovingAverage
    {
        protected IReadOnlyRange<double> mCountRange;

        public FrequencyIn(int channelNumber)
        {
            if (!Protocol.RateChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            Number = channelNumber;
            SupportedFrequencyRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>()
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
            // Starts on the narrowest range, 0 to 10; because DataRange returns FrequencyRange,
            // setting it later changes how samples are scaled.
            FrequencyRange = new Range<double>(SupportedFrequencyRanges[0]);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type>() { typeof(LastSample) });

            var averagingFactorList = new List<int>();
            for (int i = 1; i <= 64; i++)
            {
                averagingFactorList.Add(i);
            }

            // Every integer from 1 to 64 is listed, and the continuous flag states that there are
            // no gaps between them.
            SupportedAveragingFactors = new ReadOnlyIndexerProperty<int>(averagingFactorList);
            AreSupportedAveragingFactorsContinuous = true;

            AveragingFactor = 32;
            // Raw counts span 0 to 65535 once ConvertFromRawData has added its offset.
            mCountRange = new Range<double>(0, 65535);
        }

        public override IReadOnlyRange<double> DataRange => FrequencyRange;

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; protected set; }
        public Range<double> FrequencyRange { get; set; }
        public IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; protected set; }
        public bool AreSupportedAveragingFactorsContinuous { get; protected set; }
        public int AveragingFactor { get; set; }

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IFrequencyRanges.SupportedFrequencyRanges => DynamicSupportedFrequencyRanges;
        IReadOnlyIndexerProperty<int> Dynamic.IMovingAverage.SupportedAveragingFactors => DynamicSupportedAveragingFactors;


        /// <summary>
        /// Adding 32768 moves the signed short onto the count range, so raw -32768 becomes count 0
        /// and raw 32767 becomes count 65535. That count is then transposed from mCountRange into
        /// DataRange, which is the selected FrequencyRange.
        /// </summary>
        public override double ConvertFromRawData(short sample) => mCountRange.TransposeValueBetweenRanges(sample + 32768, DataRange);

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedFrequencyRanges => SupportedFrequencyRanges;
        protected IReadOnlyIndexerProperty<int> DynamicSupportedAveragingFactors => SupportedAveragingFactors;

        private FrequencyIn()
        {
        }
    }
}
