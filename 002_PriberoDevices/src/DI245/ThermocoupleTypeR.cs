/*
 * Type R setting whose effective range, -50 to 1768, becomes ThermocoupleIn's DataRange when
 * selected.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeR : IThermocoupleTypeR
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeR()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-50, 1768);
        }
    }
}
