/*
 * Wraps a dictionary so that a lookup by key returns the stored value after passing it through a
 * caller-supplied function, with lookups serialized on a private lock. The wrapper keeps a
 * reference to the given dictionary rather than a copy, so later changes made to that dictionary
 * are seen by later reads.
 */
using System;
using System.Collections.Generic;

namespace Valbera.Core.Plugins
{
    public class ProxyDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> _source;
        /// <summary>
        /// Applied to each value read through the indexer; callers receive its result, not the
        /// stored value.
        /// </summary>
        private readonly Func<TValue, TValue> _proxy;
        /// <summary>
        /// Private to this instance, so it only orders reads made through this wrapper against each
        /// other; code using the source dictionary directly is not held by it.
        /// </summary>
        private readonly object _lock;
        public ProxyDictionary(Dictionary<TKey, TValue> source, Func<TValue, TValue> proxy)
        {
            _source = source;
            _proxy = proxy;

            _lock = new object();
        }


        public TValue this[TKey key]
        {
            get
            {
                
                    // The proxy function also runs inside the lock, so a slow proxy delays other
                    // readers of this wrapper. A missing key raises the source dictionary's
                    // KeyNotFoundException before the proxy is called.
                    lock (_lock)
                    {
                        return _proxy(_source[key]);
                    }
                
            }
            set => throw new NotImplementedException();
        }

        public ICollection<TKey> Keys => throw new NotImplementedException();

        public ICollection<TValue> Values => throw new NotImplementedException();

        public int Count => throw new NotImplementedException();

        /// <summary>
        /// Tells callers using the IDictionary interface that writes are not accepted through this
        /// wrapper.
        /// </summary>
        public bool IsReadOnly => true;

        public void Add(TKey key, TValue value)
        {
            throw new NotImplementedException();
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            throw new NotImplementedException();
        }

        public bool ContainsKey(TKey key)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            throw new NotImplementedException();
        }

        public bool Remove(TKey key)
        {
            throw new NotImplementedException();
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            throw new NotImplementedException();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            throw new NotImplementedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }
    }
}
