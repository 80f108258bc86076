/*
 * Keys and table entries for looking up package streams by name. A PkgHashKey holds three
 * StringHash values of the same string, hash types 0, 1 and 2, and its equality, ordering and hash
 * code all derive from those three fields; PkgHash pairs such a key with a block index.
 */
using System;
using System.Runtime.InteropServices;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 流名字的hash key：三种hash，按name、name1、name2的顺序比较，hash表按它排序后二分查找
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PkgHashKey
    {
        public UInt32 name;
        public UInt32 name1;
        public UInt32 name2;

        public PkgHashKey(string str)
        {
            name = StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_0);
            name1 = StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_1);
            name2 = StringHash.hashString(str, (UInt32)FSysHashType.FS_STRING_HASH_NAME_2);
        }

        public static bool operator ==(PkgHashKey l, PkgHashKey r)
        {
            return l.name == r.name && l.name1 == r.name1 && l.name2 == r.name2;
        }

        public static bool operator !=(PkgHashKey l, PkgHashKey r)
        {
            return !(l == r);
        }

        public static bool operator <(PkgHashKey l, PkgHashKey r)
        {
            // Lexicographic: (1,9,9) < (2,0,0) because name decides first; name1 and name2 only
            // break ties.
            if (l.name != r.name) return l.name < r.name;
            if (l.name1 != r.name1) return l.name1 < r.name1;
            return l.name2 < r.name2;
        }

        public static bool operator >(PkgHashKey l, PkgHashKey r)
        {
            return r < l;
        }

        public override bool Equals(object obj)
        {
            // Checks the type first, so any boxed value that is not a PkgHashKey compares unequal.
            return obj is PkgHashKey && this == (PkgHashKey)obj;
        }

        public override int GetHashCode()
        {
            // XOR of the three fields, so equal keys always get equal codes, as the Dictionary
            // lookups in CPkgFileSystem require.
            return (int)(name ^ name1 ^ name2);
        }
    }

    /// <summary>
    /// hash表中的一项：名字的key和它的块号（16字节）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PkgHash
    {
        public PkgHashKey key;
        public UInt32 blkIndex;

        public PkgHash(PkgHashKey key, UInt32 blkIndex)
        {
            this.key = key;
            this.blkIndex = blkIndex;
        }
    }
}
