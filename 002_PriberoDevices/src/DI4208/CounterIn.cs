/*
 * Counter input channel that checks its channel number and allows only the LastSample mode. It
 * reports raw counts as values from 0 to 65535 and resets the counter through the device's
 * protocol.
 */
namespace Pribero.Devices.DI4208
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Collections;
    using Protocols.DI4208;

    public class CounterIn : ChannelIn, ICounter
    {
        public CounterIn(Int32 channelNumber)
        {
            if (!Protocol.CounterChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            this.Number = channelNumber;

            this.DataRange = new ReadOnlyRange<Double>(0, 0xFFFF);
            this.SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type>() { typeof(LastSample) });

        }

        public async Task ResetAsync(IDevice device)
        {
            await this.ResetAsync(device, CancellationToken.None);
        }

        public async Task ResetAsync(IDevice device, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The cast throws InvalidCastException when the device is not a Device.
            await ((Device)device).Protocol.SendResetCounterAsync(cancellationToken).ConfigureAwait(false);
        }

        public override Double ConvertFromRawData(Int16 sample)
        {
            // The signed sample is shifted by 32768 in int arithmetic: -32768 gives 0, 0 gives
            // 32768, 32767 gives 65535.
            return unchecked(sample + 32768);
        }

        private CounterIn()
        {
        }
    }
}
