/*
 * Type T thermocouple, the narrowest listed span at -200 to 400 degrees Celsius, used as
 * ThermocoupleIn's DataRange when selected.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeT : IThermocoupleTypeT
    {
        public ThermocoupleTypeT()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 400); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
}
