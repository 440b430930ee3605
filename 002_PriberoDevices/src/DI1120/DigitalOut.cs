/*
 * Defines a digital output channel that accepts only channel numbers inside the protocol's digital
 * range and holds values from 0 to 1.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1120;
using System;

namespace Pribero.Devices.DI1120
{
    public class DigitalOut : ChannelOut, IDigital
    {
        public DigitalOut(int channelNumber)
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            Number = channelNumber;
            DataRange = new ReadOnlyRange<double>(0, 1);
        }

        private DigitalOut()
        {
        }
    }
}
