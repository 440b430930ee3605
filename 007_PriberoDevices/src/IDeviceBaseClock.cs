/*
 * Makes the base clock writable; the new keyword hides the inherited getter-only BaseClock
 * property.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IDeviceBaseClock : IReadOnlyDeviceBaseClock
    {
        new double BaseClock { get; set; }
    }
}
