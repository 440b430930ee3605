/*
 * Models one digital output line. It rejects numbers outside the protocol's digital channel range
 * and fixes DataRange at 0 to 1, the only values the line takes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4208;

namespace Pribero.Devices.DI4208
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class DigitalOut : ChannelOut, IDigital
    {
        #region Constructors

        public DigitalOut(int channelNumber)
        {
            if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

            Number = channelNumber;

            DataRange = new ReadOnlyRange<double>(0, 1);
        }

        private DigitalOut()
        {
        }

        #endregion
    }
}
