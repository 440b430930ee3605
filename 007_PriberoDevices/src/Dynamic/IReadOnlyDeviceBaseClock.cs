/*
 * Adds the supported base clock values to this namespace's minimal device description.
 */
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IReadOnlyDeviceBaseClock : IDevice
    {
        IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; }
    }
}
