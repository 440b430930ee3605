/*
 * Describes one DI-2008 frequency input channel. The constructor checks the number against the
 * protocol's rate channel range and offers twelve frequency ranges from 0–10 up to 0–50000. It
 * allows only LastSample and sets up a moving average with factors 1 to 64, defaulting to 32. The
 * selected FrequencyRange serves as DataRange, so ConvertFromRawData scales each count onto
 * whichever range is chosen when it runs. The Dynamic view returns the same range and factor lists
 * as the static properties.
 */
using System;
using Pribero.Collections;
using Pribero.Protocols.DI2008;

namespace Pribero.Devices.DI2008
{
    /*
     * Models the DI-2008's frequency input channel configuration.
     */
    public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, Dynamic.IFrequencyRanges, Dynamic.IMovingAverage
    {
        /// <summary>
        /// Source span of every conversion: raw counts after the shift to unsigned, 0 to 65535.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;
        
        public FrequencyIn(int channelNumber) : base()
        {
            if (!Protocol.RateChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;

            SupportedFrequencyRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(
                new System.Collections.Generic.List<IReadOnlyRange<double>>
                {
                     new ReadOnlyRange<double>(0, 10), //Hz
                     new ReadOnlyRange<double>(0, 20),
                     new ReadOnlyRange<double>(0, 50),
                     new ReadOnlyRange<double>(0, 100),
                     new ReadOnlyRange<double>(0, 200),
                     new ReadOnlyRange<double>(0, 500),
                     new ReadOnlyRange<double>(0, 1000),
                     new ReadOnlyRange<double>(0, 2000), //kHz
                     new ReadOnlyRange<double>(0, 5000),
                     new ReadOnlyRange<double>(0, 10000),
                     new ReadOnlyRange<double>(0, 20000),
                     new ReadOnlyRange<double>(0, 50000),
                });

            // Starts on the narrowest entry, 0 to 10.
            FrequencyRange = new Range<double>(SupportedFrequencyRanges[0]);

            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(
                new System.Collections.Generic.List<Type>
                {
                    typeof(LastSample)
                });
            
            // Every whole factor from 1 to 64 is listed with no gaps, which matches the continuous
            // flag set below.
            var supportedAveragingFactors = new System.Collections.Generic.List<int>();
            for(int i = 1; i <= 64; i++)
            {
                supportedAveragingFactors.Add(i);
            }
            
            SupportedAveragingFactors = new ReadOnlyIndexerProperty<int>(supportedAveragingFactors);
            AreSupportedAveragingFactorsContinuous = true;

            // The default of 32 lies inside the 1 to 64 list built above.
            AveragingFactor = 32;

            mCountRange = new Range<double>(0, 65535); //hardware units in Hertz
        }

        /// <summary>
        /// Because DataRange follows FrequencyRange live, a newly assigned FrequencyRange takes
        /// effect on the next conversion.
        /// </summary>
        public override IReadOnlyRange<double> DataRange
        {
            get { return FrequencyRange; }
        }
        
        #region IFrequencyRanges
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; protected set; }

        public Range<double> FrequencyRange { get; set; }
        #endregion
        
        #region IMovingAverage
        public IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; protected set; }

        public bool AreSupportedAveragingFactorsContinuous { get; protected set; }

        public int AveragingFactor { get; set; }
        #endregion
        
        #region IFrequencyRanges, IMovingAverage, Dynamic
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IFrequencyRanges.SupportedFrequencyRanges
        {
            get { return DynamicSupportedFrequencyRanges; }
        }
        
        IReadOnlyIndexerProperty<int> Dynamic.IMovingAverage.SupportedAveragingFactors
        {
            get { return DynamicSupportedAveragingFactors; }
        }
        #endregion
        
         public override double ConvertFromRawData(short sample)
         {
             // Adding 32768 first moves the signed sample onto mCountRange, so raw -32768 becomes
             // 0 and raw 32767 becomes 65535. TransposeValueBetweenRanges then carries that value
             // onto DataRange.
             return mCountRange.TransposeValueBetweenRanges(sample + 32768, DataRange);
         }
         
        #region overridable methods    
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedFrequencyRanges
        {
            get { return SupportedFrequencyRanges; }
        }
        
        protected IReadOnlyIndexerProperty<int> DynamicSupportedAveragingFactors
        {
            get { return SupportedAveragingFactors; }
        }
        #endregion
        
        #region obsolete developer code    
        private FrequencyIn() { }
        #endregion
    }
}
