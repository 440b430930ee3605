/*
 * Type J thermocouple, effective from -210 to 1200 degrees Celsius; this span becomes
 * ThermocoupleIn's DataRange when selected.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeJ : IThermocoupleTypeJ
    {
        public ThermocoupleTypeJ()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-210, 1200); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
}
