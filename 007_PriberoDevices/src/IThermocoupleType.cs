/*
 * Each thermocouple type reports its effective temperature range as a read-only range.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IThermocoupleType
    {
        IReadOnlyRange<double> EffectiveTemperatureRange { get; }
    }
}
