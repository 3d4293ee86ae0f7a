using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OtcLauncher
{
    /// <summary>One file of the manifest.</summary>
    class Entry
    {
        public string Path;
        public long Size;
        public string Sha256;
        public bool Gz;
        public long GzSize;

        /// <summary>The bytes that travel: the packed size of a .gz entry, else the file size.</summary>
        public long TransferSize { get { return Gz ? GzSize : Size; } }
    }

    /// <summary>
    /// Remembers the hash of each game file with the length and write time it had, so unchanged
    /// files are not hashed again at the next start. One line a file: length, write ticks, hash
    /// and path, separated by tabs. Safe to use from several threads.
    /// </summary>
    class HashCache
    {
        class Item
        {
            public long Length, Ticks;
            public string Hash;
        }

        readonly string _file;
        readonly Dictionary<string, Item> _items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        public HashCache(string file)
        {
            _file = file;
            try
            {
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] p = line.Split(new char[] { '\t' }, 4);
                    _items[p[3]] = new Item
                    {
                        Length = long.Parse(p[0], CultureInfo.InvariantCulture),
                        Ticks = long.Parse(p[1], CultureInfo.InvariantCulture),
                        Hash = p[2],
                    };
                }
            }
            catch (Exception)
            {
                // A damaged cache only costs hashing the files again.
                _items.Clear();
            }
        }

        /// <summary>The stored hash while length and write time still match, else null.</summary>
        public string Get(string rel, long length, long ticks)
        {
            lock (_items)
            {
                Item it;
                return _items.TryGetValue(rel, out it) && it.Length == length && it.Ticks == ticks ? it.Hash : null;
            }
        }

        public void Set(string rel, long length, long ticks, string hash)
        {
            lock (_items) _items[rel] = new Item { Length = length, Ticks = ticks, Hash = hash };
        }

        public void Remove(string rel)
        {
            lock (_items) _items.Remove(rel);
        }

        /// <summary>Writes the cache file. A failed write is ignored: the cache is only a shortcut.</summary>
        public void Save()
        {
            lock (_items)
            {
                var lines = new List<string>();
                foreach (var kv in _items)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}", kv.Value.Length, kv.Value.Ticks, kv.Value.Hash, kv.Key));
                try { File.WriteAllLines(_file, lines.ToArray()); }
                catch (Exception) { }
            }
        }
    }
}
