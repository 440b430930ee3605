namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type T.
    /// </summary>
    public interface IThermocoupleTypeT : IThermocoupleType
    {
    }
}
