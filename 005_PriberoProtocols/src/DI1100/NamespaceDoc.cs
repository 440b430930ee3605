/*
 * Declares an empty internal class in the DI1100 protocol namespace, with no members or behavior.
 */
using Pribero;
using Pribero.Collections;
using Pribero.Devices;

namespace Pribero.Protocols.DI1100
{
    internal class NamespaceDoc
    {
    }
}
