/*
 * Callback signature that returns a count computed from a given list.
 */
using System.Collections.Generic;

namespace Pribero.Collections
{
    public delegate int IndexerPropertyCount<T>(IList<T> source);
}
