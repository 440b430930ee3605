/*
 * Type N setting whose effective range, -200 to 1300, becomes ThermocoupleIn's DataRange when
 * selected.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeN : IThermocoupleTypeN
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeN()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 1300);
        }
    }
}
