namespace Pribero.Devices.DI1120
{
    /// <summary>
    /// Holds documentation for the Pribero.Devices.DI1120 namespace and has no members.
    /// </summary>
    class NamespaceDoc
    {
    }
}
