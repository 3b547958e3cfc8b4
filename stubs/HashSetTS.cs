// Stand-in for the maker's tools library (HashSetTS): a hash set whose members take a lock.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdetra
{
    public class HashSetTS<T>
    {
        private readonly HashSet<T> Items = new HashSet<T>();

        public int Count
        {
            get { lock (Items) return Items.Count; }
        }

        public bool Add(T Item)
        {
            lock (Items)
                return Items.Add(Item);
        }

        public bool Contains(T Item)
        {
            lock (Items)
                return Items.Contains(Item);
        }

        public bool Remove(T Item)
        {
            lock (Items)
                return Items.Remove(Item);
        }

        public int RemoveWhere(Predicate<T> Match)
        {
            lock (Items)
                return Items.RemoveWhere(Match);
        }

        /// <summary>Returns the items and empties the set.</summary>
        public T[] GetAndClear()
        {
            lock (Items)
            {
                var all = Items.ToArray();
                Items.Clear();
                return all;
            }
        }
    }
}
