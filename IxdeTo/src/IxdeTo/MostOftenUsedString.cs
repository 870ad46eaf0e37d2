/*
 * Counts uses of strings in memory and reports up to m_maxSize of the most used, reading and
 * writing that list through Rhino PersistentSettings under a caller-given key. Only the names are
 * persisted, not their counts. Loaded names start at count 100, so they rank ahead of new strings
 * until those are used 100 times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace IxdeTo
{
    /// <summary>
    ///     Counts how often strings are used and keeps the most often used ones,
    ///     capped to a maximum size, in persistent settings.
    /// </summary>
    public class MostOftenUsedString
    {
        /// <summary>
        /// The cap is applied only when reading through GetMostUsed; m_items itself is never
        /// trimmed.
        /// </summary>
        private readonly int m_maxSize;
        private readonly List<Item> m_items = new List<Item>();

        public MostOftenUsedString(int maxSize) => m_maxSize = maxSize;

        /// <summary>
        /// The return value includes this use: a new string gives 1, and a third Add of the same
        /// string gives 3. Matching uses the culture-sensitive string CompareTo.
        /// </summary>
        public int Add(string item) // returns number of times the element has been previously used
        {
            var idx = m_items.FindIndex(x => x.Payload.CompareTo(item) == 0);
            var result = 1;
            if (idx != -1)
            {
                m_items[idx].UseCount += 1;
                result = m_items[idx].UseCount;
            }
            else
            {
                m_items.Add(new Item(item));
            }

            return result;
        }

        public List<string> GetMostUsed()
        {
            if (m_items.Count > m_maxSize)
            {
                // Sorts m_items in place by descending count; below the cap, strings come back in
                // insertion order. With 7 items and a cap of 5, the last 2 are dropped.
                m_items.Sort((a, b) => b.UseCount.CompareTo(a.UseCount));
                var strings = m_items.Select(x => x.Payload).ToList();
                strings.RemoveRange(m_maxSize, strings.Count - m_maxSize);
                return strings;
            }

            return m_items.Select(x => x.Payload).ToList();
        }

        public void Store(PersistentSettings settings, string key) =>
            settings.SetStringList(key, GetMostUsed().ToArray());

        public void Sync(HashSet<string> names)
        {
            var toBeRemoved = new List<int>();
            for (var i = 0; i < m_items.Count; ++i)
                if (!names.Contains(m_items[i].Payload))
                    toBeRemoved.Add(i);

            // Removing from the highest index first keeps the remaining stored indices valid.
            toBeRemoved.Reverse();
            foreach (var idx in toBeRemoved) m_items.RemoveAt(idx);
        }

        public void Load(PersistentSettings settings, string key)
        {
            // Loads only into an empty list, so counts already held in memory are not overwritten.
            if (m_items.Count == 0)
            {
                if (settings.TryGetStringList(key, out var items))
                    foreach (var str in items)
                    {
                        var item = new Item(str) {UseCount = 100};
                        m_items.Add(item);
                    }
            }
        }

        private class Item
        {
            public readonly string Payload;
            public int UseCount = 1;

            public Item(string p) => Payload = p;
        }
    }
}
