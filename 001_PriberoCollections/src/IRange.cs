/*
 * Range contract whose Minimum and Maximum can be reassigned, replacing the read-only accessors.
 */
using System;

namespace Pribero.Collections
{
    public interface IRange<T> : IReadOnlyRange<T>, IComparable<IReadOnlyRange<T>>, IEquatable<IReadOnlyRange<T>>
        where T : IComparable<T>, IComparable
    {
        new T Minimum { get; set; }
        new T Maximum { get; set; }
    }
}
