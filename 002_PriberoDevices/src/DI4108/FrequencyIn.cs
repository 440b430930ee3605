using System;
using Pribero.Collections;
using Pribero.Protocols.DI4108;
using Pribero.Devices.Dynamic;

namespace Pribero.Devices.DI4108
{
    /// <summary>
    /// Represents a Frequency Input (FREQ) channel.
    /// </summary>
    public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, Dynamic.IFrequencyRanges, Dynamic.IMovingAverage
    {
        #region Fields

        /// <summary>
        /// Raw count scale for conversion: 0 to 65535, the unsigned 16-bit span.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;
        #endregion

        #region C_TOR'S

        /// <summary>
        /// Initializes a new instance of the <see cref="FrequencyIn" /> class.
        /// </summary>
        /// <param name="channelNumber">The channel number used by the channel's parent device.</param>
        public FrequencyIn(int channelNumber) : base()
        {
            //all supported frequency ranges measures frequency from 0Hz to upper edge of current range
            SupportedFrequencyRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new System.Collections.Generic.List<IReadOnlyRange<double>>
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
            
            // Checked after the supported ranges are built, but an invalid number still throws
            // before any other state is set.
            if (!Protocol.RateChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            // Must follow the list above because it indexes entry 0, the 0 to 10 Hz range;
            // DataRange tracks this property, so replacing it rescales later conversions.
            FrequencyRange = new Range<double>(SupportedFrequencyRanges[0]); //default range
            Number = channelNumber;
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new System.Collections.Generic.List<Type> { typeof(LastSample) });

            // Loop bound 65 is exclusive, giving factors 1 through 64 inclusive.
            var range = new System.Collections.Generic.List<int>();
            for (int i = 1; i < 65; i++)
            {
                range.Add(i); //range from 1 to 64 by 1
            }
            SupportedAveragingFactors = new ReadOnlyIndexerProperty<int>(range);
            // Every integer from 1 to 64 is present, so the set has no gaps.
            AreSupportedAveragingFactorsContinuous = true; //range is from 1 to 64 by 1
            // Default 32 lies inside the 1 to 64 list.
            AveragingFactor = 32; //default value
            // Conversion adds 32768 to the signed sample to land on this scale: raw -32768 becomes
            // count 0 and raw 32767 becomes 65535, the two ends of the count range.
            mCountRange = new Range<double>(0.0, ushort.MaxValue);
        }

        private FrequencyIn()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the range of data values for this channel.
        /// </summary>
        /// <value>A <see cref="IReadOnlyRange{T}" /> containing a range of data values for this channel.</value>
        public override IReadOnlyRange<double> DataRange => FrequencyRange;

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; protected set; }

        /// <summary>
        /// Settable; DataRange returns this instance, so conversions use whichever range is
        /// assigned here.
        /// </summary>
        public Range<double> FrequencyRange { get; set; }

        public IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; protected set; }

        public bool AreSupportedAveragingFactorsContinuous { get; protected set; }

        public int AveragingFactor { get; set; }

        /// <summary>
        /// Explicit interface member routes through the protected accessor so subclasses can
        /// override what the dynamic interface sees.
        /// </summary>
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IFrequencyRanges.SupportedFrequencyRanges => DynamicSupportedFrequencyRanges;

        /// <summary>
        /// Same routing as above for averaging factors.
        /// </summary>
        IReadOnlyIndexerProperty<int> Dynamic.IMovingAverage.SupportedAveragingFactors => DynamicSupportedAveragingFactors;

        #endregion



        #region Methods

        /// <summary>
        /// Converts data of type <see cref="short" /> to the appropriate data type for the channel.
        /// </summary>
        /// <param name="sample">The data sample from the DI-4108 device with raw data.</param>
        /// <returns>A data value of the appropriate type with the units of measure for the channel.</returns>
        public override double ConvertFromRawData(short sample)
            => mCountRange.TransposeValueBetweenRanges(sample + 32768, DataRange);
        #endregion

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedFrequencyRanges => SupportedFrequencyRanges;

        protected IReadOnlyIndexerProperty<int> DynamicSupportedAveragingFactors => SupportedAveragingFactors;
    }
}
