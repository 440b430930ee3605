/*
 * Callback signature that returns a count computed from a read-only list.
 */
using System.Collections.Generic;

namespace Pribero.Collections
{
    public delegate int ReadOnlyIndexerPropertyCount<T>(IReadOnlyList<T> source);
}
