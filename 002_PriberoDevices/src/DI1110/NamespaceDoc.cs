namespace Pribero.Devices.DI1110
{
    /// <summary>
    /// Holds classes that deal in indivudual DI-1110 Channels.
    /// </summary>
    class NamespaceDoc
    {
    }
}
