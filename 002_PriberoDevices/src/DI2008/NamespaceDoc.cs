/*
 * Empty class carrying the CLSCompliant(false) attribute, with no members.
 */
using System;

namespace Pribero.Devices.DI2008
{
    [CLSCompliant(false)]
    class NamespaceDoc
    {
    }
}
