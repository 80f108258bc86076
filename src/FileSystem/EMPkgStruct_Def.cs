/*
 * Package-format constants and enums: reserved stream names, header id and version strings, and
 * the block flag layout. Several enums take their values from elsewhere instead of defining new
 * ones: EMPkgBlockFlag from EMPKG, EMBlockFlag from the mask constants, EMOpenFlag from CFileEX
 * flags and EMFileModels from EMOpenFlag, so changing a source value changes every alias.
 */
using System;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 包格式的常量
    /// </summary>
    public static class EMPkgStruct_Def
    {
        public const string PKG_LIST_FILE_NAME = "(filelist)";  // 文件列表流的名字，总在块0
        public const string PKG_ID = "CPKG";                    // 前4个字节是文件头的id
        public const string PKG_VER = "0100";                   // 前4个字节是文件头的ver
        public const string KEY_BLOCK_BUFFER = "(block buffer key)";
        public const string KEY_BLOCK_TABLE = "(block table key)";
        public const string KEY_HASH_TABLE = "(hash table key)";

        public const UInt32 EMPKG_IS_FILE = 0x0001;   // 存在标志，和EMPKG.PKG_BLOCK_EXIST相同
        public const UInt32 EMPKG_COM_MASK = 0x0F00;  // 压缩方式
        /// <summary>
        /// Flag word layout: bit 0 existence, bits 8-11 compression, bits 12-15 encryption; e.g.
        /// 0x2101 is an existing block with compression field 1 and encryption field 2.
        /// </summary>
        public const UInt32 EMPKG_CRY_MASK = 0xF000;  // 加密方式
    }

    /// <summary>
    /// PkgBlock.flags的低8位
    /// </summary>
    [Flags]
    public enum EMPKG : uint
    {
        PKG_BLOCK_EXIST = 0x01,
        PKG_BLOCK_DELETE = 0x02,
        PKG_BLOCK_FIRST_UPDATE = 0x04,
        PKG_BLOCK_NEXT_UPDATE = 0x08,
    }

    public enum EMPkgBlockFlag : uint
    {
        BLOCK_EXIST = EMPKG.PKG_BLOCK_EXIST,
    }

    public enum EMBlockFlag : uint
    {
        BLOCK_COMPRESS_MASK = EMPkgStruct_Def.EMPKG_COM_MASK,
        BLOCK_CRYPT_MASK = EMPkgStruct_Def.EMPKG_CRY_MASK,
    }

    /// <summary>
    /// 打开文件的方式，直接交给CFileEX.Open：READ = 只读且文件必须存在，BINARY = 允许别人读，
    /// TRUNC = 不存在就创建
    /// </summary>
    [Flags]
    public enum EMOpenFlag : uint
    {
        READ = CFileEX.FILEF_READ | CFileEX.FILEF_OPENONLY,
        WRITE = CFileEX.FILEF_WRITE,
        BINARY = CFileEX.FILEF_SHAREREAD,
        TRUNC = CFileEX.FILEF_CREATEONLY,
    }

    /// <summary>
    /// 同EMOpenFlag
    /// </summary>
    [Flags]
    public enum EMFileModels : uint
    {
        FM_READ = EMOpenFlag.READ,
        FM_WRITE = EMOpenFlag.WRITE,
        FM_BINARY = EMOpenFlag.BINARY,
    }

    /// <summary>
    /// CleanPackage的结果
    /// </summary>
    public enum EMPkgResult
    {
        /// <summary>
        /// Members after PR_OK take 1, 2, 3 and so on in declaration order, up to
        /// PR_ERR_DELETE_FILE = 8.
        /// </summary>
        PR_OK = 0,
        PR_ERR_PARAM,
        PR_ERR_OPEN_PACKAGE,
        PR_ERR_CREATE_PACKAGE,
        PR_ERR_OPEN_STREAM,
        PR_ERR_READ_STREAM,
        PR_ERR_WRITE_STREAM,
        PR_ERR_RENAME_FILE,
        PR_ERR_DELETE_FILE,
    }
}
