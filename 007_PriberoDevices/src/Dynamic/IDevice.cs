using Pribero.Collections;
using System;
using System.Collections.Generic;

namespace Pribero.Devices.Dynamic
{
    /// <summary>
    /// Specifies the minimum interface for a device type
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Capabilities of a device type, read without creating a device.
        /// </summary>
        bool SupportsIndependentChannelSampleRates { get; }
        IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; }
    }
}
