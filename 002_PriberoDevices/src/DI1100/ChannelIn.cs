/*
 * Abstract base for input channels that holds the collected DataIn values, the channel number and
 * the sample-rate rules shared by concrete channel types. Sample rates come from the protocol's
 * base clock divided by its scan-rate divisor range. The dynamic view lowers the maximum by the
 * number of analog input channels the device has in use. Every method that takes a device accepts
 * only a Device instance and otherwise throws ArgumentNullException or ArgumentException.
 * Subclasses supply ConvertFromRawData to turn raw samples into values.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1100;
using System.Collections.Generic;

namespace Pribero.Devices.DI1100
{
    public abstract class ChannelIn : IChannelIn, IChannelSampleRate, Dynamic.IReadOnlyChannelSampleRate
    {

        #region private
        /// <summary>
        /// Cached result of DynamicGetSupportedSampleRateRange. It is held per channel rather than
        /// per device, so a call with a device that has a different channel count replaces it.
        /// </summary>
        private IReadOnlyRange<double> _DynamicSupportedSampleRateRange;
        #endregion



        protected ChannelIn()
        {
            DataIn = new List<double>();
            // Dividing by the divisor range inverts it: the largest divisor gives the minimum rate
            // and the smallest divisor gives the maximum rate.
            SupportedSampleRateRange = new ReadOnlyRange<double>(Protocol.BaseClock / Protocol.ScanRateRange.Maximum, Protocol.BaseClock / Protocol.ScanRateRange.Minimum);

            _DynamicSupportedSampleRateRange = SupportedSampleRateRange;
        }


        #region IReadOnlyChannelIn Members


        public IList<double> DataIn
        {
            get;
            private set;
        }

        public virtual int Number
        {
            get;
            protected set;
        }

        public abstract double ConvertFromRawData(short sample);


        #endregion



        #region IReadOnlyChannelSampleRate Members


        public virtual IReadOnlyRange<double> DataRange
        {
            get;
            protected set;
        }

        public virtual IReadOnlyRange<double> SupportedSampleRateRange
        {
            get;
            protected set;
        }


        public virtual double GetSampleRate(IDevice device)
        {
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }


            Device dev = device as Device;

            if (dev == null)
            {
                throw new System.ArgumentException("unsupported device type", "device");
            }


            // The rate depends only on the device clock and its first divisor, not on this
            // channel.
            return dev.BaseClock/dev.ClockDivisors[0];
        }



        /// <summary>
        /// The maximum sample rate of a DI-1110 and DI-8/16VTH will decrease depending on the number of ADC channels in use.
        /// </summary>
        /// <exception cref="ArgumentNullException">when the specified device is null.</exception>
        /// <exception cref="ArgumentException">when the device type is not supported.</exception>
        /// <param name="device"></param>
        /// <returns></returns>
        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            // The same checks repeat inside DynamicGetSupportedSampleRateRange, which is also
            // reachable by subclasses directly.
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }

            if (!(device is Device))
            {
                throw new System.ArgumentException("unsupported device type", "device");
            }

            return DynamicGetSupportedSampleRateRange(device);
        }



        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }

            if (!(device is Device))
            {
                throw new System.ArgumentException("unsupported device type", "device");
            }


            // Checked against the full static range, not the narrower range returned by
            // DynamicGetSupportedSampleRateRange.
            if (!SupportedSampleRateRange.ContainsValue(sampleRate))
            {
                throw new System.ArgumentOutOfRangeException("sampleRate");
            }
        }



        #endregion



        #region Dynamic IReadOnlyChannelSampleRate Members


        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }


            Device dev = device as Device;

            if (dev == null)
            {
                throw new System.ArgumentException("unsupported device type", "device");
            }


            // CountAnalogChannelsIn is never below 1, so zero analog channels keep the full maximum.
            double max = SupportedSampleRateRange.Maximum/dev.CountAnalogChannelsIn();
            // For example, with three analog channels in use the maximum becomes one third of the
            // static maximum and the minimum stays the same. A new range object is built only when
            // that maximum changes, so repeated calls return the same instance.
            if (_DynamicSupportedSampleRateRange.Maximum != max)
            {
                _DynamicSupportedSampleRateRange = new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum, max);
            }


            return _DynamicSupportedSampleRateRange; 
        }



        #endregion
    }
}
