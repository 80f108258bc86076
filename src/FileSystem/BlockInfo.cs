using System;
using System.Runtime.InteropServices;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 数据块头，后面紧跟数据（12字节）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BlockInfo
    {
        public UInt32 size;     // 块头 + 数据的大小
        public UInt32 prevPos;  // 上一块的位置，第一块为0
        public UInt32 nextPos;  // 下一块的位置，最后一块为0
    }

    /// <summary>
    /// 编码文件的文件头（16字节），后面是压缩、加密后的数据
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EncodeFileStreamHeader
    {
        public UInt32 id;       // 'H'
        public UInt32 ver;      // 1
        public UInt32 fsize;    // 原始大小
        public UInt32 flags;    // 8-11位 压缩，12-15位 加密
    }
}
