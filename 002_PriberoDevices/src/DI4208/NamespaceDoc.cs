namespace Pribero.Devices.DI4208
{
    /// <summary>
    /// Models to access the devices available to the library.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
