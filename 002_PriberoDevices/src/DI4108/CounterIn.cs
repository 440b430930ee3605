/*
 * Models a DI4108 counter input with values from 0 to 65535 and only the LastSample mode. The
 * counter is cleared by a command sent through the device's protocol.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class CounterIn : ChannelIn, ICounter
    {
        #region Constructors

        public CounterIn(int channelNumber)
        {
            // Unlike AnalogVoltageIn, the number is checked against the protocol range as given,
            // without subtracting one.
            if (!Protocol.CounterChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

            Number = channelNumber;

            DataRange = new ReadOnlyRange<double>(0, 65535);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new System.Collections.Generic.List<Type> { typeof(LastSample) });
        }

        private CounterIn()
        {
        }

        #endregion

        #region ChannelCounter

        public async Task ResetAsync(IDevice device)
        {
            await ResetAsync(device, CancellationToken.None);
        }

        public async Task ResetAsync(IDevice device, CancellationToken cancellationToken)
        {
            // Cancellation is checked before any command goes out. The reset command itself
            // carries no channel number.
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            await ((Device)device).Protocol.SendResetCounterAsync(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region ChannelIn

        public override double ConvertFromRawData(short sample)
        {
            // Shifts the signed 16-bit sample up by 32768, so -32768 becomes 0 and 32767 becomes
            // 65535, matching DataRange.
            return sample + 32768;
        }

        #endregion
    }
}
