/*
 * Type E thermocouple range of -200 to 1000 degrees Celsius; ThermocoupleIn scales raw counts onto
 * it when this type is chosen.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeE : IThermocoupleTypeE
    {
        public ThermocoupleTypeE()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 1000); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
} 
