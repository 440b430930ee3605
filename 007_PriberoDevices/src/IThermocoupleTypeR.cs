namespace Pribero.Devices
{
    /// <summary>
    /// Thermocouple type R.
    /// </summary>
    public interface IThermocoupleTypeR : IThermocoupleType
    {
    }
}
