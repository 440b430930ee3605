using System.Collections;
using System.Collections.Generic;

namespace Pribero.Collections
{
    /// <summary>
    /// An enumerable list that has one indexer based getter and one count-based getter.
    /// Essentially the "Count" and "Item(int)" from a normal List.
    /// The type can be completely implemented by the two function parameters.
    /// If one function parameter is missing, the type will use a default implementation based on the source enumerable.
    /// If both function parameters are null, then it acts like an enumerable with
    /// the count based on the passed source
    /// </summary>
    /// <typeparam name="T">The local type for the collection</typeparam>
    public class ReadOnlyIndexerProperty<T> : IReadOnlyIndexerProperty<T>
    {
        private IReadOnlyList<T> _source;
        private ReadOnlyIndexerPropertyGet<T> _get;
        private ReadOnlyIndexerPropertyCount<T> _count;

        public ReadOnlyIndexerProperty()
        {
            _source = new List<T>();
        }

        public ReadOnlyIndexerProperty(IReadOnlyList<T> source)
        {
            // Source is kept as given, not copied. Later changes to it show through, and a null
            // source fails on first use unless both functions are supplied.
            _source = source;
        }

        public ReadOnlyIndexerProperty(IReadOnlyList<T> source, ReadOnlyIndexerPropertyGet<T> getter, ReadOnlyIndexerPropertyCount<T> count)
        {
            _source = source;
            _get = getter;
            _count = count;
        }

        public T this[int index]
        {
            // The custom getter gets the source itself, so it may index it in its own way or
            // ignore it. Without a getter the source indexer is used directly.
            get { return _get != null ? _get(_source, index) : _source[index]; }
        }

        public int Count
        {
            // A custom count may differ from the source's own Count, and enumeration follows this
            // value.
            get { return _count != null ? _count(_source) : _source.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Count is read once, before the first item. Items go through the indexer, so any
            // custom getter applies to enumeration too.
            for (int i = 0, len = Count; i < len; ++i)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
