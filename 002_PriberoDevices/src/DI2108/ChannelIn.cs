/*
 * Shared base for DI2108 input channels: it keeps received values in DataIn, the channel number,
 * data range and chosen acquisition mode. It also computes sample rates for a Device. Derived
 * constructors must fill SupportedAcquisitionModes, because the AcquisitionMode setter checks
 * every new value against it. A rate comes from the device's base clock, its first clock divisor
 * and the mode's Samples count. The per-device rate limit shrinks as more channels are scanned.
 */
namespace Pribero.Devices.DI2108
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Pribero.Collections;
    using Pribero.Protocols.DI2108;
    public abstract class ChannelIn : IChannelIn, IAcquisitionMode, IChannelSampleRate, Dynamic.IAcquisitionMode, Dynamic.IReadOnlyChannelSampleRate
    {
        /// <summary>
        /// Total throughput is BaseClock / ScanRateRange.Minimum, split over
        /// AnalogChannelsRange.Maximum + 1 channels, then multiplied by a slot count. That count is
        /// the analog channels plus one plus the rate and counter channel maxima; checked makes
        /// integer overflow throw.
        /// </summary>
        private static double _MaxThroughputRate { get; } = checked((Protocol.BaseClock / Protocol.ScanRateRange.Minimum / (Protocol.AnalogChannelsRange.Maximum + 1)) * (Protocol.AnalogChannelsRange.Maximum + 1 + 1 + Protocol.RateChannelsRange.Maximum + Protocol.CounterChannelsRange.Maximum));
        /// <summary>
        /// Backing field read by GetSampleRate; starts as LastSample.
        /// </summary>
        protected IAcquisitionModeType mAcquisitionMode;
        /// <summary>
        /// Cached result of DynamicGetSupportedSampleRateRange, replaced only when the computed
        /// maximum changes.
        /// </summary>
        private IReadOnlyRange<double> _DynamicSupportedSampleRateRange;
        public IList<double> DataIn { get; private set; }
        public virtual int Number { get; protected set; }
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }
        public abstract double ConvertFromRawData(short sample);
        public virtual IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; protected set; }
        public virtual IAcquisitionModeType AcquisitionMode
        {
            get { return mAcquisitionMode; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                else
                {
                    // Accepts the value if its runtime type equals or derives from any listed
                    // type, so a subclass of LastSample passes. If no type matches, it throws
                    // ArgumentOutOfRangeException.
                    foreach (var acquisitionMode in SupportedAcquisitionModes)
                    {
                        if (acquisitionMode.GetTypeInfo().IsAssignableFrom(value.GetType().GetTypeInfo()))
                        {
                            mAcquisitionMode = value;
                            return;
                        }
                    }
                    throw new ArgumentOutOfRangeException("value");
                }
            }
        }
        public virtual IReadOnlyRange<double> SupportedSampleRateRange { get; protected set; }
        public virtual double GetSampleRate(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            else if (device is Device)
            {
                Device nativeDevice = (Device)device;
                // Rate is BaseClock / ClockDivisors[0] / Samples; for example, a clock quotient of
                // 1000 with Samples 4 gives 250.
                return (nativeDevice.BaseClock / nativeDevice.ClockDivisors[0]) / AcquisitionMode.Samples;
            }
            else
            {
                throw new ArgumentException("unsupported device type", "device");
            }
        }
        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            else if (device is Device)
            {
                Device nativeDevice = (Device)device;
                // Checked against the fixed SupportedSampleRateRange, not the per-device range
                // from DynamicGetSupportedSampleRateRange.
                if (!SupportedSampleRateRange.ContainsValue(sampleRate))
                {
                    throw new ArgumentOutOfRangeException("sampleRate");
                }
                else
                {
                    // Passes the device, this channel and the requested rate on to
                    // ClosestMatchSampleRate1.
                    ClosestMatchSampleRate1.SetSampleRateOnInputChannel(nativeDevice, this, sampleRate);
                }
            }
            else
            {
                throw new ArgumentException("unsupported device type", "device");
            }
        }
        IReadOnlyIndexerProperty<Type> Dynamic.IAcquisitionMode.SupportedAcquisitionModes { get { return DynamicSupportedAcquisitionModes; } }
        /// <summary>
        /// Explicit Dynamic member: rejects null and non-Device arguments, then returns the
        /// per-device range.
        /// </summary>
        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            else if (device is Device)
            {
                return DynamicGetSupportedSampleRateRange(device);
            }
            else
            {
                throw new ArgumentException("unsupported device type", "device");
            }
        }
        protected ChannelIn()
        {
            DataIn = new List<double> { };
            // The slowest rate uses the largest scan divisor and decimation factor; the fastest
            // uses the smallest of both.
            SupportedSampleRateRange = new ReadOnlyRange<double>(Protocol.BaseClock / Protocol.ScanRateRange.Maximum / Protocol.DecimationFactorRange.Maximum, Protocol.BaseClock / Protocol.ScanRateRange.Minimum / Protocol.DecimationFactorRange.Minimum);
            // Set on the field, not through AcquisitionMode, because SupportedAcquisitionModes is
            // still null while this base constructor runs and the setter's loop would fail on it.
            mAcquisitionMode = new LastSample();
            // The cache starts as the static range itself, so with one scan channel nothing is
            // ever replaced.
            _DynamicSupportedSampleRateRange = SupportedSampleRateRange;
        }
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedAcquisitionModes { get { return SupportedAcquisitionModes; } }
        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            else if (device is Device)
            {
                Device nativeDevice = (Device)device;
                int numberOfScanChannels = nativeDevice.CountScanChannelsIn();
                // One scanned channel gets the full static maximum, while n channels share
                // _MaxThroughputRate; for example, 8000 over 4 channels gives 2000.
                double maxScanRate = (numberOfScanChannels == 1) ? SupportedSampleRateRange.Maximum : _MaxThroughputRate / numberOfScanChannels;
                // Rebuilt only on change, so repeated calls with the same channel count return the
                // same range instance.
                if (_DynamicSupportedSampleRateRange.Maximum != maxScanRate)
                {
                    _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum, maxScanRate);
                }
                return _DynamicSupportedSampleRateRange;
            }
            else
            {
                throw new ArgumentException("unsupported device type", "device");
            }
        }
    }
}
