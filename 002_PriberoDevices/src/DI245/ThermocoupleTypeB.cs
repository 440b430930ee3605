/*
 * Type B setting whose effective range, 250 to 1820, becomes ThermocoupleIn's DataRange when
 * selected.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeB : IThermocoupleTypeB
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeB()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(250, 1820);
        }
    }
}
