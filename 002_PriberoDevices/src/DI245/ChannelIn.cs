using System;
using System.Collections.Generic;
using Pribero.Collections;
using Pribero.Devices.Dynamic;
using Pribero.Protocols.DI245;

namespace Pribero.Devices.DI245
{
    /// <summary>
    /// Represents an input channel of a DI-245 device. This class must be inherited.
    /// </summary>
    /// <seealso cref="IChannelIn" />
    public abstract class ChannelIn : IChannelIn, IChannelSampleRate, Dynamic.IReadOnlyChannelSampleRate
    {
        #region C_TOR'S

        /// <summary>
        /// Sample rate limits depend only on protocol constants, so they are fixed at construction
        /// for every derived channel.
        /// </summary>
        protected ChannelIn()
        {
            DataIn = new List<double>();
            // Minimum uses the largest divisors in the internal-clock formula; maximum uses the
            // smallest second divisor plus 1 plus 3.
            SupportedSampleRateRange = new ReadOnlyRange<double>(
                                            Protocol.BaseClock / ((Protocol.XRateAFRange.Maximum + 3) * (Protocol.XRateSFRange.Maximum + 1)),
                                            Protocol.BaseClock / (Protocol.XRateSFRange.Minimum + 1 + 3));
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the PribeRo Instruments device's input buffer for temporarily holding data received from the device.
        /// </summary>
        /// <value>A list containing the input buffer for the PribeRo Instruments device.</value>
        /// <seealso cref="IChannelIn.DataIn" />
        public IList<double> DataIn { get; private set; }

        /// <summary>
        /// Gets the channel number used by the channel's parent device.
        /// </summary>
        /// <value>The integer number for the channel within the PribeRo Instruments device.</value>
        /// <remarks>
        /// Use this number when performing operation on the device such as reading sampled data.
        /// For example, this is the channel number used with the <see cref="IDevice.ReadFrom(int)" /> method.
        /// </remarks>
        /// <seealso cref="IChannel.Number"/>
        public virtual int Number { get; protected set; }

        /// <summary>
        /// Gets the range of data values for this channel.
        /// </summary>
        /// <value>A <see cref="IReadOnlyRange{T}" /> containing a range of data values for this channel.</value>
        /// <seealso cref="IChannel.DataRange" />
        public virtual IReadOnlyRange<double> DataRange { get; protected set; }

        /// <summary>
        /// Returns range of available sample rates for the parent device.
        /// </summary>
        /// <value>
        /// The supported sample rate range.
        /// </value>
        /// <seealso cref="IReadOnlyChannelSampleRate.SupportedSampleRateRange" />
        public virtual IReadOnlyRange<double> SupportedSampleRateRange { get; protected set; }
        #endregion

        #region Methods
        /// <summary>
        /// Converts data of type <see cref="short" /> to the appropriate data type for the channel.
        /// </summary>
        /// <param name="sample">The data sample from the DI-245 device with raw data.</param>
        /// <returns>A data value of the appropriate type with the units of measure for the channel.</returns>
        public abstract double ConvertFromRawData(short sample);

        /// <summary>
        /// Retrieves the sample rate for this analog channel, which must belong to the specified device.
        /// </summary>
        /// <param name="device">The device that owns the channel.</param>
        /// <returns>The sample rate in hertz (samples per second).</returns>
        /// <exception cref="ArgumentNullException"><paramref name="device" /> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentException"><paramref name="device" /> is an incorrect type.</exception>
        /// <seealso cref="IReadOnlyChannelSampleRate.GetSampleRate(IDevice)" />
        public virtual double GetSampleRate(IDevice device)
        {
            // Null is rejected before the type test so each case gets its own exception type.
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!(device is DI245.Device dev))
                throw new ArgumentException("unsupported device type", nameof(device));

            var ret = 0.0;

            // A first divisor of 0 selects the external-clock formula, which ignores that divisor.
            if (dev.ClockDivisors[0] == 0) // external clock was used
            {
                ret = dev.BaseClock / (dev.ClockDivisors[1] + 1);
            }
            else // internal clock was used
            {
                // Example: divisors 2 and 9 give BaseClock / (5 * 10), one fiftieth of the base
                // clock.
                ret = dev.BaseClock / ((dev.ClockDivisors[0] + 3) * (dev.ClockDivisors[1] + 1));
            }

            // Any count above one divides the rate by 10 regardless of how many channels, so 2 and
            // 8 channels give the same result.
            if (dev.CountAnalogChannelsIn() > 1) //when there is more than one channel set by host the sample rate has to be decreased by 10
                ret /= 10.0;

            return ret;
        }

        /// <summary>
        /// Sets the sample rate for this analog channel, which must belong to the specified device.
        /// </summary>
        /// <param name="device">The device that owns the channel.</param>
        /// <param name="sampleRate">The sample rate in hertz (samples per second).</param>
        /// <exception cref="ArgumentNullException"><paramref name="device" /> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentException"><paramref name="device" /> is an incorrect type.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sampleRate" /> is out of range.</exception>
        /// <seealso cref="IChannelSampleRate.SetSampleRate(IDevice, double)" />
        public virtual void SetSampleRate(IDevice device, double sampleRate)
        {
            // Checks run in order null, device type, then rate against the fixed supported range.
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!(device is DI245.Device))
                throw new ArgumentException("unsupported device type", nameof(device));
            if (!SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        /// <summary>
        /// Validates here and again in the delegate, so overriding the delegate cannot skip the
        /// checks.
        /// </summary>
        IReadOnlyRange<double> Dynamic.IReadOnlyChannelSampleRate.GetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!(device is DI245.Device))
                throw new ArgumentException("unsupported device type", nameof(device));

            return DynamicGetSupportedSampleRateRange(device);
        }
        #endregion

        protected IReadOnlyRange<double> DynamicGetSupportedSampleRateRange(IDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!(device is DI245.Device dev))
                throw new ArgumentException("unsupported device type", nameof(device));

            // The count is never below 1 (CountAnalogChannelsIn), so no bound divides by zero.
            var analogChannelsInUse = dev.CountAnalogChannelsIn();
            // With several channels the upper bound is cut by 10 and by the count: 4 channels give
            // minimum / 4 and maximum / 40.
            if( analogChannelsInUse > 1)
                return new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum / analogChannelsInUse, SupportedSampleRateRange.Maximum /10.0 / analogChannelsInUse);

            return new ReadOnlyRange<double>(SupportedSampleRateRange.Minimum / analogChannelsInUse, SupportedSampleRateRange.Maximum / analogChannelsInUse);
        }
    }
}
