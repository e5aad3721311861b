using System;
using System.Collections.Generic;

namespace StudioPlugin.TranslationProvider.Common
{
    /// <summary>
    /// A dictionary with case-insensitive string keys whose indexer gives default(T) for a missing or null key.
    /// </summary>
    public class CiTable<T> : Dictionary<string, T>
    {
        public CiTable() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// This hides the Dictionary indexer with `new`, so a call through a
        /// Dictionary&lt;string,T&gt; reference still throws on a missing key. Setting a null key
        /// throws.
        /// </summary>
        public new virtual T this[string key]
        {
            get
            {
                T value;
                if (key == null || !TryGetValue(key, out value)) return default(T);
                return value;
            }
            set
            {
                base[key] = value;
            }
        }
    }

    public class Pair<T>
    {
        public Pair()
        {
        }

        public Pair(T left, T right)
        {
            Left = left;
            Right = right;
        }

        public T Left { get; set; }
        public T Right { get; set; }
    }
}
