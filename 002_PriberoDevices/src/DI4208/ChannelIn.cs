/*
 * Base class for DI4208 input channels. It keeps converted samples in DataIn, checks each new
 * acquisition mode against the types a derived class lists, and works out sample rates from
 * Protocol clock constants and a Device's clock settings. Derived constructors must set Number,
 * DataRange and SupportedAcquisitionModes. The base constructor sets the fixed rate range and a
 * LastSample mode. The dynamic interfaces report a range whose maximum drops as more scan channels
 * are active on the device.
 */
namespace Pribero.Devices.DI4208
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Collections;
    using Protocols.DI4208;

    using DynamicIAcquisitionMode = Dynamic.IAcquisitionMode;
    using DynamicIReadOnlyChannelSampleRate = Dynamic.IReadOnlyChannelSampleRate;

    public abstract class ChannelIn : IChannelIn, IAcquisitionMode, IChannelSampleRate, DynamicIAcquisitionMode, DynamicIReadOnlyChannelSampleRate
    {
        /// <summary>
        /// Each derived channel defines how one raw 16-bit sample maps to a value in its DataRange.
        /// </summary>
        public abstract double ConvertFromRawData(Int16 sample);

        public IList<Double> DataIn { get; }

        public virtual Int32 Number { get; protected set; }

        public virtual IReadOnlyRange<Double> DataRange { get; protected set; }

        public virtual IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; protected set; }

        public virtual IAcquisitionModeType AcquisitionMode
        {
            get { return mAcquisitionMode; }
            set
            {
                // Accepting null would leave GetSampleRate failing later on
                // AcquisitionMode.Samples.
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                foreach (var supportedAcquisitionMode in SupportedAcquisitionModes)
                {
                    // Matching uses the runtime type, so a subclass of a listed mode type is also
                    // accepted.
                    if (supportedAcquisitionMode.GetTypeInfo().IsAssignableFrom(value.GetType().GetTypeInfo()))
                    {
                        mAcquisitionMode = value;
                        return;
                    }
                }

                // Reached when no listed type fits, and the previous mode is kept.
                throw new ArgumentOutOfRangeException(nameof(value));
            }
        }

        public virtual IReadOnlyRange<Double> SupportedSampleRateRange { get; protected set; }

        public virtual Double GetSampleRate(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            var dev = device as Device;
            if (dev == null)
                throw new ArgumentException("unsupported device type", nameof(device));

            // Example: if BaseClock is 1000, ClockDivisors[0] is 10 and the mode has 4 samples,
            // the result is 1000 / 10 / 4 = 25.
            return (dev.BaseClock / dev.ClockDivisors[0]) / this.AcquisitionMode.Samples;
        }

        public virtual void SetSampleRate(IDevice device, Double sampleRate)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            var dev = device as Device;
            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));

            // Only the fixed range is checked here, not the narrower per-device range from the
            // dynamic interface.
            if (!this.SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));

            ClosestMatchSampleRate1.SetSampleRateOnInputChannel(dev, this, sampleRate);
        }

        IReadOnlyIndexerProperty<Type> DynamicIAcquisitionMode.SupportedAcquisitionModes { get { return this.DynamicSupportedAcquisitionModes; } }

        IReadOnlyRange<Double> DynamicIReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));

            return DynamicGetSupportedSampleRateRange(device);
        }

        protected ChannelIn()
        {
            this.DataIn = new List<Double>();

            // The lowest rate divides by the largest scan rate and decimation values, and the
            // highest rate by the smallest.
            this.SupportedSampleRateRange = new ReadOnlyRange<Double>((Protocol.BaseClock / Protocol.ScanRateRange.Maximum) / Protocol.DecimationFactorRange.Maximum, (Protocol.BaseClock / Protocol.ScanRateRange.Minimum) / Protocol.DecimationFactorRange.Minimum);

            this.mAcquisitionMode = new LastSample();
            // The cache must start non-null because DynamicGetSupportedSampleRateRange reads its
            // Maximum before any replacement.
            _DynamicSupportedSampleRateRange = this.SupportedSampleRateRange;
        }

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedAcquisitionModes
        {
            get { return this.SupportedAcquisitionModes; }
        }

        protected IReadOnlyRange<Double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            var dev = device as Device;
            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));

            var activeChannelCount = dev.CountScanChannelsIn();
            // A single active channel gets the full fixed maximum. With n channels the shared
            // throughput is split evenly, so 4 channels each get _MaxThroughputRate / 4.
            var max = (activeChannelCount == 1) ? this.SupportedSampleRateRange.Maximum : (_MaxThroughputRate / activeChannelCount);

            // The range object is rebuilt only when the maximum changes, so repeated calls with
            // the same channel count return the same instance.
            if (_DynamicSupportedSampleRateRange.Maximum != max)
                _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(this.SupportedSampleRateRange.Minimum, max);

            return _DynamicSupportedSampleRateRange;
        }

        private IReadOnlyRange<Double> _DynamicSupportedSampleRateRange;

        protected IAcquisitionModeType mAcquisitionMode;
        /// <summary>
        /// Computed once per type from Protocol constants: a per-channel rate from the base clock,
        /// times a channel total made of analog, rate, counter and one extra slot.
        /// </summary>
        private static Double _MaxThroughputRate { get; } = (Protocol.BaseClock / Protocol.ScanRateRange.Minimum / (Protocol.AnalogChannelsRange.Maximum + 1)) * (Protocol.AnalogChannelsRange.Maximum + 1 + 1 + Protocol.RateChannelsRange.Maximum + Protocol.CounterChannelsRange.Maximum);
    }
}
