using System;
using Pribero.Collections;
using Pribero.Devices.Dynamic;
using Pribero.Protocols.DI245;

namespace Pribero.Devices.DI245
{
    /// <summary>
    /// Represents an Analog Voltage Input (AIN) channel.
    /// </summary>
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {
        #region Fields

        /// <summary>
        /// Full signed 16-bit span, so raw samples map with no offset.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;
        #endregion

        #region C_TOR'S
        /// <summary>
        /// Initializes a new instance of the <see cref="AnalogVoltageIn" /> class.
        /// </summary>
        /// <param name="channelNumber">The channel number used by the channel's parent device.</param>
        public AnalogVoltageIn(int channelNumber) : base()
        {
            // Ordered from widest, plus or minus 50, down to narrowest, plus or minus 0.01; index
            // 0 is the default below.
            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new System.Collections.Generic.List<IReadOnlyRange<double>>
                                                                                                {
                                                                                                    new ReadOnlyRange<double>(-50, 50),
                                                                                                    new ReadOnlyRange<double>(-25, 25),
                                                                                                    new ReadOnlyRange<double>(-10, 10),
                                                                                                    new ReadOnlyRange<double>(-5, 5),
                                                                                                    new ReadOnlyRange<double>(-2.5, 2.5),
                                                                                                    new ReadOnlyRange<double>(-1, 1),
                                                                                                    new ReadOnlyRange<double>(-0.5, 0.5),
                                                                                                    new ReadOnlyRange<double>(-0.25, 0.25),
                                                                                                    new ReadOnlyRange<double>(-0.1, 0.1),
                                                                                                    new ReadOnlyRange<double>(-0.05, 0.05),
                                                                                                    new ReadOnlyRange<double>(-0.025, 0.025),
                                                                                                    new ReadOnlyRange<double>(-0.01, 0.01)
                                                                                                });

            // Channel numbers here are one-based while the protocol range is zero-based; checked
            // makes int.MinValue throw OverflowException instead of ArgumentOutOfRangeException.
            if (!Protocol.AnalogChannelsRange.ContainsValue(checked(channelNumber - 1)))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            
            // Default is the widest range, so at first raw -32768 maps to -50 and 32767 to +50.
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]); //default range
            Number = channelNumber;
            // Matches the short type's own limits, so every possible sample lies inside the count
            // range.
            mCountRange = new ReadOnlyRange<double>(-32768, 32767);
        }

        private AnalogVoltageIn()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the range of data values for this channel.
        /// </summary>
        /// <value>A <see cref="IReadOnlyRange{T}" /> containing a range of data values for this channel.</value>
        public override IReadOnlyRange<double> DataRange => HardwareRange;

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }

        /// <summary>
        /// Changing this rescales every later conversion, since DataRange returns it.
        /// </summary>
        public Range<double> HardwareRange { get; set; }

        /// <summary>
        /// Explicit interface member goes through the protected accessor so subclasses can
        /// substitute the list.
        /// </summary>
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges => DynamicSupportedHardwareRanges;

        #endregion

        #region Methods
        /// <summary>
        /// Converts data of type <see cref="short" /> to the appropriate data type for the channel.
        /// </summary>
        /// <param name="sample">The data sample from the DI-245 device with raw data.</param>
        /// <returns>A data value of the appropriate type with the units of measure for the channel.</returns>
        public override double ConvertFromRawData(short sample)
            => mCountRange.TransposeValueBetweenRanges(sample, DataRange);
        #endregion

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges => SupportedHardwareRanges;
    }
}
