/*
 * Models one DI2108 analog voltage input channel and turns raw 16-bit samples into voltages. The
 * constructor validates the channel number, offers a single hardware range of -10 to 10 and four
 * acquisition modes. ConvertFromRawData then maps each sample from the full Int16 count range onto
 * whatever HardwareRange currently holds.
 */
namespace Pribero.Devices.DI2108
{
    using System;
    using System.Collections.Generic;
    using Pribero.Collections;
    using Pribero.Protocols.DI2108;
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {
        /// <summary>
        /// Full signed 16-bit span, -32768 to 32767, used as the source range of every conversion.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;
        /// <summary>
        /// Follows HardwareRange, so assigning a new HardwareRange changes how every later sample
        /// converts.
        /// </summary>
        public override IReadOnlyRange<double> DataRange { get { return HardwareRange; } }
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }
        public Range<double> HardwareRange { get; set; }
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges { get { return DynamicSupportedHardwareRanges; } }
        public AnalogVoltageIn(int channelNumber)
        {
            // Tests channelNumber - 1 against AnalogChannelsRange, so channel 1 is checked as 0.
            // Checked subtraction makes int.MinValue throw OverflowException instead of wrapping.
            if (!Protocol.AnalogChannelsRange.ContainsValue(checked(channelNumber - 1)))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }
            else
            {
                Number = channelNumber;
                SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>> { new ReadOnlyRange<double>(-10, 10) });
                HardwareRange = new Range<double>(SupportedHardwareRanges[0]);
                mCountRange = new ReadOnlyRange<double>(Int16.MinValue, Int16.MaxValue);
                SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample), typeof(MinimumSample), typeof(MaximumSample), typeof(CascadedIntegratorCombFilter) });
            }
        }
        public override double ConvertFromRawData(short sample)
        {
            return mCountRange.TransposeValueBetweenRanges(sample, DataRange);
        }
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges { get { return SupportedHardwareRanges; } }
        /// <summary>
        /// Private, so outside code must go through the validating constructor to get an instance.
        /// </summary>
        private AnalogVoltageIn() { }
    }
}
