/*
 * Type S thermocouple, -50 to 1768 degrees Celsius like type R; it becomes ThermocoupleIn's
 * DataRange while selected.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeS : IThermocoupleTypeS
    {
        public ThermocoupleTypeS()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-50, 1768); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
}
