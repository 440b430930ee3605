/*
 * Type K setting, ThermocoupleIn's default, whose range of -200 to 1372 serves as DataRange.
 */
namespace Pribero.Devices.DI245
{
    using Pribero.Collections;
    public class ThermocoupleTypeK : IThermocoupleTypeK
    {
        public IReadOnlyRange<double> EffectiveTemperatureRange { get; protected set; }
        public ThermocoupleTypeK()
        {
            EffectiveTemperatureRange = new ReadOnlyRange<double>(-200, 1372);
        }
    }
}
