/*
 * Wraps an IList<T> behind an indexer and Count, where reading, writing and counting can each be
 * replaced by a delegate that receives the list. A null delegate falls back to the list itself.
 * Enumeration goes through Count and the indexer, so custom delegates also shape what foreach
 * yields.
 */
using System.Collections;
using System.Collections.Generic;

namespace Pribero.Collections
{
    /// <summary>
    /// 添字プロパティ
    /// </summary>
    public class IndexerProperty<T> : IIndexerProperty<T>, IReadOnlyIndexerProperty<T>
    {
        private IList<T> _source;
        private IndexerPropertyGet<T> _get;
        private IndexerPropertySet<T> _set;
        private IndexerPropertyCount<T> _count;

        public IndexerProperty()
        {
            _source = new List<T>();
        }

        /// <summary>
        /// Keeps the caller's list reference, so changes on either side are seen by the other.
        /// </summary>
        public IndexerProperty(IList<T> source)
        {
            _source = source;
        }

        /// <summary>
        /// Each delegate may be null independently, and that one operation then uses the list
        /// directly.
        /// </summary>
        public IndexerProperty(IList<T> source, IndexerPropertyGet<T> getter, IndexerPropertySet<T> setter, IndexerPropertyCount<T> count)
        {
            _source = source;
            _get = getter;
            _set = setter;
            _count = count;
        }

        public T this[int index]
        {
            get
            {
                if (_get != null)
                {
                    return _get(_source, index);
                }
                return _source[index];
            }
            set
            {
                if (_set != null)
                {
                    _set(_source, index, value);
                    // Returning here stops the value from also being written straight into the
                    // list.
                    return;
                }
                _source[index] = value;
            }
        }
        public int Count
        {
            get
            {
                if (_count != null)
                {
                    return _count(_source);
                }
                return _source.Count;
            }
        }
        /// <summary>
        /// 要素の列挙を行います
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // Count is read once: a count delegate returning 3 yields indices 0, 1, 2 even if the
            // list holds 5.
            for (int i = 0, len = Count; i < len; ++i)
            {
                yield return this[i];
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
