using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia
{
    /// <summary>
    /// Thread-safe queue of (section, key, value) triplets, unique per (section, key): a later write replaces
    /// the value of the pending one and keeps its place, so the order of writing is kept.
    /// A null key stands for the whole section.
    /// </summary>
    public class ConcurrentUniqueQueue : IEnumerable<string[]>
    {
        private readonly List<string[]> _items = new List<string[]>();
        private readonly object _lock = new object();

        public int Count { get { lock (_lock) return _items.Count; } }

        private int _IndexOf(string section, string key)
        {
            return _items.FindIndex(i => string.Equals(i[0], section, StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(i[1], key, StringComparison.OrdinalIgnoreCase));
        }

        public void Enqueue(string section, string key, string value)
        {
            Enqueue(new string[] { section, key, value });
        }

        public void Enqueue(string[] section_key_value)
        {
            lock (_lock)
            {
                int index = _IndexOf(section_key_value[0], section_key_value[1]);
                if (index >= 0) _items[index] = section_key_value;
                else _items.Add(section_key_value);
            }
        }

        /// <summary>Adds the triplet only when no write of the same (section, key) is pending.</summary>
        public void EnqueueIfAbsent(string[] section_key_value)
        {
            lock (_lock)
            {
                if (_IndexOf(section_key_value[0], section_key_value[1]) < 0)
                    _items.Add(section_key_value);
            }
        }

        public bool TryDequeue(out string[] section_key_value)
        {
            lock (_lock)
            {
                section_key_value = _items.FirstOrDefault();
                if (section_key_value == null) return false;
                _items.RemoveAt(0);
                return true;
            }
        }

        public bool TryGetValue(string section, string key, out string[] section_key_value)
        {
            lock (_lock)
            {
                int index = _IndexOf(section, key);
                section_key_value = index >= 0 ? _items[index] : null;
                return index >= 0;
            }
        }

        public bool Contains(string section, string key)
        {
            lock (_lock) return _IndexOf(section, key) >= 0;
        }

        public void Remove(string section, string key)
        {
            lock (_lock)
            {
                int index = _IndexOf(section, key);
                if (index >= 0) _items.RemoveAt(index);
            }
        }

        public void RemoveSection(string section)
        {
            lock (_lock) _items.RemoveAll(i => string.Equals(i[0], section, StringComparison.OrdinalIgnoreCase));
        }

        public List<string[]> TakeAll()
        {
            lock (_lock)
            {
                var all = new List<string[]>(_items);
                _items.Clear();
                return all;
            }
        }

        public IEnumerator<string[]> GetEnumerator()
        {
            lock (_lock) return new List<string[]>(_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
