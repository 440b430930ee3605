/*
 * Exposes the supported divisor ranges alongside an indexed, writable set of current clock
 * divisors.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IClockDivisors
    {
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; }
        IndexerProperty<double> ClockDivisors { get; }
    }
}
