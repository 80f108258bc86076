/*
 * Declares the package file operations: create or open a package from a file or from memory, and
 * add, rename, remove and read streams by name. It also merges other packages and extracts single
 * streams, directories or the whole package to disk. Crypt and compress masks select how stream
 * data is stored. The extract methods are enumerators that a caller steps to completion.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace calrivio.Common
{
    /// <summary>
    /// 合并、清理包时每处理一个流回调一次，max为流的总数（不算文件列表）
    /// </summary>
    public delegate bool PKGPROC(string stream, uint cur, uint max, PkgBlock blk);

    /// <summary>
    /// 流的加密方式，值是Encrypt的掩码（0x04 按key异或）
    /// </summary>
    public enum EMCryptType
    {
        CRYPT_TYPE_EMPTY = 0,
        CRYPT_TYPE_DEFAULT = 0x04,
        /// <summary>
        /// DEFAULT and BLOCKTABLE share 0x04, so the two names are the same value and compare
        /// equal.
        /// </summary>
        CRYPT_TYPE_BLOCKTABLE = 0x04,
    }

    /// <summary>
    /// 流的压缩方式，值和COMPRESS_TYPE一致
    /// </summary>
    public enum EMCompressType
    {
        COMP_TYPE_EMPTY = 0,
        COMP_TYPE_LZMA = 1,
        COMP_TYPE_BZIP2 = 2,
    }

    /// <summary>
    /// 包操作（PkgOperation）
    /// </summary>
    public interface IPkgOperation
    {
        void Release();
        bool CreatePackage(string filename);
        /// <summary>
        /// With the default masks, streams are stored without encryption or compression;
        /// ServerFiles uses these defaults.
        /// </summary>
        bool CreatePackage(string dir, string filename, EMCryptType cryptMask = EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType compressMask = EMCompressType.COMP_TYPE_EMPTY);
        bool OpenPackage(string filename);
        bool OpenPackage(byte[] data, uint len);
        bool ClosePackage();
        bool FlushPackage();

        /// <summary>
        /// Extraction returns IEnumerator so it can run across frames, for example through
        /// CoroutineManager.Start, instead of finishing in one call.
        /// </summary>
        IEnumerator ExtractPackage(string path = "");
        IEnumerator ExtractStream(CStream stream, string name, string filename = "", uint cryptMask = 0, uint compressMask = 0);
        IEnumerator ExtractStreamToDir(CStream stream, string name, string dir = "", uint cryptMask = 0, uint compressMask = 0);
        IEnumerator ExtractDir(CStream stream, string dir, string saveDir = "", uint cryptMask = 0, uint compressMask = 0);

        /// <summary>
        /// One overload takes bytes from a MemoryStream with an explicit size; the other reads a
        /// file from a disk path, as ServerFiles does.
        /// </summary>
        bool AddStream(string name, MemoryStream buffer, uint size, bool existReplace = true, bool refresh = true);
        bool AddStream(string name, string path, bool existReplace = true, bool refresh = true);
        int FindStream(string name);
        PkgBlock GetStreamInfo(string name);
        CStream OpenStream(string name);

        bool RenameStream(string name, string newName);
        bool RemoveStream(string name);
        bool AddDir(ref CPath absoluteDir, ref CPath relativeDir, bool existReplace = true);
        bool AddMpk(string sourceFilename, bool replaceExist, PKGPROC proc);
        bool AddMemoryMpk(byte[] data, uint len, bool replaceExist, PKGPROC proc);
        bool RenameDir(string dir, string newDir);
        bool RemoveDir(string relativeDir);
        List<string> GetFileList();

        uint AddCryptMask(uint cryptMask);
        uint RemoveCryptMask(uint cryptMask);
        uint GetCryptMask();
        uint SetCryptMask(uint cryptMask);
        uint AddCompressMask(uint compressMask);
        uint RemoveCompressMask(uint compressMask);
        uint GetCompressMask();
        uint SetCompressMask(uint compressMask);
        void SetOptimization(bool optimization);
        bool IsOptimization();
        void SetRatioWaterLine(float ratioWaterLine);
        float GetRatioWaterLine();
        float CalcSegmentRatio();
        bool GetRet();
    }
}
