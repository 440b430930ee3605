using Pribero.Collections;
using Pribero.Protocols.DI1110;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pribero.Devices.DI1110
{
    /// <summary>
    /// Represents an input channel of the DI-111x series of devices.
    /// </summary>
    public abstract class ChannelIn : IChannelIn, IChannelSampleRate, Dynamic.IReadOnlyChannelSampleRate
    {
        /// <summary>
        /// Highest per-channel scan rate multiplied by the total number of scan slots across
        /// analog, rate and counter channels. The dynamic maximum divides this by the number of
        /// active scan channels.
        /// </summary>
        private static double _MaxThroughputRate { get; } = Protocol.BaseClock / Protocol.ScanRateRange.Minimum / (Protocol.AnalogChannelsRange.Maximum + 1) * ((Protocol.AnalogChannelsRange.Maximum + 1) + 1 + Protocol.RateChannelsRange.Maximum + Protocol.CounterChannelsRange.Maximum);
        private IReadOnlyRange<double> _DynamicSupportedSampleRateRange;

        public abstract double ConvertFromRawData(short sample);

        /// <summary>
        /// Gets the data that has been read in from the device after calling the <see cref="IReadOnlyDevice.TransferInAsync(int)"/> or <see cref="IReadOnlyDevice.TransferInAsync(int, System.Threading.CancellationToken)"/> extension method.
        /// </summary>
        public IList<double> DataIn { get; private set; }

        public virtual int Number { get; protected set; }
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }
        /// <summary>
        /// Gets the range of supported sample rates.
        /// </summary>
        public virtual IReadOnlyRange<double> SupportedSampleRateRange { get; protected set; }

        /// <summary>
        /// Derived from the device clock and its first divisor. Only the concrete Device type is
        /// accepted.
        /// </summary>
        public virtual double GetSampleRate(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            var sType = device as Device;
            if (sType == null)
                throw new ArgumentException("unsupported device type", nameof(device));
            return sType.BaseClock / sType.ClockDivisors[0];
        }

        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));
            // Throws for any rate outside SupportedSampleRateRange.
            if (!SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        /// <summary>
        /// Checks the argument first, then delegates to the protected helper so derived classes can
        /// share the same logic.
        /// </summary>
        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));
            return DynamicGetSupportedSampleRateRange(device);
        }

        protected ChannelIn()
        {
            DataIn = new List<double>();
            // The minimum rate comes from the largest scan divisor and the maximum from the
            // smallest.
            SupportedSampleRateRange = new ReadOnlyRange<double>(Protocol.BaseClock / Protocol.ScanRateRange.Maximum, Protocol.BaseClock / Protocol.ScanRateRange.Minimum);
            // Starts as the static range. It is replaced only when the dynamic maximum changes.
            _DynamicSupportedSampleRateRange = SupportedSampleRateRange;
        }

        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            var sType = device as Device;
            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));
            // With one scan channel the full static maximum applies. With more channels, the
            // throughput is shared among them.
            var sampleRateDivisor = sType.CountScanChannelsIn();
            var dynamicSampleRateMaximum = sampleRateDivisor == 1 ? SupportedSampleRateRange.Maximum : _MaxThroughputRate / sampleRateDivisor;
            // Keeps returning the same range instance while the maximum is unchanged, and
            // allocates a new one only when it differs.
            if (_DynamicSupportedSampleRateRange.Maximum != dynamicSampleRateMaximum)
                _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum, dynamicSampleRateMaximum);
            return _DynamicSupportedSampleRateRange;
        }
    }

    /// <summary>
    /// Represents a counter input channel of the DI-111x series of devices.
    /// </summary>
    public class CounterIn : ChannelIn, ICounter
    {
        public CounterIn(int channelNumber)
        {
            if (!Protocol.CounterChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            Number = channelNumber;
            // Values from 0 to 65535 match an unsigned 16-bit counter.
            DataRange = new ReadOnlyRange<double>(0, 65535);
        }

        /// <summary>
        /// Resets the counter.
        /// </summary>
        /// <param name="device">The device to reset the counter on.</param>
        public async Task ResetAsync(IDevice device) => await ResetAsync(device, System.Threading.CancellationToken.None);

        /// <summary>
        /// Resets the counter.
        /// </summary>
        /// <param name="device">The device to reset the counter on.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the task.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous task.</returns>
        public async Task ResetAsync(IDevice device, System.Threading.CancellationToken cancellationToken)
        {
            // Checks cancellation before sending, so a token that is already cancelled sends
            // nothing.
            cancellationToken.ThrowIfCancellationRequested();
            // Requires a Device instance, because the reset is sent through its protocol.
            await ((Device)device).Protocol.SendResetCounterAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps the signed sample to an unsigned count. For example, -32768 gives 0 and 32767 gives
        /// 65535.
        /// </summary>
        public override double ConvertFromRawData(short sample) => sample + 32768;

        private CounterIn()
        {
        }
    }
}
