/*
 * Describes one DI-1120 analog voltage input channel: it checks the channel number, offers six
 * symmetric hardware ranges from ±100 down to ±2, and allows four acquisition modes. The selected
 * HardwareRange also serves as DataRange, so ConvertFromRawData scales each signed 16-bit count
 * onto whichever range is selected when it runs. The Dynamic view returns the same range list as
 * the static property.
 */
using System;
using Pribero.Collections;
using Pribero.Protocols.DI1120;

namespace Pribero.Devices.DI1120
{
    /* 
     * Models the DI-1120's analog voltage input channel configuration.
     */
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {
        /// <summary>
        /// Source span of every conversion: the full signed 16-bit count range, -32768 to 32767.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;

        public AnalogVoltageIn(int channelNumber) : base()
        {
            // The protocol range is tested with channelNumber minus one, so channel numbering
            // starts one above that range's lowest value.
            if (!Protocol.AnalogChannelsRange.ContainsValue(channelNumber - 1))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber; //Single channel number.

            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(
                new System.Collections.Generic.List<IReadOnlyRange<double>>
                {
                    new ReadOnlyRange<double>(-100, 100),
                    new ReadOnlyRange<double>(-50, 50),
                    new ReadOnlyRange<double>(-20, 20),
                    new ReadOnlyRange<double>(-10, 10),
                    new ReadOnlyRange<double>(-5, 5),
                    new ReadOnlyRange<double>(-2, 2)
                });

            // Starts on the first and widest entry, ±100.
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]);
            
            mCountRange = new ReadOnlyRange<double>(-32768, 32767);

            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(
                new System.Collections.Generic.List<Type>
                {
                    typeof(LastSample),
                    typeof(CascadedIntegratorCombFilter),
                    typeof(MaximumSample),
                    typeof(MinimumSample)
                });
        }

        #region implement abstract class
        /// <summary>
        /// Because DataRange is the live HardwareRange, assigning a new HardwareRange changes the
        /// scale of every later conversion.
        /// </summary>
        public override IReadOnlyRange<double> DataRange
        {
            get { return HardwareRange; }
        }
        #endregion

        #region IAnalogVoltage
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }
        
        public Range<double> HardwareRange { get; set; }
        #endregion

        #region IAnalogVoltage, Dynamic
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges
        {
            get { return DynamicSupportedHardwareRanges; }
        }
        #endregion

        /// <summary>
        /// With ±10 selected, TransposeValueBetweenRanges carries the count from -32768..32767 onto
        /// -10..10.
        /// </summary>
        public override double ConvertFromRawData(short sample)
        {
            return mCountRange.TransposeValueBetweenRanges(sample, DataRange);
        }
        
        #region overridable methods    
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges
        {
            get { return SupportedHardwareRanges; }
        }
        #endregion
        
        #region obsolete developer code
       private AnalogVoltageIn() { }
        #endregion
    }
}
