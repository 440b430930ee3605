using System;
using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    /// <summary>
    /// Represents Digital Output (DO) channel.
    /// </summary>
    public class DigitalOut : ChannelOut, IDigital
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalOut" /> class.
        /// </summary>
        /// <param name="channelNumber">The channel number used by the channel's parent device.</param>
        public DigitalOut(int channelNumber) : base()
        {
            // Uses the same digital channel range as the input channel, so a number valid for one
            // direction is valid for the other.
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            // Outputs are single bits, so values span 0 to 1.
            DataRange = new ReadOnlyRange<double>(0, 1);
        }

        /// <summary>
        /// Private so a channel number is always required.
        /// </summary>
        private DigitalOut()
        {
        }
    }
}
