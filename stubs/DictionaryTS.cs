// Stand-in for the maker's tools library (DictionaryTS): a dictionary whose members take a lock.
using System.Collections.Generic;
using System.Linq;

namespace Obdetra
{
    public class DictionaryTS<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> Items = new Dictionary<TKey, TValue>();

        public void Add(TKey Key, TValue Value)
        {
            lock (Items)
                Items.Add(Key, Value);
        }

        public bool ContainsKey(TKey Key)
        {
            lock (Items)
                return Items.ContainsKey(Key);
        }

        public bool Remove(TKey Key)
        {
            lock (Items)
                return Items.Remove(Key);
        }

        public TValue TryGetOrDefault(TKey Key, TValue Default = default(TValue))
        {
            lock (Items)
                return Items.TryGetOrDefault(Key, Default);
        }

        /// <summary>A copy, safe to enumerate while others write.</summary>
        public TValue[] Values
        {
            get { lock (Items) return Items.Values.ToArray(); }
        }
    }
}
