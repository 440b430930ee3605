/*
 * Read-only contract for an interval between two comparable bounds. It covers validity and
 * containment checks, a linear mapping of values onto another range, and ordering and equality
 * between ranges.
 */
using System;

namespace Pribero.Collections
{
    public interface IReadOnlyRange<T> : IComparable<IReadOnlyRange<T>>, IEquatable<IReadOnlyRange<T>>
        where T : IComparable<T>, IComparable
    {
        T Minimum { get; }
        T Maximum { get; }
        T SlopeBetweenRanges(IReadOnlyRange<T> other);
        T InterceptBetweenRanges(IReadOnlyRange<T> other);
        T TransposeValueBetweenRanges(T value, IReadOnlyRange<T> other);
        bool IsValid();
        bool ContainsValue(T value);
        bool ContainsRange(IReadOnlyRange<T> other);
    }
}
