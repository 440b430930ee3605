/*
 * Type K, ThermocoupleIn's default, covering -200 to 1372 degrees Celsius, the span its readings
 * are scaled onto at first.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeK : IThermocoupleTypeK
    {
        public ThermocoupleTypeK()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 1372); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
}
