/*
 * Dictionary keyed by an enum-like struct that compares keys through EnumEqualityComparer by
 * default, plus a debugger proxy that lists its entries. The proxy copies the entries into an
 * object array shown without a root node, so the debugger displays the pairs directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace calrivio
{
    sealed class EnumDictionaryDebugView
    {
        private readonly IDictionary dict;

        public EnumDictionaryDebugView(IDictionary dictionary)
        {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            dict = dictionary;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public Array DataViewArray
        {
            get
            {
                object[] arr = new object[dict.Count];
                dict.CopyTo(arr, 0);
                return arr;
            }
        }
    }

    [DebuggerDisplay("Count : {Count}")]
    [DebuggerTypeProxy(typeof (EnumDictionaryDebugView))]
    public class EnumKeyDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TKey : struct
    {
        /// <summary>
        /// Constructors without a comparer use EnumEqualityComparer&lt;TKey&gt;.Default. Those that
        /// take one use it as given, and a null comparer makes Dictionary fall back to its own
        /// default.
        /// </summary>
        public EnumKeyDictionary() : base(EnumEqualityComparer<TKey>.Default) {}

        public EnumKeyDictionary(int capacity) : base(capacity, EnumEqualityComparer<TKey>.Default) {}

        public EnumKeyDictionary(IEqualityComparer<TKey> comparer) : base(comparer) {}

        public EnumKeyDictionary(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer) {}

        public EnumKeyDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary, EnumEqualityComparer<TKey>.Default) {}

        public EnumKeyDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) : base(dictionary, comparer)
        {
        }
    }
}
