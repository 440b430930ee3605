namespace Pribero.Devices.DI245
{
    /// <summary>
    /// This class allows maintaining documentation of the namespace inside
    /// of the namespace, which is a best practice.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
