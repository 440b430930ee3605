namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type E.
    /// </summary>
    public interface IThermocoupleTypeE : IThermocoupleType
    {
    }
}
