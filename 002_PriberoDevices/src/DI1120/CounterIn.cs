/*
 * Describes the DI-1120 counter input. The channel number is checked against the protocol's
 * counter range as given, without an offset. Values span 0 to 65535, only LastSample is allowed,
 * and a reset is sent through the device's protocol.
 */
using System;
using Pribero.Collections;
using Pribero.Protocols.DI1120;
using System.Threading.Tasks;
using System.Threading;

namespace Pribero.Devices.DI1120
{
    /* 
     * Models the DI-1120's counter input channel configuration.
     */
    public class CounterIn : ChannelIn, ICounter
    {
        public CounterIn(int channelNumber) : base()
        {
            if (!Protocol.CounterChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;

            DataRange = new ReadOnlyRange<double>(0, 65535);

            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(
                new System.Collections.Generic.List<Type>
                {
                    typeof(LastSample)
                });
        }

        public async Task ResetAsync(IDevice device)
        {
            await ResetAsync(device, CancellationToken.None);
        }

        public async Task ResetAsync(IDevice device, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The device must be a Device, since any other type makes the cast throw
            // InvalidCastException. ConfigureAwait(false) lets the continuation run off the
            // caller's context.
            await ((Device)device).Protocol.SendResetCounterAsync(cancellationToken).ConfigureAwait(false);
        }

        public override double ConvertFromRawData(short sample)
        {
            // Shifts the signed count to unsigned: -32768 gives 0, 0 gives 32768 and 32767 gives
            // 65535, which fills DataRange.
            return sample + 32768;
        }

        #region obsolete developer code    
        private CounterIn() { }
        #endregion
    }
}
