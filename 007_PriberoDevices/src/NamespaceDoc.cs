namespace Pribero.Devices
{
    /// <summary>
    /// Empty class that holds the documentation for the Pribero.Devices namespace.
    /// </summary>
    class NamespaceDoc
    {
    }
}
