using System;
using System.Collections.Generic;

using Pribero.Collections;

namespace Pribero.Devices.DI245
{
    partial class Device :
        IDevice, Dynamic.IDevice,
        IReadOnlyDeviceBaseClock, Dynamic.IReadOnlyDeviceBaseClock,
        IClockDivisors, Dynamic.IClockDivisors,
        IStreamingAcquisition
    {
        /// <summary>
        /// Indicates whether the device supports on independent sample rates for each enabled channel.
        /// </summary>
        protected Boolean DynamicSupportsIndependentChannelSampleRates => SupportsIndependentChannelSampleRates;

        /// <summary>
        /// Indicates whether the device supports on independent sample rates for each enabled channel.
        /// </summary>
        Boolean Dynamic.IDevice.SupportsIndependentChannelSampleRates => DynamicSupportsIndependentChannelSampleRates;

        /// <summary>
        /// Gets a list of supported channel numbers including their corresponding instrument type.
        /// </summary>
        protected IReadOnlyDictionary<Type, IReadOnlyRange<Int32>> DynamicSupportedChannels => SupportedChannels;

        /// <summary>
        /// Gets a list of supported channel numbers including their corresponding instrument type.
        /// </summary>
        IReadOnlyDictionary<Type, IReadOnlyRange<Int32>> Dynamic.IDevice.SupportedChannels => DynamicSupportedChannels;

        /// <summary>
        /// Gets the base clock setting of the device.
        /// </summary>
        protected IReadOnlyIndexerProperty<Double> DynamicSupportedBaseClocks => SupportedBaseClocks;

        /// <summary>
        /// Gets the base clock setting of the device.
        /// </summary>
        IReadOnlyIndexerProperty<Double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks =>
            DynamicSupportedBaseClocks;

        /// <summary>
        /// Gets the range of supported clock divisors used in determining sample rates for the device.
        /// </summary>
        protected IReadOnlyIndexerProperty<IReadOnlyRange<Double>> DynamicSupportedClockDivisorsRange =>
            SupportedClockDivisorsRange;

        /// <summary>
        /// Gets the range of supported clock divisors used in determining sample rates for the device.
        /// </summary>
        IReadOnlyIndexerProperty<IReadOnlyRange<Double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange =>
            DynamicSupportedClockDivisorsRange;
    }
}
