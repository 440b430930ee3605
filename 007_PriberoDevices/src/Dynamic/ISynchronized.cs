/*
 * Lists the device types that can be grouped; it has no device list and no initialization.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface ISynchronized
    {
        IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; }
    }
}
