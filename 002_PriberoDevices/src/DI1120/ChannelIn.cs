/*
 * Base for DI-1120 input channels. It holds the list of converted input values, the channel
 * number, the data range and the selected acquisition mode, while derived channels supply the
 * supported modes and the raw-to-value conversion. An acquisition mode is accepted only when its
 * type matches an entry in SupportedAcquisitionModes. The sample rate is read from the device's
 * base clock, its first clock divisor and the mode's Samples, and it is set through
 * ClosestMatchSampleRate1 after a range check. The Dynamic sample rate range divides the maximum
 * by the device's scanned input channel count and caches the result.
 */
using System;
using System.Reflection;
using Pribero.Collections;
using Pribero.Protocols.DI1120;

namespace Pribero.Devices.DI1120
{
    public abstract class ChannelIn : IChannelIn, IAcquisitionMode, IChannelSampleRate, IReadOnlyChannelSampleRate, Dynamic.IAcquisitionMode, Dynamic.IReadOnlyChannelSampleRate
    {
        /// <summary>
        /// Backing field of AcquisitionMode; the constructor writes it directly, while the setter
        /// writes it only after a type check.
        /// </summary>
        protected IAcquisitionModeType mAcquisitionMode;

        protected ChannelIn() : base()
        {
            DataIn = new System.Collections.Generic.List<double>();

            // The lowest rate divides the base clock by the largest scan rate and decimation
            // factor, and the highest divides it by the smallest of both, so larger divisors
            // always give the lower bound.
            SupportedSampleRateRange = new ReadOnlyRange<double>(
                Protocol.BaseClock/Protocol.ScanRateRange.Maximum/Protocol.DecimationFactorRange.Maximum, 
                Protocol.BaseClock/Protocol.ScanRateRange.Minimum/Protocol.DecimationFactorRange.Minimum); //Sample Hz
            
            // This is set on the field, not through the setter, because SupportedAcquisitionModes
            // stays null until the derived constructor assigns it after this one returns.
            mAcquisitionMode = new LastSample(); // define an initial acquisition mode
            
            // Seeds the cache that DynamicGetSupportedSampleRateRange replaces once the scanned
            // channel count changes the maximum.
            _DynamicSupportedSampleRateRange = SupportedSampleRateRange;
        }

        #region implement IChannelIn
        public System.Collections.Generic.IList<double> DataIn { get; private set; }

        public virtual int Number { get; protected set; }

        public virtual IReadOnlyRange<double> DataRange { get; protected set; }

        public abstract double ConvertFromRawData(short sample);
        #endregion

        #region implement IAcquisitionMode
        public virtual IReadOnlyIndexerProperty<Type> SupportedAcquisitionModes { get; protected set; }

        public virtual IAcquisitionModeType AcquisitionMode
        {
            get { return mAcquisitionMode; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                // IsAssignableFrom also admits subclasses of a listed type. For example, CounterIn
                // lists only LastSample, so giving it a MaximumSample throws
                // ArgumentOutOfRangeException and the previous mode is kept.
                foreach (var type in SupportedAcquisitionModes)
                {
                    if (type.GetTypeInfo().IsAssignableFrom(value.GetType().GetTypeInfo()))
                    {
                        mAcquisitionMode = value;
                        return;
                    }
                }

                throw new System.ArgumentOutOfRangeException(nameof(value));
            }
        }
        #endregion

        #region implement IChannelSampleRate
        public virtual IReadOnlyRange<double> SupportedSampleRateRange { get; protected set; }

        /*  
         * The DI1120's sample frequency is derived from this formula:
         * 
         * BaseClock/ClockDivisors[0]/AcquisitionMode.Samples
         */
        public virtual double GetSampleRate(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            
            var concreteDevice = device as Device;
            
            if (concreteDevice == null)
                throw new ArgumentException("unsupported device type", nameof(device));

            // Uses the device's current clock settings rather than the protocol limits, so the
            // result follows the device's configuration and the selected mode's Samples.
            return (concreteDevice.BaseClock / concreteDevice.ClockDivisors[0]) / AcquisitionMode.Samples;
        }
        
        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            var concreteDevice = device as Device;
            
            if (!(device is Device))
                throw new ArgumentException("unsupported device type", nameof(device));
            
            // A rate outside the static SupportedSampleRateRange throws here, before the device is
            // touched.
            if (!SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            
            ClosestMatchSampleRate1.SetSampleRateOnInputChannel(concreteDevice, this, sampleRate);
        }
        #endregion
        
        #region implement IAcquisitionMode, Dynamic
        IReadOnlyIndexerProperty<Type> Dynamic.IAcquisitionMode.SupportedAcquisitionModes
        {
            get { return DynamicSupportedAcquisitionModes; }
        }
        #endregion
        
        #region implement IReadOnlyChannelSampleRate, Dynamic
        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (!(device is Device))
                throw new System.ArgumentException("unsupported device type", nameof(device));
            
            // The same device checks are repeated inside DynamicGetSupportedSampleRateRange, which
            // derived classes can also call directly.
            return DynamicGetSupportedSampleRateRange(device);
        }
        #endregion

        #region overridable methods    
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedAcquisitionModes
        {
            get { return SupportedAcquisitionModes; }
        }

        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            var concreteDevice = device as Device;
            
            if (concreteDevice == null)
                throw new ArgumentException("unsupported device type", nameof(device));
            
            // With four scanned input channels, the maximum becomes a quarter of
            // SupportedSampleRateRange.Maximum, while the minimum stays unchanged.
            var maximum = SupportedSampleRateRange.Maximum / concreteDevice.CountScanChannelsIn(); //Sample Hz / scanned input channels
        
            // A new range is built only when the maximum differs, so repeated calls with an
            // unchanged channel count return the same instance.
            if (_DynamicSupportedSampleRateRange.Maximum != maximum)
            {
                _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum, maximum);
            }

            return _DynamicSupportedSampleRateRange;            
        }
        #endregion

        /// <summary>
        /// Last range returned by DynamicGetSupportedSampleRateRange, kept across calls on this
        /// channel.
        /// </summary>
        private IReadOnlyRange<double> _DynamicSupportedSampleRateRange;
    }
}
