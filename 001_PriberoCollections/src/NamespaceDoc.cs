/*
 * Holds an empty internal class with only a parameterless public constructor.
 */
namespace Pribero.Collections
{
    class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}
