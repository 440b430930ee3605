/*
 * Groups devices whose types are listed in SupportedDeviceTypes into the Devices list. The group
 * has its own InitializeAsync, separate from each device's.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface ISynchronized
    {
        IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; }
        IList<IDevice> Devices { get; }
        Task InitializeAsync();
        Task InitializeAsync(CancellationToken cancellationToken);
    }
}
