/*
 * Defines a digital input channel whose value, 0 or 1, comes from one bit of each raw sample.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1120;
using System;
using System.Collections.Generic;

namespace Pribero.Devices.DI1120
{
    public class DigitalIn : ChannelIn, IDigital
    {
        public DigitalIn(int channelNumber)
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            Number = channelNumber;
            DataRange = new ReadOnlyRange<double>(0, 1);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type>() { typeof(LastSample) });
        }

        /// <summary>
        /// Addition binds before the shift, so channel 2 reads bit 10 of the sample; the mask
        /// leaves 0 or 1.
        /// </summary>
        public override double ConvertFromRawData(short sample) => (sample >> 8 + Number) & 1;

        private DigitalIn()
        {
        }
    }
}
