/*
 * Represents one digital input bit, whose channel number must lie in the protocol's digital range,
 * and reads a value of 0 or 1.
 */
using System;

using Pribero.Collections;
using Pribero.Protocols.DI245;

namespace Pribero.Devices.DI245
{
    public class DigitalIn : ChannelIn, IDigital
    {
        public DigitalIn(Int32 channelNumber)
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

            Number = channelNumber;
            DataRange = new ReadOnlyRange<Double>(0.0, 1.0);
        }

        /// <summary>
        /// Because + binds tighter than &gt;&gt;, the sample shifts right by 8 + Number; for
        /// example, Number 2 reads bit 10.
        /// </summary>
        public override Double ConvertFromRawData(Int16 sample) =>
            (sample >> 8 + Number) & 1;

        private DigitalIn() { }
    }
}
