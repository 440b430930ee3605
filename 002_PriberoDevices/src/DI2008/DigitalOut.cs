/*
 * Describes one DI-2008 digital output. It accepts only numbers in the protocol's digital channel
 * range and has a data range of 0 to 1, with values held in the inherited DataOut list.
 */
using System;

using Pribero.Collections;
using Pribero.Protocols.DI2008;

namespace Pribero.Devices.DI2008
{
    /*
     * Models the DI-2008's digital output channel configuration.
     */
    public class DigitalOut : ChannelOut, IDigital
    {
        public DigitalOut(int channelNumber) : base()
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;

            DataRange = new ReadOnlyRange<double>(0, 1);
        }

        #region obsolete developer code
        private DigitalOut() { }
        #endregion
    }
}
