namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type B.
    /// </summary>
    public interface IThermocoupleTypeB : IThermocoupleType
    {
    }
}
