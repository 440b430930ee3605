/*
 * Callback signature that reads an element at an index of a read-only list.
 */
using System.Collections.Generic;

namespace Pribero.Collections
{
    public delegate T ReadOnlyIndexerPropertyGet<T>(IReadOnlyList<T> source, int index);
}
