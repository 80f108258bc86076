using System;
using System.Runtime.InteropServices;

namespace calrivio.Common
{
    /// <summary>
    /// 包文件头，写在文件开头（40字节）；所有偏移都是从文件开头算的绝对位置
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PkgHeader
    {
        public UInt32 id;       // PKG_ID的前4个字节
        public UInt32 ver;      // PKG_VER的前4个字节
        public UInt32 reserved; // 低字节非0表示合并未完成，要从.bak恢复
        public UInt32 pkgSize;  // 包的有效长度 = htOff + htSize
        public UInt32 blockOff; // 第一个数据块的位置 = sizeof(PkgHeader)
        public UInt32 lstOff;   // 文件列表的位置，也是数据的末尾
        public UInt32 btOff;    // 块表位置
        public UInt32 btSize;   // 块表大小
        public UInt32 htOff;    // hash表位置
        public UInt32 htSize;   // hash表大小
    }

    /// <summary>
    /// 块表中的一项：一个流在包中的位置、大小和标志（20字节）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PkgBlock
    {
        public UInt32 flags;    // 0-7位 存在/删除/更新，8-11位 压缩，12-15位 加密，16-31位 版本
        public UInt32 fOffset;  // 第一个BlockInfo的位置
        public UInt32 fSize;    // 原始大小
        public UInt32 cSize;    // 存储大小（压缩、加密后）
        public UInt32 seek;     // 解密的key
    }
}
