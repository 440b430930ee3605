/*
 * Type T setting whose effective range, -200 to 400, becomes ThermocoupleIn's DataRange when
 * selected.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeT : IThermocoupleTypeT
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeT()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 400);
        }
    }
}
