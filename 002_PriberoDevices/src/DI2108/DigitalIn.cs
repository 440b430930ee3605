/*
 * Models one DI-2108 digital input bit. The constructor checks the channel number against the
 * protocol's digital range, fixes the data range to 0..1 and allows only last-sample acquisition.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;

using Pribero.Protocols.DI2108;

using IChannel = Pribero.Devices.IChannel;


namespace Pribero.Devices.DI2108
{
    /// <summary>
    /// Represents a digital input channel on a DI-2108.
    /// </summary>
    public class DigitalIn : ChannelIn, IDigital
    {
        public DigitalIn(int channelNumber)
        {
            if (!Protocols.DI2108.Protocol.DigitalChannelsRange.ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            DataRange = new ReadOnlyRange<double>(0, 1);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample) });
        }

        /// <summary>
        /// The channel's bit is bit 8+Number of the raw word. For example, channel 2 with sample
        /// 0x0400 shifts right by 10, leaving 1.
        /// </summary>
        public override double ConvertFromRawData(short sample) => ((sample >> (8 + Number)) & 1);

        private DigitalIn() { }
    }
}
