/*
 * Base class for DI-2108P input channels. It holds received values in DataIn, the chosen
 * acquisition mode (last sample until changed), and a fixed sample-rate range derived from the
 * protocol's base clock, divisor and decimation limits. Subclasses set Number, DataRange and the
 * allowed mode types, and they supply ConvertFromRawData. Rates are read from the device's clock
 * and scan list and set through ClosestMatchSampleRate2. The range seen through the Dynamic
 * interface divides the fixed range by the device's scanned input count and is cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Pribero.Collections;

using Pribero.Protocols.DI2108P;

using IChannel = Pribero.Devices.IChannel;
using IDevice = Pribero.Devices.IDevice;
using Dynamic = Pribero.Devices.Dynamic;


namespace Pribero.Devices.DI2108P
{
    /// <summary>
    /// Represents an input channel on a DI-2108P.
    /// </summary>
    public abstract class ChannelIn : IChannelIn, IAcquisitionMode, IChannelSampleRate, Dynamic.IAcquisitionMode, Dynamic.IReadOnlyChannelSampleRate
    {
        protected IAcquisitionModeType mAcquisitionMode;
        /// <summary>
        /// Cache for the Dynamic range. It is rebuilt only when its minimum no longer matches the
        /// current scan count.
        /// </summary>
        private IReadOnlyRange<double> _DynamicSupportedSampleRateRange;


        protected ChannelIn()
        {
            DataIn = new List<double>();
            // The slowest rate uses the largest divisor and decimation factor, and the fastest
            // uses the smallest of each.
            SupportedSampleRateRange = new ReadOnlyRange<double>(Protocols.DI2108P.Protocol.BaseClock / Protocols.DI2108P.Protocol.SampleRateRange.Maximum / Protocols.DI2108P.Protocol.DecimationFactorRange.Maximum, Protocols.DI2108P.Protocol.BaseClock / Protocols.DI2108P.Protocol.SampleRateRange.Minimum / Protocols.DI2108P.Protocol.DecimationFactorRange.Minimum);
            mAcquisitionMode = new LastSample();

            // Starts equal to the fixed range, so the first Dynamic query has something to compare
            // against.
            _DynamicSupportedSampleRateRange = SupportedSampleRateRange;
        }

        public abstract Double ConvertFromRawData(Int16 sample);

        public IList<Double> DataIn { get; private set; }
        public virtual Int32 Number { get; protected set; }
        public virtual IReadOnlyRange<Double> DataRange { get; protected set; }
        public virtual IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; protected set; }
        public virtual IAcquisitionModeType AcquisitionMode
        {
            get { return mAcquisitionMode; }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));

                // A mode is accepted if its runtime type is, or derives from or implements, any
                // supported type. Otherwise the setter throws and the previous mode stays in
                // place.
                foreach (Type type in SupportedAcquisitionModes)
                {
                    if (type.GetTypeInfo().IsAssignableFrom(value.GetType().GetTypeInfo()))
                    {
                        mAcquisitionMode = value;
                        return;
                    }
                }

                throw new ArgumentOutOfRangeException(nameof(value));
            }
        }
        public virtual IReadOnlyRange<Double> SupportedSampleRateRange { get; protected set; }

        IReadOnlyIndexerProperty<Type> Dynamic.IAcquisitionMode.SupportedAcquisitionModes { get { return DynamicSupportedAcquisitionModes; } }

        public virtual double GetSampleRate(IDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));

            Device dev = device as Device;
            if (dev == null) throw new ArgumentException("unsupported device type", nameof(device));

            // Rate = clock / first divisor / scanned inputs / Samples. For example, a clock of
            // 1,000,000 with divisor 1000, 4 scanned channels and Samples 5 gives 1000 / 4 / 5 =
            // 50.
            return (dev.BaseClock / dev.ClockDivisors[0] / dev.CountScanChannelsIn() / AcquisitionMode.Samples);
        }

        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));

            Device dev = device as Device;
            if (!(device is Device)) throw new ArgumentException("unsupported device type", nameof(device));
            // The check uses the fixed range, not the per-scan-count range returned through the
            // Dynamic interface.
            if (!SupportedSampleRateRange.ContainsValue(sampleRate)) throw new ArgumentOutOfRangeException(nameof(sampleRate));

            // Choosing the actual divisor and decimation values is left to
            // ClosestMatchSampleRate2.
            ClosestMatchSampleRate2.SetSampleRateOnInputChannel(dev, this, sampleRate);
        }

        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!(device is Device)) throw new ArgumentException("unsupported device type", nameof(device));

            return DynamicGetSupportedSampleRateRange(device);
        }


        protected IReadOnlyIndexerProperty<Type> DynamicSupportedAcquisitionModes { get { return SupportedAcquisitionModes; } }
        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));

            Device dev = device as Device;
            if (!(device is Device)) throw new ArgumentException("unsupported device type", nameof(device));

            int numberOfScanChannels = dev.CountScanChannelsIn();
            // Both ends are divided by the scan count. For example, with 4 scanned inputs, a fixed
            // range of 4..400 becomes 1..100.
            double dynamicMinimum = SupportedSampleRateRange.Minimum / numberOfScanChannels;
            // Both ends scale by the same count, so comparing the minimum detects a changed scan
            // count without allocating a new range on every call.
            if (_DynamicSupportedSampleRateRange.Minimum != dynamicMinimum)
                _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(dynamicMinimum, SupportedSampleRateRange.Maximum / numberOfScanChannels);
            return _DynamicSupportedSampleRateRange;
        }
    }
}
