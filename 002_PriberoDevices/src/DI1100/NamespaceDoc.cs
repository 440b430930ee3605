/*
 * Declares an empty internal class in this namespace with no members.
 */
using System.Runtime.CompilerServices;

namespace Pribero.Devices.DI1100
{
    class NamespaceDoc { }
}
