/*
 * Models one DI-2108 digital output. The constructor rejects numbers outside the protocol's
 * digital channel range and sets the data range to 0..1.
 */
using System;

using Pribero.Collections;

using Pribero.Protocols.DI2108;


namespace Pribero.Devices.DI2108
{
    /// <summary>
    /// Represents a digital output channel on a DI-2108.
    /// </summary>
    public class DigitalOut : ChannelOut, IDigital
    {
        public DigitalOut(int channelNumber)
        {
            if (!Protocols.DI2108.Protocol.DigitalChannelsRange.ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            DataRange = new ReadOnlyRange<double>(0, 1);
        }

        /// <summary>
        /// This constructor is private, so outside code must always supply a channel number.
        /// </summary>
        private DigitalOut() { }
    }
}
