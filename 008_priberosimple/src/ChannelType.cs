/*
 * Two channel kinds: AnalogVoltage is zero, Thermocouple implicitly one.
 */
namespace pribero.simple
{
    public enum ChannelType
    {
        AnalogVoltage = 0,
        Thermocouple,
    }
}
