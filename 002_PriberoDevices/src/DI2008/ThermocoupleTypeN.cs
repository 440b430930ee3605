/*
 * Type N thermocouple spanning -200 to 1300 degrees Celsius, which ThermocoupleIn uses as its
 * conversion target when selected.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeN : IThermocoupleTypeN
    {
        public ThermocoupleTypeN()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 1300); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
}
