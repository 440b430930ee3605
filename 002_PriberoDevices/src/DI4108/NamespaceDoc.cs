/*
 * Declares an empty internal class in the DI4108 device namespace.
 */
namespace Pribero.Devices.DI4108
{
    /// <summary>
    /// Declares no members beyond those inherited from object.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
