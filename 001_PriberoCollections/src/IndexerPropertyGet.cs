/*
 * Callback signature that reads the element at an index of a list.
 */
using System.Collections.Generic;

namespace Pribero.Collections
{
    public delegate T IndexerPropertyGet<T>(IList<T> source, int index);
}
