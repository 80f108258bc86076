/*
 * Maps strings to values through a key of three string hashes, kept in a SortedDictionary ordered
 * by my_less. A lookup by string hashes the text and finds by key, returning default(T) when the
 * key is absent. Writes only insert, so a value already stored under a key is never replaced.
 */
using System;
using System.Collections.Generic;
using calrivio.UpdateEngine;


namespace calrivio.FileSystem
{
    /// <summary>
    /// 字符串比较类
    /// </summary>
    internal struct my_less:IComparer<StrHashKeyType>
    {
        /// <summary>
        /// Orders by name1, then name2. name is not compared, so keys that match on name1 and name2
        /// count as the same entry even when name differs.
        /// </summary>
        public int Compare(StrHashKeyType l, StrHashKeyType r)
        {
            if (l.name1 == r.name1 && l.name2 == r.name2)
            {
                return 0;
            }
            else
            {
                // name1 first, then name2, so the order is consistent for the sorted tree.
                if (l.name1 > r.name1 || (l.name1 == r.name1 && l.name2 > r.name2))
                {
                    return 1;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// 字符串hash算法,返回一个可索引的hash key
    /// </summary>
    internal class StrHashMap<T> : SortedDictionary<StrHashKeyType, T>
    {
        public StrHashMap():base(new my_less())
        {

        }
        public T this[String str]
        {
            get
            {
                StrHashKeyType key = strToKeyType(str);
                if (ContainsKey(key))
                {
                    return this[key];
                }
                else
                {
                    return default(T);
                }
            }
            set
            {
                StrHashKeyType key = strToKeyType(str);
                if (ContainsKey(key))
                {
                }
                else
                {
                    this.Add(key, value);
                }
            }
        }
        /// <summary>
        /// Unlike the string indexer, the getter throws KeyNotFoundException from the base
        /// dictionary for a missing key.
        /// </summary>
        public T this[StrHashKeyType key]
        {
            get
            {
                return base[key];
            }
            set
            {
                if (ContainsKey(key))
                {
                }
                else
                {
                    this.Add(key, value);
                }
            }
        }

        public T find(String str)
        {
            StrHashKeyType key = strToKeyType(str);
            if (ContainsKey(key))
            {
                return this[key];
            }
            else
            {
                return default(T);
            }
        }
        /// <summary>
        /// Returns false when the string's key is absent, and otherwise the result of Remove.
        /// </summary>
        public bool erase(String str)
        {
            StrHashKeyType key = strToKeyType(str);
            if (!ContainsKey(key))
            {
                return false;
            }
            else
            {
                return this.Remove(key);
            }
        }
        public StrHashKeyType strToKeyType(String str)
        {
            StrHashKeyType k;
            calcHashValue(out k, str);
            return k;
        }
        static void calcHashValue(out StrHashKeyType key, String str)
        {
            key.name = StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_0);
            key.name1 = StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_1);
            key.name2 = StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_2);
        }

        /// <summary>
        /// 字符串转hash，生成一个ID
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Int32 STR2ID(String str)
        {
            // Uses only the first of the three hashes, cast to Int32, so the ID can be negative
            // and is not a value StrHashMap compares on.
            return (Int32)StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_0);
        }
    }

}
