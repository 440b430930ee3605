/*
 * Read-only, enumerable view offering element access by position and an element count.
 */
using System.Collections.Generic;

namespace Pribero.Collections
{
    public interface IReadOnlyIndexerProperty<out T> : IEnumerable<T>
    {
        T this[int index] { get; }
        int Count { get; }
    }
}
