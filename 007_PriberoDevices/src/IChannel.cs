using Pribero.Collections;

namespace Pribero.Devices
{
    /// <summary>
    /// Specifies the minimum interface for a device channel
    /// </summary>
    public interface IChannel
    {
        /// <summary>
        /// Channel number, expected to lie in the device's SupportedChannels range for this channel
        /// type.
        /// </summary>
        int Number { get; }
        IReadOnlyRange<double> DataRange { get; }
    }
}
