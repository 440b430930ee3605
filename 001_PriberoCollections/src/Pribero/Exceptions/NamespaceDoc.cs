/*
 * Defines an empty internal class here, having just a parameterless constructor.
 */
namespace Pribero.Exceptions
{
    class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}
