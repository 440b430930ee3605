using Pribero.Collections;
using Pribero.Protocols.DI1110;
using System.Collections.Generic;

namespace Pribero.Devices.DI1110
{
    /// <summary>
    /// Represents an analog voltage input channel of the DI-111x series of devices.
    /// </summary>
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {
        /// <summary>
        /// The signed 12-bit count span used to scale samples into the hardware range.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;

        public AnalogVoltageIn(int channelNumber)
        {
            // Channel numbers here are one-based, while the protocol range is checked with the
            // zero-based value.
            if (!Protocol.AnalogChannelsRange.ContainsValue(channelNumber - 1))
                throw new System.ArgumentOutOfRangeException("channelNumber");
            Number = channelNumber;
            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>()
            {
                new ReadOnlyRange<double>(-10, 10) // ±10 V
                
            });
            // The copy lets HardwareRange be changed without altering the supported list.
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]);
            mCountRange = new ReadOnlyRange<double>(-2048, 2047);
        }

        /// <summary>
        /// Gets the maximum range of data that can be read.
        /// </summary>
        public override IReadOnlyRange<double> DataRange => HardwareRange;

        /// <summary>
        /// Gets a range of allowable measurement ranges supported by the hardware.
        /// </summary>
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }

        /// <summary>
        /// Gets or sets the expected measurement range of the input signal.
        /// </summary>
        public Range<double> HardwareRange { get; set; }

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges => DynamicSupportedHardwareRanges;

        /// <summary>
        /// Dividing by 16 reduces the 16-bit sample to a 12-bit count, and integer division
        /// truncates toward zero. For example, 32752 gives 2047, which is +10 V, and -32768 gives
        /// -2048, which is -10 V.
        /// </summary>
        public override double ConvertFromRawData(short sample) => mCountRange.TransposeValueBetweenRanges(sample / 16, DataRange);

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges => SupportedHardwareRanges;

        private AnalogVoltageIn()
        {
        }
    }
}
