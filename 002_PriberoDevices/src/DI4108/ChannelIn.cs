/*
 * Base class for DI4108 input channels. It holds the received values, the channel number, the
 * raw-to-value conversion and the chosen acquisition mode. The constructor fixes a static sample
 * rate range from the protocol's clock, scan rate and decimation limits. The Dynamic interface
 * lowers that range's maximum according to the count from Device.CountScanChannelsIn. Reading a
 * rate divides the Device's clock by its first divisor and by the mode's Samples; setting a rate
 * is checked against the static range and then handed to ClosestMatchSampleRate1. Derived
 * constructors run after this one and must set SupportedAcquisitionModes before the
 * AcquisitionMode setter is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public abstract class ChannelIn : IChannelIn, IAcquisitionMode, IChannelSampleRate, Dynamic.IAcquisitionMode, Dynamic.IReadOnlyChannelSampleRate
    {
        #region Protected Fields

        protected IAcquisitionModeType mAcquisitionMode;

        #endregion

        #region Constructors

        protected ChannelIn()
        {
            DataIn = new List<double>();

            // The slowest rate uses the largest scan rate divisor and the largest decimation
            // factor; the fastest uses the smallest of both.
            SupportedSampleRateRange = new ReadOnlyRange<double>(Protocol.BaseClock / Protocol.ScanRateRange.Maximum / Protocol.DecimationFactorRange.Maximum,
                                                                 Protocol.BaseClock / Protocol.ScanRateRange.Minimum / Protocol.DecimationFactorRange.Minimum);

            // The default mode is written to the field directly. This bypasses the setter's check
            // against SupportedAcquisitionModes, which derived constructors have not set yet at
            // this point.
            mAcquisitionMode = new LastSample();

            _DynamicSupportedSampleRateRange = SupportedSampleRateRange;
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Per-channel rate with all analog channels scanned, multiplied by the total slot count:
        /// the analog channels, plus one, plus the rate and counter maxima. The result is an
        /// aggregate rate that the scanned channels share. Dividing it by a slot count equal to
        /// that total gives back BaseClock / ScanRateRange.Minimum / (AnalogChannelsRange.Maximum +
        /// 1).
        /// </summary>
        private static double _MaxThroughputRate { get; } = Protocol.BaseClock / Protocol.ScanRateRange.Minimum / (Protocol.AnalogChannelsRange.Maximum + 1) * 
                                                                    (Protocol.AnalogChannelsRange.Maximum + 1 + 1 + Protocol.RateChannelsRange.Maximum + Protocol.CounterChannelsRange.Maximum);

        #endregion

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedAcquisitionModes
        {
            get { return SupportedAcquisitionModes; }
        }

        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device is null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (!(device is Device))
            {
                throw new ArgumentException("unsupported device type", nameof(device));
            }

            var throughputSlots = ((Device)device).CountScanChannelsIn();
            // A single scanned channel gets the static maximum; otherwise the aggregate is split
            // evenly. For example, four scanned channels each get a quarter of _MaxThroughputRate.
            var maxSampleRate = throughputSlots == 1 ? SupportedSampleRateRange.Maximum : _MaxThroughputRate / throughputSlots;
            // A new range is built only when the maximum changes, so repeated calls with the same
            // channel count return the same object.
            if (_DynamicSupportedSampleRateRange.Maximum != maxSampleRate)
            {
                _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum, maxSampleRate);
            }

            return _DynamicSupportedSampleRateRange;
        }

        #region IChannel

        public IList<double> DataIn { get; private set; }
        public virtual int Number { get; protected set; }

        public abstract double ConvertFromRawData(short sample);
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }

        #endregion

        #region IAcquisitionMode Members

        public virtual IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; protected set; }
        public virtual IAcquisitionModeType AcquisitionMode
        {
            get { return mAcquisitionMode; }
            set
            {
                if (value is null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                foreach (var supportedMode in SupportedAcquisitionModes)
                {
                    // IsAssignableFrom also accepts subclasses of a listed type. A CounterIn lists
                    // only LastSample, so assigning a MaximumSample to it reaches the throw below.
                    if (supportedMode.GetTypeInfo().IsAssignableFrom((value.GetType()).GetTypeInfo()))
                    {
                        mAcquisitionMode = value;
                        return;
                    }
                }

                throw new ArgumentOutOfRangeException(nameof(value));
            }
        }

        #endregion

        #region IChannelSampleRate

        public virtual IReadOnlyRange<double> SupportedSampleRateRange { get; protected set; }

        public virtual double GetSampleRate(IDevice device)
        {
            if (device is null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (!(device is Device))
            {
                throw new ArgumentException("unsupported device type", nameof(device));
            }

            var convertedDevice = (Device)device;
            // The rate falls as Samples grows: with a divisor of 1000 and Samples of 10, the
            // result is BaseClock / 10000.
            return convertedDevice.BaseClock / convertedDevice.ClockDivisors[0] / AcquisitionMode.Samples;
        }

        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            if (device is null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (!(device is Device))
            {
                throw new ArgumentException("unsupported device type", nameof(device));
            }

            // Validation uses the static range. The choice of divisor and Samples is left to
            // ClosestMatchSampleRate1.SetSampleRateOnInputChannel, which receives this channel.
            if (!SupportedSampleRateRange.ContainsValue(sampleRate))
            {
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            }

            ClosestMatchSampleRate1.SetSampleRateOnInputChannel((Device)device, this, sampleRate);
        }

        #endregion

        #region IReadOnlyChannelSampleRate

        /// <summary>
        /// Cached result of DynamicGetSupportedSampleRateRange; its minimum is taken from the
        /// static range.
        /// </summary>
        IReadOnlyRange<double> _DynamicSupportedSampleRateRange;

        #endregion

        #region IAcquisitionModeDynamic

        IReadOnlyIndexerProperty<Type> Dynamic.IAcquisitionMode.SupportedAcquisitionModes
        {
            get { return DynamicSupportedAcquisitionModes; }
        }

        #endregion

        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device is null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (!(device is Device))
            {
                throw new ArgumentException("unsupported device type", nameof(device));
            }

            return DynamicGetSupportedSampleRateRange(device);
        }
    }
}
