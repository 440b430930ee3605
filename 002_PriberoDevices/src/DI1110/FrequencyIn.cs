/*
 * Represents one frequency input channel that scales raw samples into a selectable full-scale
 * frequency range and holds a moving-average setting. The constructor builds twelve ranges, from
 * 0–10 up to 0–50000, starts with the narrowest, and offers averaging factors 1 through 64 with 32
 * as the default. ConvertFromRawData maps each sample through a 0–65535 count range into
 * DataRange. DataRange reads FrequencyRange, so assigning FrequencyRange rescales later
 * conversions. The Dynamic interfaces return the same lists as the static properties.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1110;
using System.Collections.Generic;

namespace Pribero.Devices.DI1110
{
	public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, Dynamic.IFrequencyRanges, Dynamic.IMovingAverage
	{

        #region protected
        protected IReadOnlyRange<double> mCountRange;
        #endregion



		public FrequencyIn(int channelNumber)
		{
			if (!Protocol.RateChannelsRange.ContainsValue(channelNumber))
			{
				throw new System.ArgumentOutOfRangeException("channelNumber");
			}

			Number = channelNumber;
			SupportedFrequencyRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>() {	new ReadOnlyRange<double>(0,10), 
																																new ReadOnlyRange<double>(0,20), 
																																new ReadOnlyRange<double>(0,50),
																																new ReadOnlyRange<double>(0,100), 
																																new ReadOnlyRange<double>(0,200), 
																																new ReadOnlyRange<double>(0,500),
																																new ReadOnlyRange<double>(0,1000), 
																																new ReadOnlyRange<double>(0,2000), 
																																new ReadOnlyRange<double>(0,5000),
																																new ReadOnlyRange<double>(0,10000), 
																																new ReadOnlyRange<double>(0,20000),
																																new ReadOnlyRange<double>(0,50000)});
			// Starts at 0 to 10. FrequencyRange is publicly settable, so callers can switch to any
			// other range.
			FrequencyRange = new Range<double>(SupportedFrequencyRanges[0]);

            List<int> supportedAveragingFactors = new List<int>();
            // Factors run from 1 to 64 inclusive with every integer present, which is why the set
            // is flagged continuous.
            for(int i=1; i<=64; ++i)
            {
                supportedAveragingFactors.Add(i);
            }
            SupportedAveragingFactors = new ReadOnlyIndexerProperty<int>(supportedAveragingFactors);
            AreSupportedAveragingFactorsContinuous = true;
            AveragingFactor = 32;

            // Unsigned 16-bit span; ConvertFromRawData shifts signed samples into it.
            mCountRange = new Range<double>(0, 65535);
        }

		private FrequencyIn() { }

		public override double ConvertFromRawData(short sample)
		{
			// The sum is computed as an int, so a short cannot overflow: -32768 becomes 0 and
			// lands at the bottom of FrequencyRange, and 32767 becomes 65535 and lands at the top.
			return mCountRange.TransposeValueBetweenRanges(sample + 32768, DataRange); //we map source counts to frequency range
		}

        public override IReadOnlyRange<double> DataRange
        {
            get { return FrequencyRange; }
        }


        #region IFrequency


        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges
        {
            get;
            protected set;
        }

        public Range<double> FrequencyRange
        {
            get;
            set;
        }

        public IReadOnlyIndexerProperty<int> SupportedAveragingFactors
        {
            get;
            protected set;
        }

        public bool AreSupportedAveragingFactorsContinuous
        {
            get;
            protected set;
        }

        public int AveragingFactor
        {
            get;
            set;
        }


        #endregion



        #region Dynamic IFrequency Members

        #region IFrequencyRanges Members


        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IFrequencyRanges.SupportedFrequencyRanges
        {
            get { return DynamicSupportedFrequencyRanges; }
        }


        #endregion
        #region IMovingAverage Members


        IReadOnlyIndexerProperty<int> Dynamic.IMovingAverage.SupportedAveragingFactors
        {
            get { return DynamicSupportedAveragingFactors; }
        }


        #endregion
        #endregion


        #region Dynamic IFrequency Protected Members

        #region IFrequencyRanges Members

        /// <summary>
        /// Protected property read by the explicit Dynamic member; it returns the same list as
        /// SupportedFrequencyRanges.
        /// </summary>
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedFrequencyRanges
        {
            get { return SupportedFrequencyRanges; }
        }


        #endregion
        #region IMovingAverage Members

        protected IReadOnlyIndexerProperty<int> DynamicSupportedAveragingFactors
        {
            get { return SupportedAveragingFactors; }
        }


        #endregion
        #endregion
    }
}
