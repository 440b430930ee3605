/*
 * Type J setting whose effective range, -210 to 1200, becomes ThermocoupleIn's DataRange when
 * selected.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeJ : IThermocoupleTypeJ
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeJ()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-210, 1200);
        }
    }
}
