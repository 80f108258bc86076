/*
 * Delegate and table-entry types for compression: each entry pairs a mask with a compress
 * function, a one-shot decompress and a frame-split decompress, all working on MemoryStreams.
 */
using System;
using System.Collections;
using System.IO;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 压缩方式，值就是Compress表的下标
    /// </summary>
    public enum COMPRESS_TYPE
    {
        COMPRESS_TYPE_NONE = 0,
        COMPRESS_TYPE_LZMA = 1,
        COMPRESS_TYPE_BZIP2 = 2,
    }

    /// <summary>
    /// 把inBuffer压缩（或解压）写进outBuffer
    /// </summary>
    public delegate bool COMPRESS_FUNS(MemoryStream outBuffer, MemoryStream inBuffer);

    /// <summary>
    /// 分帧的解压，每帧最多用nMaxTick毫秒
    /// </summary>
    public delegate IEnumerator ASYNDECOMPRESS_FUNS(MemoryStream outBuffer, MemoryStream inBuffer, Int32 nMaxTick);

    /// <summary>
    /// 压缩表的一项
    /// </summary>
    public struct CompressFunsTable
    {
        public UInt32 mask;
        public COMPRESS_FUNS compress;
        /// <summary>
        /// Returns an IEnumerator so a caller can advance the decompression one frame at a time.
        /// </summary>
        public ASYNDECOMPRESS_FUNS Asyndecompress;
        public COMPRESS_FUNS decompress;
    }
}
