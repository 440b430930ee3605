namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type N.
    /// </summary>
    public interface IThermocoupleTypeN : IThermocoupleType
    {
    }
}
