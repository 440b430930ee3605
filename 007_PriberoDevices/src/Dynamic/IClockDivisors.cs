/*
 * Lists the supported clock divisor ranges only; it has no writable divisor values.
 */
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IClockDivisors
    {
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; }
    }
}
