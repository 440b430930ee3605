/*
 * Empty internal class with no members, like the documentation holder in the parent namespace.
 */
namespace Pribero.Devices.Dynamic
{
    class NamespaceDoc
    {
    }
}
