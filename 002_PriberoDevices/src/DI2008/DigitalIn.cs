/*
 * Describes one DI-2008 digital input. The channel number must lie in the protocol's digital
 * channel range, values are only 0 or 1, and LastSample is the sole acquisition mode.
 */
using System;

using Pribero.Collections;
using Pribero.Protocols.DI2008;

namespace Pribero.Devices.DI2008
{
    /*
     * Models the DI-2008's digital input channel configuration.
     */
    public class DigitalIn : ChannelIn, IDigital
    {
        public DigitalIn(int channelNumber) : base()
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            
            Number = channelNumber;

            DataRange = new ReadOnlyRange<double>(0, 1);

            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(
                new System.Collections.Generic.List<Type>
                {
                    typeof(LastSample)
                });
        }

        public override double ConvertFromRawData(short sample)
        {
            // Channel bits start at bit 8. Channel 2 reads bit 10, so a raw 0x0400 gives 1 and
            // 0x0200 gives 0.
            return (sample >> (8 + Number)) & 0b1;
        }
        
        #region obsolete developer code
        private DigitalIn() { }
        #endregion
    }
}
