/*
 * Models a DI-2108P counter input. The channel number must be in the protocol's counter range,
 * values span 0..65535, only last-sample acquisition is allowed, and ResetAsync asks the device's
 * protocol to reset the counter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

using Pribero.Collections;

using Pribero.Protocols.DI2108P;

using IChannel = Pribero.Devices.IChannel;
using IDevice = Pribero.Devices.IDevice;


namespace Pribero.Devices.DI2108P
{
    public class CounterIn : ChannelIn, ICounter
    {
        public CounterIn(int channelNumber)
        {
            if (!Protocols.DI2108P.Protocol.CounterChannelsRange.ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            DataRange = new ReadOnlyRange<double>(0, 65535);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample) });
        }


        public async Task ResetAsync(IDevice device)
        {
            await ResetAsync(device, CancellationToken.None);
        }

        /// <summary>
        /// Cancellation is checked once before sending. The device is cast directly to Device, so
        /// any other IDevice type throws InvalidCastException.
        /// </summary>
        public async Task ResetAsync(IDevice device, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await ((Device)device).Protocol.SendResetCounterAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the signed word as unsigned. For example, -32768 gives 0, -1 gives 32767 and 32767
        /// gives 65535.
        /// </summary>
        public override double ConvertFromRawData(Int16 sample) => (sample + 32768);

        private CounterIn() { }
    }
}
