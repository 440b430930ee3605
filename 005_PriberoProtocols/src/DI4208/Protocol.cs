using Pribero.Devices;
using Pribero.Protocols.Enums;


namespace Pribero.Protocols.DI4208
{
    /// <summary>
    /// DI-4208 Protocol.
    /// </summary>
    /// <remarks>
    /// The DI-4108 protocol, commands, ranges and data alike, except for the analog gains: the
    /// AnalogRange2 codes 0 ±100 V, 1 ±50 V, 2 ±20 V, 3 ±10 V, 4 ±5 V and 5 ±2 V take the places of
    /// the AnalogRange4 codes (for example channel 2 at ±10 V is 0x302 = 770). "info 1" answers
    /// "info 1 4208".
    /// </remarks>
    public class Protocol : DI4108.Protocol
    {
        /// <summary>
        /// Initializes a new instance of the Pribero.Protocols.DI4208.Protocol class.
        /// </summary>
        /// <param name="connection">The DI-4208 connection.</param>
        /// <exception cref="System.ArgumentNullException"/>
        public Protocol(IStreamableConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// Appends an analog channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type (analog).</param>
        /// <param name="channelNumber">The channel number (between 0 and 7 inclusive).</param>
        /// <param name="gain">The channel gain.</param>
        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public void ScanListAppendChannel(ChannelType2 type, int channelNumber, AnalogRange2 gain)
        {
            // Both enumerations number their ranges by the gain code, so the value carries over.
            ScanListAppendChannel(type, channelNumber, (AnalogRange4)gain);
        }
    }
}
