/*
 * Type E setting whose effective range, -200 to 1000, becomes ThermocoupleIn's DataRange when
 * selected.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeE : IThermocoupleTypeE
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeE()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 1000);
        }
    }
}
