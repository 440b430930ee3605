using System;
using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    /// <summary>
    /// Represents a Digital Input (DI) channel.
    /// </summary>
    public class DigitalIn : ChannelIn, IDigital
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalIn" /> class.
        /// </summary>
        /// <param name="channelNumber">The channel number used by the channel's parent device.</param>
        public DigitalIn(int channelNumber) : base()
        {
            // Validate before assigning so an out-of-range number never leaves a half-built
            // channel; the protocol's digital channel range is the only accepted set.
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            // Values are 0 or 1 because conversion keeps a single bit, 8 + Number, of the raw
            // sample; for channel 2 a sample of 0x0400 gives 1.
            DataRange = new ReadOnlyRange<double>(0, 1);
            // Last sample is the only acquisition mode offered.
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new System.Collections.Generic.List<Type> { typeof(LastSample) });
        }

        /// <summary>
        /// Parameterless constructor kept private so callers must supply a channel number.
        /// </summary>
        private DigitalIn()
        {
        }

        #region Methods

        /// <summary>
        /// Converts data of type <see cref="short" /> to the appropriate data type for the channel.
        /// </summary>
        /// <param name="sample">The data sample from the DI-4108 device with raw data.</param>
        /// <returns>A data value of the appropriate type with the units of measure for the channel.</returns>
        public override double ConvertFromRawData(short sample) => (sample >> (8 + Number)) & 0x0001;
        #endregion
    }
}
