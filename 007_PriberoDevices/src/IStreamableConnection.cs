namespace Pribero.Devices
{
    /// <summary>
    /// A connection whose data travels as a stream; the transport every Protocol is built on.
    /// </summary>
    public interface IStreamableConnection : IStreamable, IConnection
    {
    }
}
