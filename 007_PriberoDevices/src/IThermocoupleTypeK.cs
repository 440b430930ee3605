namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type K.
    /// </summary>
    public interface IThermocoupleTypeK : IThermocoupleType
    {
    }
}
