/*
 * Maps a path to a numeric ID equal to the name field of a PkgHashKey built from the same string.
 */
using System;

namespace calrivio.FileSystem
{
    static class Utility
    {
        /// <summary>
        /// 上报用的文件ID: 路径的0号哈希
        /// </summary>
        public static UInt32 GetFileID(string path)
        {
            return StringHash.hashString(path, (UInt32)FSysHashType.FS_STRING_HASH_NAME_0);
        }
    }
}
