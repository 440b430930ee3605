/*
 * Counter input channel for the DI2108. It checks its channel number directly against
 * CounterChannelsRange, allows only LastSample, turns raw samples into unsigned counts and can ask
 * the device to reset its counter.
 */
namespace Pribero.Devices.DI2108
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Pribero.Collections;
    using Pribero.Protocols.DI2108;
    public class CounterIn : ChannelIn, ICounter
    {
        public CounterIn(int channelNumber)
        {
            // Unlike AnalogVoltageIn, nothing is subtracted before the range check.
            if (!Protocol.CounterChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }
            else
            {
                Number = channelNumber;
                DataRange = new ReadOnlyRange<double>(0, UInt16.MaxValue);
                SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample) });
            }
        }
        public async Task ResetAsync(IDevice device)
        {
            await ResetAsync(device, CancellationToken.None);
        }
        public async Task ResetAsync(IDevice device, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Direct cast, so a non-Device throws InvalidCastException; no channel number travels
            // with the reset.
            await ((Device)device).Protocol.SendResetCounterAsync(cancellationToken).ConfigureAwait(false);
        }
        public override double ConvertFromRawData(short sample)
        {
            // Shifts signed samples into 0..65535: -32768 becomes 0, 0 becomes 32768 and 32767
            // becomes 65535.
            return checked(sample + 32768);
        }
        private CounterIn() { }
    }
}
