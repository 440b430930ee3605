namespace Pribero.Devices
{
    /// <summary>
    /// Defines the minimum interface required for a passive serial device
    /// </summary>
    public interface IPassiveSerial : IStreamableConnection
    {
        /// <summary>
        /// Returns the serial that identifies the passive serial device.
        /// </summary>
        string GetSerial();
    }
}
