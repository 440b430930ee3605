namespace Pribero.Devices
{
    /// <summary>
    /// Digital channel; a marker with no members of its own.
    /// </summary>
    public interface IDigital : IChannel
    {
    }
}
