/*
 * Device that exposes its supported base clock values and its current base clock, both read-only.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IReadOnlyDeviceBaseClock : IDevice
    {
        IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; }
        double BaseClock { get; }
    }
}
