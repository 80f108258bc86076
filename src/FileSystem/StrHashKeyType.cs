/*
 * Hash type numbers for StringHash.hashString, and a three-field key struct shaped like
 * PkgHashKey's fields but with no constructor or comparison operators.
 */
using System;

namespace calrivio.FileSystem
{
    /// <summary>
    /// StringHash.hashString的hash类型（0-4）
    /// </summary>
    public enum FSysHashType
    {
        FS_STRING_HASH_NAME_0 = 0,
        FS_STRING_HASH_NAME_1 = 1,
        FS_STRING_HASH_NAME_2 = 2,
    }

    /// <summary>
    /// StrHashMap的key：同一个字符串的三种hash
    /// </summary>
    public struct StrHashKeyType
    {
        public UInt32 name;
        public UInt32 name1;
        public UInt32 name2;
    }
}
