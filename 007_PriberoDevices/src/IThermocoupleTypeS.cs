namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type S.
    /// </summary>
    public interface IThermocoupleTypeS : IThermocoupleType
    {
    }
}
