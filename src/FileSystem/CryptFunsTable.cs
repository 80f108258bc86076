/*
 * Table-entry type pairing a cipher mask with its encrypt and decrypt delegates, which may replace
 * buf through ref.
 */
using System;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 加密、解密函数：就地或换一个新数组处理buf的前size个字节
    /// </summary>
    public delegate bool CRYPT_FUNS(ref byte[] buf, UInt32 size, UInt32 key);

    /// <summary>
    /// 加密表的一项：掩码和它的一对函数
    /// </summary>
    public struct CryptFunsTable
    {
        public UInt32 mask;
        public CRYPT_FUNS encrypt;
        public CRYPT_FUNS decrypt;
    }
}
