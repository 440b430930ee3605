/*
 * Models one digital input line as a channel whose value is a single inverted bit of a raw 16-bit
 * sample.
 */
using System;
using Pribero.Protocols.DI1100;
using ReadOnlyRangeDouble = Pribero.Collections.ReadOnlyRange<double>;


namespace Pribero.Devices.DI1100
{
    public class DigitalIn : ChannelIn, IDigital, IChannel
    {
        public DigitalIn(int channelNumber)
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }
            this.Number = channelNumber;
            this.DataRange = new ReadOnlyRangeDouble(0, 1);
        }

        /// <summary>
        /// Inverts the word and returns bit Number, so a 0 bit reads as 1. Example: sample 0b0101
        /// with Number 1 gives 1.
        /// </summary>
        public override double ConvertFromRawData(short sample)
        {
            return ( ( ~sample ) >> this.Number ) & 0b1;
        }

        private DigitalIn() { }
    }
}
