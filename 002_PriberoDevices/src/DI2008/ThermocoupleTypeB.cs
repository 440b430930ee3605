/*
 * Type B's effective range, 250 to 1820 degrees Celsius, which ThermocoupleIn uses as DataRange
 * while this type is selected.
 */
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    public class ThermocoupleTypeB : IThermocoupleTypeB
    {
        public ThermocoupleTypeB()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(250, 1820); //degrees Celsius
        }

        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
    }
}
