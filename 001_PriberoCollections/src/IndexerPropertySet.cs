/*
 * Callback signature that writes a value at an index of a list.
 */
using System.Collections.Generic;

namespace Pribero.Collections
{
    public delegate void IndexerPropertySet<T>(IList<T> source, int index, T value);
}
