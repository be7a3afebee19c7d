/*
 * Keeps two dictionaries as a two-way lookup. Add records both t1 to t2 and t2 to t1, and Forward
 * and Reverse read them from either side.
 */
using System.Collections.Generic;

namespace Valbera.Utils
{
    public class Map<T1, T2> where T1 : class where T2 : class
    {
        private readonly Dictionary<T1, T2> _forward = new Dictionary<T1, T2>();
        private readonly Dictionary<T2, T1> _reverse = new Dictionary<T2, T1>();

        public Map()
        {
            Forward = new Indexer<T1, T2>(_forward);
            Reverse = new Indexer<T2, T1>(_reverse);
        }

        /// <summary>
        /// Shares the source's dictionaries and indexers, so changes made through either map appear
        /// in both.
        /// </summary>
        protected Map(Map<T1, T2> source)
        {
            _forward = source._forward;
            _reverse = source._reverse;
            Forward = source.Forward;
            Reverse = source.Reverse;
        }

        public Indexer<T1, T2> Forward { get; }
        public Indexer<T2, T1> Reverse { get; }


        /// <summary>
        /// A duplicate t1 or t2 throws ArgumentException from Dictionary.Add. Writes through the
        /// Forward or Reverse indexers change only that one dictionary.
        /// </summary>
        public void Add(T1 t1, T2 t2)
        {
            _forward.Add(t1, t2);
            _reverse.Add(t2, t1);
        }
    }
}
