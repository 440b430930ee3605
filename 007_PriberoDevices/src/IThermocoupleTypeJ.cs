namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type J.
    /// </summary>
    public interface IThermocoupleTypeJ : IThermocoupleType
    {
    }
}
