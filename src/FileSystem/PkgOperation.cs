/*
 * Reads and writes a single-file package whose layout, as IsValidHeader checks it, is: header,
 * stream data, name list, block table, hash table. Each data record is a BlockInfo followed by the
 * stored bytes. Opening a package loads the tables into m_aBlock and m_aHash and the names into
 * m_aFileList; name i belongs to block i, and each hash entry maps a name key to a block index.
 * Adds, renames and removals change these lists and write any new data at m_header.lstOff, over
 * the old list and tables. FlushPackage then writes a new list, both tables and the header from
 * that point. A merge sets an updating flag in the header and keeps a .bak copy of the tail, and
 * extraction runs as coroutines that report through GetRet.
 */
using System.Collections.Generic;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// Holds one open package at a time: each create and open call clears whatever was open first.
    /// Block, hash and name lists live in memory between calls and reach the file only through
    /// FlushPackage.
    /// </summary>
    public class PkgOperation : IPkgOperation
    {
        /// <summary>
        /// Bytes to keep free on disk during a merge: 10 * 1024 * 1024 = 10485760. InnerAddMpk
        /// refuses to start below this and subtracts it from its free-space budget before
        /// estimating any stream.
        /// </summary>
        public const int RESERVE_DISK_SIZE = 10 * 1024 * 1024;

        /// <summary>
        /// Set by OpenPackage(byte[]), where the stream is a CMemoryStream and no work path is
        /// built from a file title.
        /// </summary>
        private bool m_isMemoryPkg;
        private CStream m_fsPkg;
        /// <summary>
        /// Kept sorted by key so SearchHashPos can binary-search it; each entry's blkIndex points
        /// into m_aBlock.
        /// </summary>
        private List<PkgHash> m_aHash;
        /// <summary>
        /// Block descriptors in step with m_aFileList; index 0 is the name list itself, added by
        /// CreatePackage.
        /// </summary>
        private List<PkgBlock> m_aBlock;
        private CPath m_workPath;
        /// <summary>
        /// One stream name per block index, written out as CR LF separated lines by
        /// AddFileListToPkg.
        /// </summary>
        private List<string> m_aFileList;
        /// <summary>
        /// Write cursor in the package stream. Callers set it to m_header.lstOff before writing,
        /// and each write step advances it, so after a flush it equals the package size.
        /// </summary>
        private uint m_filePos;
        private PkgHeader m_header;
        /// <summary>
        /// Crypt and compress masks applied to streams added from now on; Clear does not reset
        /// them.
        /// </summary>
        private uint m_cryptMask;
        private uint m_compressMask;
        /// <summary>
        /// Optimization keeps compressed output only when it is smaller than this fraction of the
        /// original size. SetRatioWaterLine clamps it to 0..1.
        /// </summary>
        private float m_RatioWaterLine;
        private bool m_optimization;
        /// <summary>
        /// Set when OpenPackage rebuilt the tables from the .bak file; InnerAddMpk then skips
        /// writing a new backup.
        /// </summary>
        private bool m_isRestore;
        /// <summary>
        /// Shared read buffer and its capacity, both passed to ReserveBuffer by
        /// RequestCommonBuffer.
        /// </summary>
        private byte[] m_buffer;
        private int m_size;
        /// <summary>
        /// Set by every change to blocks, hashes or names; FlushPackage writes only while it is set
        /// and clears it afterwards.
        /// </summary>
        private bool m_needFlush;

        /// <summary>
        /// Returns a new operation on each call, since callers keep two packages open at once.
        /// </summary>
        public static IPkgOperation CreatePkgOperation()
        {
            return new PkgOperation();
        }

        /// <summary>
        /// Starts with the default crypt type and no compression, so CreatePackage(filename) uses
        /// these masks unless a setter changes them first.
        /// </summary>
        public PkgOperation()
        {
            m_isMemoryPkg = false;
            m_fsPkg = null;
            m_buffer = null;
            m_size = 0;
            m_needFlush = false;
            m_filePos = 0;
            m_workPath = new CPath(Api.GetWorkDir(), true, 0, 0);
            m_workPath.isFile(false);
            m_header = new PkgHeader();
            m_cryptMask = (uint)EMCryptType.CRYPT_TYPE_DEFAULT;
            m_compressMask = (uint)EMCompressType.COMP_TYPE_EMPTY;
            m_optimization = true;
            m_isRestore = false;
            m_RatioWaterLine = 1.0f;

            m_aHash = new List<PkgHash>();
            m_aBlock = new List<PkgBlock>();
            m_aFileList = new List<string>();

            m_bRet = false;
        }

        /// <summary>
        /// Runs Clear, which closes and releases the package stream if one is still open.
        /// </summary>
        ~PkgOperation()
        {
            Clear();
        }

        /// <summary>
        /// Resets the open package, but the masks, optimization setting, ratio and m_header
        /// survive. m_workPath becomes null and is rebuilt by the next create or open.
        /// </summary>
        private void Clear()
        {
            if (m_fsPkg != null)
            {
                m_fsPkg.Close();
                m_fsPkg.Release();
                m_fsPkg = null;
            }
            if (m_aHash != null)
            {
                m_aHash.Clear();
            }
            if (m_aBlock != null)
            {
                m_aBlock.Clear();
            }
            if (m_aFileList != null)
            {
                m_aFileList.Clear();
            }

            m_filePos = 0;
            m_workPath = null;
            m_isMemoryPkg = false;
            m_buffer = null;
        }

        public void Release()
        {
            Clear();
        }

        /// <summary>
        /// Creates an empty package with the current masks; with no directory, only the name list
        /// and the tables are written.
        /// </summary>
        public bool CreatePackage(string filename)
        {
            return CreatePackage("", filename, (EMCryptType)(m_cryptMask), (EMCompressType)(m_compressMask));
        }

        /// <summary>
        /// Writes a placeholder header, registers the name list as block 0 with an empty descriptor
        /// and its hash entry, optionally adds every file under dir, and then flushes. Flushing
        /// writes the list, both tables and the final header. The file is opened for writing only,
        /// and if that fails every member is cleared and false is returned.
        /// </summary>
        public bool CreatePackage(string dir, string filename,
                                  EMCryptType cryptMask = EMCryptType.CRYPT_TYPE_EMPTY,
                                  EMCompressType compressMask = EMCompressType.COMP_TYPE_EMPTY
                                  )
        {
            Clear();

            m_cryptMask = (uint)cryptMask;
            m_compressMask = (uint)compressMask;

            PkgHash hashItem = new PkgHash(new PkgHashKey(EMPkgStruct_Def.PKG_LIST_FILE_NAME), 0);

            m_isMemoryPkg = false;
            m_fsPkg = new CFileStream();
            m_fsPkg.SetPath(filename);
            if (!m_fsPkg.Open((uint)EMFileModels.FM_WRITE))
            {
                Clear();
                return false;
            }

            // Default extraction folder: the work directory plus the package file title.
            m_workPath = new CPath(Api.GetWorkDir(), true, 0, 0);
            m_workPath.addTailSlash();
            m_workPath.str = m_workPath.str + m_fsPkg.GetPath().getFileTitle();

            m_header = new PkgHeader();
            // The id and version are the first four bytes of the UTF-8 encoding of these
            // constants, read with BitConverter. IsValidHeader and RewriteHeader compute them the
            // same way.
            byte[] bytesId = new System.Text.UTF8Encoding().GetBytes(EMPkgStruct_Def.PKG_ID);
            uint id = System.BitConverter.ToUInt32(bytesId, 0);
            byte[] bytesVer = new System.Text.UTF8Encoding().GetBytes(EMPkgStruct_Def.PKG_VER);
            uint ver = System.BitConverter.ToUInt32(bytesVer, 0);
            m_header.id = id;
            m_header.ver = ver;

            byte[] pHead = Api.StructToBytes(m_header);
            m_fsPkg.Write(pHead, 0, pHead.Length);

            // Data begins right after the header, so the first added stream, or the name list when
            // nothing is added, starts at this offset.
            m_filePos += (uint)pHead.Length;
            m_header.lstOff = m_filePos;

            // Name and block are appended together so that name index 0 and block index 0 both
            // stand for the list.
            AddNameToFileList(EMPkgStruct_Def.PKG_LIST_FILE_NAME);
            m_aBlock.Add(new PkgBlock());
            AddHashItem(hashItem);

            // Each file found is added under its relative path with refresh off, so the tables are
            // written only once, by the flush below.
            if (dir != string.Empty) CPath.BrowseDirectory(dir, "", new DIRPROC(this.DIRPROC), new FILEPROC(this.FILEPROC), this, (int)(CPath.FILE_ATTRIBUTE.FILE_ATTRIBUTE_FILE | CPath.FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY), true);

            // Forcing the flag makes even an empty package get its list, its tables and a valid
            // header.
            m_needFlush = true;
            FlushPackage();

            return true;
        }

        /// <summary>
        /// Opens the file for both read and write, because a restore or a later add writes to the
        /// same file. The steps run in order: read the header, then either restore from the backup
        /// when the updating flag is set, or read the block table, the hash table and the name
        /// list.
        /// </summary>
        public bool OpenPackage(string filename)
        {
            Clear();

            m_isMemoryPkg = false;
            m_fsPkg = new CFileStream();
            m_fsPkg.SetPath(filename);
            if (!m_fsPkg.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_WRITE)))
            {
                Help_Update.WarningLn("openPackage, open failed:" + filename);
                Clear();
                return false;
            }

            m_workPath = new CPath(Api.GetWorkDir(), true, 0, 0);
            if (!m_isMemoryPkg)
            {
                m_workPath.addTailSlash();
                m_workPath.str = m_workPath.str + m_fsPkg.GetPath().getFileTitle();
            }

            // A header that fails the layout checks in IsValidHeader rejects the file before any
            // of its offsets is used.
            if (m_fsPkg.Read(ref m_header) <= 0 || !IsValidHeader(m_header))
            {
                Help_Update.WarningLn("openPackage, header error:" + filename);
                Clear();
                return false;
            }

            m_filePos += (uint)Api.Size(typeof(PkgHeader));

            // The low byte of reserved is the updating flag written by SetUpdatingFlag. A non-zero
            // value means a merge stopped before its final flush, so the tables come from the .bak
            // file instead of the package tail.
            if ((m_header.reserved & 0xff) != 0)
            {
                if (!OnRestore())
                {
                    Help_Update.WarningLn("openPackage, try to restore package failed:" + filename);
                    Clear();
                    return false;
                }

                // The restored tables exist only in memory until the next flush writes them to the
                // package.
                m_isRestore = true;

                return true;
            }

            if (!ReadBlockTable(ref m_header, m_fsPkg) || !ReadHashTable(ref m_header, m_fsPkg))
            {
                Help_Update.WarningLn("openPackage, read block or hash table error:" + filename);
                Clear();
                return false;
            }

            if (!ReadFileList())
            {
                Help_Update.WarningLn("openPackage, read file list error:" + filename);
                Clear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens a package held in data, with read and binary modes only. A set updating flag fails
        /// the open here, because OnRestore reads a .bak file beside a package path.
        /// </summary>
        public bool OpenPackage(byte[] data, uint len)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            Clear();

            m_isMemoryPkg = true;

            m_fsPkg = new CMemoryStream(data);

            if (!m_fsPkg.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
            {
                Help_Update.WarningLn("memory package, open failed");
                Clear();
                return false;
            }

            m_workPath = new CPath(Api.GetWorkDir(), true, 0, 0);
            if (!m_isMemoryPkg)
            {
                m_workPath.addTailSlash();
                m_workPath.str = m_workPath.str + m_fsPkg.GetPath().getFileTitle();
            }

            if (m_fsPkg.Read(ref m_header) <= 0 || !IsValidHeader(m_header))
            {
                Help_Update.WarningLn("memory package, header error");
                Clear();
                return false;
            }

            m_filePos += (uint)Api.Size(typeof(PkgHeader));

            if ((m_header.reserved & 0xff) != 0)
            {
                Help_Update.WarningLn("memory package, 'reserved' field error");
                Clear();
                return false;
            }

            if (!ReadBlockTable(ref m_header, m_fsPkg) || !ReadHashTable(ref m_header, m_fsPkg))
            {
                Help_Update.WarningLn("memory package, block or hash table error");
                Clear();
                return false;
            }

            if (!ReadFileList())
            {
                Help_Update.WarningLn("memory package, read file list error");
                Clear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Coroutine that writes every existing stream except the name list as a file under the
        /// target folder, leaving the result in m_bRet. The name list is read again first so that
        /// m_aFileList[i] matches block i.
        /// </summary>
        public System.Collections.IEnumerator ExtractPackage(string path = "")
        {
            if (m_workPath.str == string.Empty)
            {
                m_bRet = false;
                yield break;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                m_bRet = false;
                yield break;
            }

            if (!ReadFileList())
            {
                m_bRet = false;
                yield break;
            }

            CPath extPath;
            // An explicit path is made full, and for file packages the package title is added as a
            // subfolder. The default work path already ends with that title.
            if (path != string.Empty)
            {
                extPath = new CPath(path, true, 0, 0);
            }
            else
            {
                extPath = new CPath(m_workPath);
            }

            if (path != string.Empty)
            {
                CPath.ToggleFullPath(ref extPath);
                if (!m_isMemoryPkg)
                {
                    extPath.addTailSlash();
                    extPath.str = extPath.str + m_fsPkg.GetPath().getFileTitle();
                }
            }

            CPath.CreateDirectoryRecursive(extPath.str);

            uint n = (uint)m_aBlock.Count;
            // Starts at 1 because block 0 holds the name list.
            for (int i = 1; i < n; ++i)
            {
                if ((m_aBlock[i].flags & (uint)EMPKG.PKG_BLOCK_EXIST) != 0)
                {
                    // A name that resolves outside extPath is logged and skipped; the remaining
                    // streams are still extracted.
                    if (!IsPathInsideDir(extPath.str, m_aFileList[i]))
                    {
                        Help_Update.WarningLn("extractPackage, invalid stream name:" + m_aFileList[i]);
                        continue;
                    }
                    CPkgStream stream = new CPkgStream();
                    CPath spath = new CPath(extPath);
                    spath.addTailSlash();
                    spath.str = spath.str + m_aFileList[i];
                    PkgBlock Block = m_aBlock[i];
                    // The block passed by ref is written back to the list, so any change
                    // SetStreamInfo makes to it is kept.
                    stream.SetStreamInfo(m_fsPkg, ref Block);
                    m_aBlock[i] = Block;
                    if (stream.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
                    {
                        stream.Save(string.Empty, spath.str);
                    }
                    stream = null;
                    spath = null;
                }
            }
            m_bRet = true;
        }

        public bool ClosePackage()
        {
            Clear();
            return true;
        }

        /// <summary>
        /// Adds or replaces a stream from memory. With refresh the package is flushed at once;
        /// otherwise the caller must call FlushPackage.
        /// </summary>
        public bool AddStream(string name, MemoryStream buffer, uint size, bool existReplace = true, bool refresh = true)
        {
            return InnerAddStream(name, buffer, existReplace, refresh);
        }

        /// <summary>
        /// Same as the memory overload, but the content is read from the file at path.
        /// </summary>
        public bool AddStream(string name, string path, bool existReplace = true, bool refresh = true)
        {
            return InnerAddStream(name, path, existReplace, refresh);
        }

        /// <summary>
        /// Returns a position in m_aHash, not a block index, or -1. Callers reach the block through
        /// that entry's blkIndex.
        /// </summary>
        public int FindStream(string name)
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return -1;
            }

            PkgHashKey key = new PkgHashKey(name);
            int index = SearchHashPos(key);
            return (index < 0) ? -1 : index;
        }

        /// <summary>
        /// An unknown name and an out-of-range block index both return a new PkgBlock().
        /// </summary>
        public PkgBlock GetStreamInfo(string name)
        {
            int index = FindStream(name);
            if (index >= 0)
            {
                int BlockIndex = (int)m_aHash[index].blkIndex;
                if (BlockIndex >= m_aBlock.Count)
                {
                    return new PkgBlock();
                }
                return m_aBlock[BlockIndex];
            }
            else
            {
                return new PkgBlock();
            }
        }

        /// <summary>
        /// Returns a CPkgStream bound to the package stream and the block, not yet opened. It
        /// returns null for a removed block (EXIST flag clear) or an unknown name. InnerAddMpk and
        /// CleanPackage open the stream and release it after use.
        /// </summary>
        public CStream OpenStream(string name)
        {
            int index = FindStream(name);
            if (index >= 0)
            {
                int BlockIndex = (int)m_aHash[index].blkIndex;
                if (BlockIndex >= m_aBlock.Count)
                {
                    return null;
                }

                PkgBlock block = m_aBlock[BlockIndex];
                if ((block.flags & (uint)EMPKG.PKG_BLOCK_EXIST) != 0)
                {
                    CPkgStream stream = new CPkgStream();
                    stream.SetPath(name);
                    stream.SetStreamInfo(m_fsPkg, ref block);
                    m_aBlock[BlockIndex] = block;
                    return stream;
                }
            }
            return null;
        }

        /// <summary>
        /// When filename is given it is the full target file path, and a relative path is made
        /// full; otherwise the target is the work path plus the stream name. The outcome is read
        /// with GetRet after the enumerator completes.
        /// </summary>
        public System.Collections.IEnumerator ExtractStream(CStream stream, string name, string filename = "",
                                      uint cryptMask = 0, uint compressMask = 0)
        {
            if (!(stream != null && m_workPath.str.Length > 0 && m_fsPkg != null) || !m_fsPkg.IsOpen())
            {
                m_bRet = false;
                yield break;
            }

            int pos = FindStream(name);
            if (pos < 0)
            {
                m_bRet = false;
                yield break;
            }
            CPath extPath;
            if (filename != string.Empty)
            {
                extPath = new CPath(filename, true, 0, 0);
                CPath.ToggleFullPath(ref extPath);
            }
            else
            {
                extPath = new CPath(m_workPath);
                extPath.addTailSlash();
                extPath.str = extPath.str + name;
            }

            // extPath is the whole target file name, so no stream name is appended to it.
            yield return new WaitForIEnumerator(ExtractStream(stream, m_aHash[pos].blkIndex, extPath.str, string.Empty, cryptMask, compressMask));
        }

        /// <summary>
        /// Saves a stream below a folder (the work path by default), passing its relative name on
        /// to the inner ExtractStream.
        /// </summary>
        public System.Collections.IEnumerator ExtractStreamToDir(CStream stream, string name, string dir = "",
                                           uint cryptMask = 0, uint compressMask = 0)
        {
            if (!(stream != null && m_workPath.str.Length > 0 && m_fsPkg != null) || !m_fsPkg.IsOpen())
            {
                m_bRet = false;
                yield break;
            }

            int pos = FindStream(name);
            if (pos < 0)
            {
                m_bRet = false;
                yield break;
            }
            CPath extPath;
            if (dir != string.Empty)
            {
                extPath = new CPath(dir, true, 0, 0);
            }
            else
            {
                extPath = new CPath(m_workPath.str, true, 0, 0);
            }

            // The literal prefix is removed, so the stream is saved under the rest of its name.
            name = name.Replace("yz2_pc\\", "");
            if (!IsPathInsideDir(extPath.str, name))
            {
                Help_Update.WarningLn("extractStreamToDir, invalid stream name:" + name);
                m_bRet = false;
                yield break;
            }
            yield return new WaitForIEnumerator(ExtractStream(stream, m_aHash[pos].blkIndex, extPath.str, name, cryptMask, compressMask));
        }

        /// <summary>
        /// Returns true only when relativeName resolves strictly below baseDir. With base "/w/pkg",
        /// "a/b.txt" gives "/w/pkg/a/b.txt" and passes, and "../x" gives "/w/x" and fails. A name
        /// that resolves to the base itself fails the length test. The comparison ignores case, and
        /// an empty name or an exception from GetFullPath gives false.
        /// </summary>
        private static bool IsPathInsideDir(string baseDir, string relativeName)
        {
            if (string.IsNullOrEmpty(relativeName))
            {
                return false;
            }
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                // The trailing separator stops "/w/pkg" from matching "/w/pkgX/...", because the
                // prefix test then needs "/w/pkg/".
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                    !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                // '\' counts as a separator too, since the streams save names with it turned into '/'.
                string fullPath = Path.GetFullPath(Path.Combine(basePath, relativeName.Replace('\\', '/')));
                return fullPath.Length > basePath.Length &&
                       fullPath.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Renames the stream and flushes at once.
        /// </summary>
        public bool RenameStream(string name, string newName)
        {
            if (name == string.Empty)
            {
                return false;
            }

            if (newName == string.Empty)
            {
                return false;
            }

            return InnerRenameStream(name, newName, true);
        }

        /// <summary>
        /// Clears only the EXIST flag and flushes; the data bytes stay in the file until
        /// CleanPackage rewrites it.
        /// </summary>
        public bool RemoveStream(string name)
        {
            if (name == string.Empty)
            {
                return false;
            }

            return InnerRemoveStream(name, true);
        }

        /// <summary>
        /// Moves the cursor to lstOff, so new data goes over the old list and tables. The final
        /// flush writes them again. Returns false if the directory walk or the flush fails.
        /// </summary>
        public bool AddDir(ref CPath absoluteDir, ref CPath relativeDir, bool existReplace = true)
        {
            if (absoluteDir.str == string.Empty)
            {
                return false;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            m_filePos = m_header.lstOff;
            m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
            return CPath.BrowseDirectory(absoluteDir.str, relativeDir.str, new DIRPROC(this.DIRPROC), new FILEPROC(this.FILEPROC), this, (int)(CPath.FILE_ATTRIBUTE.FILE_ATTRIBUTE_FILE | CPath.FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY), true) && FlushPackage();
        }

        /// <summary>
        /// The source is opened in its own operation because this instance stays open on the
        /// target. The source is closed and released whether or not the merge ran.
        /// </summary>
        public bool AddMpk(string sourceFilename, bool replaceExist, PKGPROC proc)
        {
            bool ret = false;

            IPkgOperation pkg = CreatePkgOperation();
            if (pkg != null)
            {
                if (pkg.OpenPackage(sourceFilename))
                {
                    ret = InnerAddMpk(pkg, replaceExist, proc);
                }
                pkg.ClosePackage();
                pkg.Release();
                return ret;
            }
            return false;
        }

        /// <summary>
        /// Same as AddMpk, with the source package read from memory.
        /// </summary>
        public bool AddMemoryMpk(byte[] data, uint len, bool replaceExist, PKGPROC proc)
        {
            bool ret = false;

            IPkgOperation pkg = CreatePkgOperation();
            if (pkg != null)
            {
                if (pkg.OpenPackage(data, len))
                {
                    ret = InnerAddMpk(pkg, replaceExist, proc);
                }
                pkg.ClosePackage();
                pkg.Release();
                return ret;
            }
            return false;
        }

        /// <summary>
        /// Writes the header with the flag changed at the start of the file, then puts the old
        /// reserved value back in memory. Clearing keeps the upper 24 bits, so 0x00000101 becomes
        /// 0x00000100.
        /// </summary>
        private void SetUpdatingFlag(bool setting)
        {
            // 标志在header中,所以需要覆盖文件开头写header
            uint flagBackup = m_header.reserved;
            if (setting)
                m_header.reserved |= 0x01;  // 表明正在进行更新
            else
                m_header.reserved &= 0xffffff00;

            m_fsPkg.SeekToBegin();

            byte[] pHead = Api.StructToBytes(m_header);
            m_fsPkg.Write(pHead, 0, pHead.Length);

            m_header.reserved = flagBackup;
        }

        /// <summary>
        /// Deletes "&lt;package path&gt;.bak" if it exists, and always returns true.
        /// </summary>
        private bool RemoveBackupFile()
        {
            string backupFilename = m_fsPkg.GetPath().str;
            backupFilename += ".bak";
            if (CFile.Exists(backupFilename))
            {
                CFile.Delete(backupFilename);
            }
            return true;
        }

        // must be called before add mpk package
        private bool OnBackup()
        {
            bool ret = false;
            string backupFilename = m_fsPkg.GetPath().str;
            backupFilename += ".bak";
            int size = Api.Size(typeof(PkgHeader)) + (int)m_header.btSize + (int)m_header.htSize + (int)(m_header.btOff - m_header.lstOff);
            byte[] buffer = new byte[size];

            m_fsPkg.SeekToBegin();
            // read header
            if (!(m_fsPkg.Read(buffer, 0, Api.Size(typeof(PkgHeader))) > 0))
            {
                buffer = null;
                return ret;
            }

            m_fsPkg.Seek((int)m_header.lstOff, SeekOrigin.Begin);
            // read block table & hash table
            if (!(m_fsPkg.Read(buffer, Api.Size(typeof(PkgHeader)), size - Api.Size(typeof(PkgHeader))) > 0))
            {
                buffer = null;
                return ret;
            }

            CMemoryStream ms = new CMemoryStream(buffer);
            ret = ms.Save(string.Empty, backupFilename);
            buffer = null;
            return ret;
        }

        /// <summary>
        /// Rebuilds the tables from the backup written by OnBackup, where the name list starts
        /// right after the header. The offsets are therefore taken from the backup length: htOff =
        /// length − htSize, btOff = htOff − btSize, lstOff = header size. For a 64-byte header with
        /// btSize 120, htSize 80 and length 400, that gives htOff 320, btOff 200 and the list at
        /// 64..200.
        /// </summary>
        private bool OnRestore()
        {
            // read backup file
            string backupFilename = m_fsPkg.GetPath().str;
            backupFilename += ".bak";

            CFileStream stream = new CFileStream(backupFilename);
            if (!stream.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
            {
                Help_Update.WarningLn("onRestore, open failed:" + backupFilename);
                return false;
            }

            if (stream.Read(ref m_header) <= 0 || !IsValidHeader(m_header))
            {
                Help_Update.WarningLn("onRestore, header error:" + backupFilename);
                stream.Close();
                return false;
            }

            uint pkgSize = stream.Length;
            PkgHeader header = m_header;
            // Only this local copy gets the backup offsets; m_header keeps the offsets stored in
            // the backup header, which describe the package file.
            header.htOff = (pkgSize - header.htSize);
            header.btOff = (header.htOff - header.btSize);
            header.lstOff = (uint)Api.Size(typeof(PkgHeader));

            // read block table & hash table
            if (!ReadBlockTable(ref header, stream) || !ReadHashTable(ref header, stream))
            {
                Help_Update.WarningLn("onRestore, read block or hash table error:" + backupFilename);
                stream.Close();
                return false;
            }

            CPkgStream listStream = new CPkgStream();
            string name = "";
            // Only the offset of block 0 changes; its size and flags from the backed-up table
            // still describe the list.
            PkgBlock Block = m_aBlock[0];
            Block.fOffset = header.lstOff;
            if (!listStream.SetStreamInfo(stream, ref Block) || !listStream.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
            {
                Help_Update.WarningLn("onRestore, setStreamInfo or open error:" + backupFilename);
                stream.Close();
                return false;
            }

            int listCount = m_aBlock.Count;
            bool bReadOk = true;
            // Reads at most one name per block and trims trailing CR and LF the same way
            // ReadFileList does.
            for (uint i = 0; i < listCount && bReadOk; ++i)
            {
                name = "";
                int dsize = 512;
                bReadOk = listStream.ReadString(out name, ref dsize);
                int dwSize = name.Length;
                if (!(dwSize > 0))
                {
                    continue;
                }
                if (name[dwSize - 1] == '\r' || name[dwSize - 1] == '\n')
                {
                    name = name.Remove(dwSize - 1, 1);
                }
                if (dwSize > 1 && (name[dwSize - 2] == '\r' || name[dwSize - 2] == '\n'))
                {
                    name = name.Remove(dwSize - 2, 1);
                }
                m_aFileList.Add(name);
            }

            stream.Close();

            return bReadOk;
        }

        /// <summary>
        /// Copies each stream of pMpk, except its name list, into this package. The steps run in
        /// order: check disk space, write the .bak (unless this open was a restore), set the
        /// updating flag, add the streams without flushing, then flush once. RewriteHeader, called
        /// by the flush, also clears the flag. The first disk, open, read or add failure ends the
        /// loop, and the .bak is removed only when ret stays true.
        /// </summary>
        private bool InnerAddMpk(IPkgOperation pMpk, bool replaceExist, PKGPROC proc)
        {
            bool ret = true;

            List<string> fileList = pMpk.GetFileList();

            // The progress total leaves out the name list entry, so 11 names give 10.
            uint number = (uint)(fileList.Count - 1);
            uint cur = 0;

            bool bNeedFlush = false;
            bool bResult = false;

            long ldFreeSpace = Singleton<Dependence>.Instance.GetDiskFreeSpace();
            if (ldFreeSpace < RESERVE_DISK_SIZE)
            {
                Help_Update.WarningLn("innerAddMpk, disk free space too small:" + ldFreeSpace.ToString());
                return false;
            }
            // Budget left after the reserve; each stream's estimate is taken from it below.
            ldFreeSpace -= RESERVE_DISK_SIZE;

            if (!m_isRestore)
            {
                // 备份文件头和索引表
                if (!OnBackup())
                {
                    Help_Update.WarningLn("innerAddMpk, backup infomation failed:" + m_fsPkg.GetPath().ToString());
                    return false;
                }
            }

            SetUpdatingFlag(true);

            for (int i = 0; i < fileList.Count; i++)
            {
                string filename = fileList[i];
                if (filename == EMPkgStruct_Def.PKG_LIST_FILE_NAME)
                {
                    continue;
                }
                // Without replaceExist a stream this package already has is kept as it is.
                if (!replaceExist && FindStream(filename) >= 0)
                {
                    continue;
                }

                CStream stream = pMpk.OpenStream(filename);
                if (stream != null)
                {
                    uint size = stream.Length;
                    // Empty streams are passed through with an empty buffer and need no disk
                    // estimate.
                    if (size == 0)
                    {
                        if (!(bResult = InnerAddStream(filename, new MemoryStream(), true, false)))
                        {
                            Help_Update.WarningLn("innerAddMpk, innerAddStream1 failed, stream:" + filename);
                            ret = false;
                        }
                    }
                    else
                    {
                        // 计算是否有足够的磁盘空间
                        long ldNeedSpace = Api.Size(typeof(PkgBlock)) + Api.Size(typeof(PkgHash)) + filename.Length + 2 + Api.Size(typeof(BlockInfo)) + size;
                        if (ldFreeSpace < ldNeedSpace)
                        {
                            Help_Update.WarningLn("innerAddMpk, disk full, stream:" + filename);
                            ret = false;
                            stream.Release();
                            break;
                        }
                        ldFreeSpace -= ldNeedSpace;

                        if (!stream.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
                        {
                            Help_Update.WarningLn("innerAddMpk, open failed, stream:" + filename);
                            ret = false;
                            stream.Release();
                            break;
                        }

                        // The buffer can be longer than size, so only the first size bytes are
                        // wrapped in the MemoryStream below.
                        byte[] buffer = RequestCommonBuffer((int)size);
                        if (buffer == null)
                        {
                            Help_Update.WarningLn("innerAddMpk, new failed, stream:" + filename + ", size:" + size.ToString());
                            ret = false;
                            stream.Release();
                            break;
                        }
                        if (!(stream.Read(buffer, 0, (int)size) > 0))
                        {
                            Help_Update.WarningLn("innerAddMpk, read failed, stream:" + filename + ", size:" + size.ToString());
                            ret = false;
                            stream.Release();
                            break;
                        }

                        MemoryStream ms = new MemoryStream(buffer, 0, (int)size, false, true);
                        if (!(bResult = InnerAddStream(filename, ms, true, false)))
                        {
                            Help_Update.WarningLn("innerAddMpk, innerAddStream2 failed, stream:" + filename + ", size:" + size.ToString());
                            ret = false;
                        }
                        ms.Close();
                        ms.Dispose();
                    }
                    stream.Release();

                    // Set even when the add failed, so the flush below still runs and clears the
                    // updating flag in the header.
                    bNeedFlush = true;

                    if (proc != null)
                    {
                        // cur also counts a stream whose add failed, since the callback comes
                        // before the break.
                        proc(filename, ++cur, number, GetStreamInfo(filename));
                    }

                    if (!bResult)
                    {
                        break;
                    }
                }//if stream
            }//for i

            // Flushing rewrites the header with reserved 0. When no stream was handled, only the
            // flag is cleared.
            if (bNeedFlush)
            {
                FlushPackage();
            }
            else
            {
                // 撤销标志
                SetUpdatingFlag(false);
            }

            if (ret)
            {
                RemoveBackupFile();
            }

            return ret;
        }

        /// <summary>
        /// Extracts every stream whose name starts with dir followed by '/'. For example, "data"
        /// matches "data/a.txt" but not "database.txt", because character 4 there is 'b'. An empty
        /// dir runs ExtractPackage first. The loop stops at the first stream that fails.
        /// </summary>
        public System.Collections.IEnumerator ExtractDir(CStream stream, string dir, string saveDir = "",
                                   uint cryptMask = 0, uint compressMask = 0)
        {
            if (!(m_workPath.str.Length > 0))
            {
                m_bRet = false;
                yield break;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                m_bRet = false;
                yield break;
            }

            if (dir == string.Empty)
            {
                yield return new WaitForIEnumerator(ExtractPackage(saveDir));
            }

            int i = 0;
            int length = dir.Length;
            for (; i < m_aFileList.Count; ++i)
            {
                string strfile;
                strfile = m_aFileList[i];
                int str_len = m_aFileList[i].Length;
                if (str_len > length)
                {
                    string str;
                    str = strfile;
                    str = str.Remove(length);

                    // Only '/' counts as the separator after the directory prefix.
                    if (str == dir && strfile[0 + length] == '/')
                    {
                        yield return new WaitForIEnumerator(ExtractStreamToDir(stream, m_aFileList[i], saveDir, cryptMask, compressMask));
                        if (!GetRet())
                        {
                            m_bRet = false;
                            yield break;
                        }
                    }
                }//if
            }//for
            m_bRet = true;
        }

        /// <summary>
        /// Renames every stream under dir/ by swapping the prefix, so "data/a.txt" with newDir
        /// "res" becomes "res/a.txt". Trailing slashes are removed from both paths first, so the
        /// prefix length lines up with the '/' check. The package is flushed once at the end.
        /// </summary>
        public bool RenameDir(string dir, string newDir)
        {
            if (dir == string.Empty)
            {
                return false;
            }

            if (newDir == string.Empty)
            {
                return false;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            CPath olddir = new CPath(dir, true, 0, 0);
            CPath newdir = new CPath(newDir, true, 0, 0);

            olddir.removeTailSlash();

            newdir.removeTailSlash();

            int i = 0;
            int length = olddir.str.Length;
            CPath path = new CPath();
            CPath file = new CPath();

            while (i < m_aFileList.Count)
            {
                string strfile;
                strfile = m_aFileList[i];

                int str_len = m_aFileList[i].Length;
                if (str_len > length)
                {
                    path.str = strfile;
                    path.str = path.str.Remove(length);

                    if (path.str == olddir.str && strfile[0 + length] == '/')
                    {
                        file.str = newdir.str + strfile.Substring(length);
                        // refresh is false, so the single flush after the loop writes all renames.
                        InnerRenameStream(m_aFileList[i], file.str, false);
                    }
                }
                ++i;
            }

            m_filePos = m_header.lstOff;
            m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
            return FlushPackage();
        }

        /// <summary>
        /// Uses the same prefix rule as RenameDir and clears the EXIST flag of each match. Names
        /// and hash entries stay, and a single flush writes the result.
        /// </summary>
        public bool RemoveDir(string relativeDir)
        {
            if (relativeDir == string.Empty)
            {
                return false;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            CPath path = new CPath(relativeDir, true, 0, 0);
            path.removeTailSlash();

            int i = 0;
            int length = path.str.Length;
            while (i < m_aFileList.Count)
            {
                string str;
                string strfile;
                strfile = m_aFileList[i];
                int str_len = m_aFileList[i].Length;
                if (str_len > length)
                {
                    str = strfile;
                    str = str.Remove(length);

                    if (str == path.str && strfile[0 + length] == '/')
                    {
                        InnerRemoveStream(m_aFileList[i], false);
                        m_needFlush = true;
                    }
                }
                ++i;
            }

            m_filePos = m_header.lstOff;
            m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
            return FlushPackage();
        }

        /// <summary>
        /// Returns the live list rather than a copy: index i names block i, and index 0 is the list
        /// itself.
        /// </summary>
        public List<string> GetFileList()
        {
            return m_aFileList;
        }

        /// <summary>
        /// ORs the bits in and returns the new mask.
        /// </summary>
        public uint AddCryptMask(uint cryptMask)
        {
            return m_cryptMask |= cryptMask;
        }

        public uint RemoveCryptMask(uint cryptMask)
        {
            return m_cryptMask &= ~cryptMask;
        }

        public uint GetCryptMask()
        {
            return m_cryptMask;
        }

        /// <summary>
        /// Replaces the mask and returns the previous one, so a caller can restore it later.
        /// </summary>
        public uint SetCryptMask(uint cryptMask)
        {
            uint tempCryptMask = m_cryptMask;
            m_cryptMask = cryptMask;
            return tempCryptMask;
        }

        public uint AddCompressMask(uint compressMask)
        {
            return m_compressMask |= compressMask;
        }

        public uint RemoveCompressMask(uint compressMask)
        {
            return m_compressMask &= ~compressMask;
        }

        public uint GetCompressMask()
        {
            return m_compressMask;
        }

        public uint SetCompressMask(uint compressMask)
        {
            uint tempCompressMask = m_compressMask;
            m_compressMask = compressMask;
            return tempCompressMask;
        }

        /// <summary>
        /// When on, AddBuffer stores data raw if compressing does not get it below the ratio water
        /// line.
        /// </summary>
        public void SetOptimization(bool optimization)
        {
            m_optimization = optimization;
        }

        public bool IsOptimization()
        {
            return m_optimization;
        }

        /// <summary>
        /// Out-of-range values are clamped: 1.5 becomes 1.0 and −0.2 becomes 0.0.
        /// </summary>
        public void SetRatioWaterLine(float ratioWaterLine)
        {
            if (ratioWaterLine > 1.0f)
            {
                ratioWaterLine = 1.0f;
            }
            if (ratioWaterLine < 0.0f)
            {
                ratioWaterLine = 0.0f;
            }
            m_RatioWaterLine = ratioWaterLine;
        }

        public float GetRatioWaterLine()
        {
            return m_RatioWaterLine;
        }

        /// <summary>
        /// Writes from m_filePos, which callers set to m_header.lstOff: name list, block table,
        /// hash table, then the header with pkgSize set to the final cursor. The order matters,
        /// because each step records its offset from m_filePos before advancing it. When nothing
        /// changed it writes nothing and still returns true.
        /// </summary>
        public bool FlushPackage()
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            if (m_needFlush)
            {
                AddFileListToPkg();
                WriteBlockTable();
                WriteHashTable();
                RewriteHeader();
                Help_Update.WarningLn("flushPackage, filepos: " + m_filePos.ToString());
                m_needFlush = false;
            }
            else
            {
                Help_Update.WarningLn("flushPackage, not need flush");
            }
            return true;
        }

        /// <summary>
        /// Encodes a payload and writes it as a BlockInfo followed by its bytes. New names are
        /// appended at m_filePos and push lstOff forward. So are existing streams whose new stored
        /// size exceeds the old cSize. An existing stream that fits is overwritten at its old
        /// offset. With isFileList the data becomes block 0 and no hash entry or lstOff change is
        /// made.
        /// </summary>
        private bool AddBuffer(string name, MemoryStream buffer, bool isFileList, bool update)
        {
            if (buffer == null)
            {
                Help_Update.WarningLn("PkgOperation AddBuffer buffer==null");
                return false;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            byte[] tBuffer;
            uint tSize = 0;
            // GetBuffer returns the backing array, which can be longer than Length, so size limits
            // every later write.
            byte[] pBuffer = buffer.GetBuffer();
            uint size = (uint)buffer.Length;
            int nSrcSize = (int)buffer.Length;
            // An empty payload is stored uncompressed, and its flags say so, since readers want a
            // non-zero stored size for a compressed entry.
            uint compressMask = (size != 0) ? m_compressMask : 0;
            uint cryptMask = m_cryptMask;

            if (size != 0)
            {
                if (compressMask != 0)
                {
                    // Room for the compressor: twice the input plus 1024, so 1000 bytes get 3024.
                    tSize = (uint)(nSrcSize * 2 + 1024);
                    tBuffer = new byte[(int)tSize];
                    MemoryStream compressBuffer = new MemoryStream();
                    compressBuffer.SetLength((int)tSize);
                    Compress compress = new Compress();
                    if (!compress.Docompress(compressBuffer, buffer, compressMask))
                    {
                        Help_Update.WarningLn("compress failed, stream:" + name + ", size:" + nSrcSize.ToString());
                        tBuffer = null;
                        tSize = 0;
                        compressMask = 0;
                    }
                    else
                    {
                        // The compressed length is where the compressor stopped writing.
                        tSize = (uint)compressBuffer.Position;
                        tBuffer = compressBuffer.GetBuffer();
                        // With a ratio of 0.9, a 1000-byte input that compresses to 950 fails the
                        // test (950 ≥ 900). The data is then stored raw with its compress bits
                        // zero.
                        if (m_optimization && tSize >= (uint)(nSrcSize * m_RatioWaterLine))
                        {
                            tBuffer = null;
                            tSize = 0;
                            compressMask = 0;
                        }
                        else
                        {
                            pBuffer = tBuffer;
                            size = tSize;
                        }
                    }
                    tBuffer = compressBuffer.GetBuffer();
                    compressBuffer.Close();
                    compressBuffer.Dispose();
                }

                // Encryption runs after compression, on the exact bytes to be written, keyed by
                // the block-buffer key hash that the append path also stores in block.seek.
                if (cryptMask != 0)
                {
                    if (!Encrypt.encrypt(ref pBuffer, size, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER), cryptMask))
                    {
                        Help_Update.WarningLn("encrypt failed, stream:" + name + ", size:" + size.ToString());
                        tBuffer = null;
                        return false;
                    }
                }
            }

            PkgBlock block = new PkgBlock();
            int index = 0;
            int HashIndex = -1;
            // The name list is never overwritten in place; it is always written at the cursor.
            bool isUpdate = update && !isFileList;
            if (isUpdate)
            {
                HashIndex = FindStream(name);
                if (HashIndex >= 0)
                {
                    index = (int)m_aHash[HashIndex].blkIndex;
                    if (index >= m_aBlock.Count)
                    {
                        return false;
                    }
                    block = m_aBlock[index];
                    // An in-place overwrite happens only when the new data fits in the old stored
                    // size; otherwise the stream gets new space.
                    if (block.cSize < size) isUpdate = false;
                }
            }

            if (isUpdate)
            {
                // The version sits in the top 16 bits: minor in bits 16–23 and major in bits
                // 24–31. For flags 0x01FF0000, minor becomes 0x100, which overflows to 0 and
                // raises major to 2. Major stops at 0xFF with a warning.
                uint pflags = block.flags;
                uint major = (pflags & 0xff000000) >> 24;
                uint minor = (pflags & 0x00ff0000) >> 16;
                if (((minor = (minor + 1)) & 0xff00) != 0)
                {
                    minor = 0;
                    if (((major = (major + 1)) & 0xffffff00) != 0)
                    {
                        Help_Update.WarningLn("addBuffer, major overflow, stream:" + name);
                        major = 0xff;
                    }
                }

                major <<= 24;
                major &= 0xff000000;
                minor <<= 16;
                minor &= 0x00ff0000;

                // version
                // crypt
                block.flags = (uint)(EMPKG.PKG_BLOCK_EXIST | EMPKG.PKG_BLOCK_FIRST_UPDATE | EMPKG.PKG_BLOCK_NEXT_UPDATE) | major | minor | (EMPkgStruct_Def.EMPKG_CRY_MASK & cryptMask << 12) | (EMPkgStruct_Def.EMPKG_COM_MASK & compressMask << 8);

                // The DELETE bit of the old flags is carried over.
                if ((pflags & (uint)EMPKG.PKG_BLOCK_DELETE) != 0)
                {
                    block.flags |= (uint)EMPKG.PKG_BLOCK_DELETE;
                }

                block.fSize = (uint)nSrcSize;
                block.cSize = size;

                BlockInfo info = new BlockInfo();
                info.size = (uint)(Api.Size(typeof(BlockInfo)) + size);
                info.prevPos = 0;
                info.nextPos = 0;

                // The BlockInfo and data go to the block's existing offset, and the cursor is
                // moved back to lstOff further down.
                m_filePos = block.fOffset;
                m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);

                byte[] pInfo = Api.StructToBytes(info);
                m_fsPkg.Write(pInfo, 0, pInfo.Length);

                m_fsPkg.Write(pBuffer, 0, (int)size);

                m_aBlock[index] = block;
            }
            else
            {
                block.fSize = (uint)nSrcSize;
                block.cSize = size;
                // version
                // crypt
                block.flags = (uint)(EMPKG.PKG_BLOCK_EXIST | EMPKG.PKG_BLOCK_NEXT_UPDATE) | 0x01000000 | (EMPkgStruct_Def.EMPKG_CRY_MASK & cryptMask << 12) | (EMPkgStruct_Def.EMPKG_COM_MASK & compressMask << 8);

                // An existing name whose new data did not fit keeps its block index with new flags
                // and offset. It is marked FIRST_UPDATE and keeps its DELETE bit, and the old
                // bytes stay in the file unused.
                if (HashIndex >= 0)
                {
                    block.flags |= (uint)EMPKG.PKG_BLOCK_FIRST_UPDATE;
                    block.flags |= (m_aBlock[index].flags & (uint)EMPKG.PKG_BLOCK_DELETE);
                }

                // Appended data starts at the current cursor, which callers set to lstOff.
                block.fOffset = m_filePos;
                block.seek = StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER);

                BlockInfo info = new BlockInfo();
                info.size = (uint)Api.Size(typeof(BlockInfo)) + size;
                info.prevPos = 0;
                info.nextPos = 0;

                byte[] pInfo = Api.StructToBytes(info);
                m_fsPkg.Write(pInfo, 0, pInfo.Length);

                m_fsPkg.Write(pBuffer, 0, (int)size);
            }
            m_needFlush = true;
            // The list always takes block 0.
            if (isFileList) m_aBlock[0] = block;
            else
            {
                if (!isUpdate)
                {
                    if (HashIndex < 0)
                    {
                        // The new block index is the count before the Add on the next line.
                        // InnerAddStream then appends the name, so it lands at the same index.
                        PkgHash hashItem = new PkgHash(new PkgHashKey(name), (uint)m_aBlock.Count);
                        m_aBlock.Add(block);
                        AddHashItem(hashItem);
                    }
                    else
                    {
                        m_aBlock[index] = block;
                    }

                }
            }

            if (isUpdate)
            {
                // After an in-place write, the cursor goes back to lstOff, where the next append
                // or flush starts.
                m_filePos = m_header.lstOff;
                m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
            }
            else
            {
                //数据大小 + 数据头大小
                m_filePos += size + (uint)Api.Size(typeof(BlockInfo));
                // lstOff marks the end of the stream data. For the list it stays at the list
                // start, which AddFileListToPkg set, so the tables follow the list.
                if (!isFileList) m_header.lstOff = m_filePos;
            }

            tBuffer = null;

            return true;
        }

        /// <summary>
        /// Rejects an existing name when existReplace is false, and starts writing at lstOff. A new
        /// name is appended to the list only after AddBuffer succeeds, which keeps names and blocks
        /// at matching indexes.
        /// </summary>
        private bool InnerAddStream(string name, MemoryStream buffer, bool existReplace, bool refresh)
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            bool bExists = FindStream(name) >= 0;
            if (!existReplace && bExists)
            {
                return false;
            }

            if (!bExists)
            {
                m_filePos = m_header.lstOff;
                m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
                if (AddBuffer(name, buffer, false, false))
                {
                    AddNameToFileList(name);
                    if (refresh)
                    {
                        return FlushPackage();
                    }
                    return true;
                }
            }
            else
            {
                m_filePos = m_header.lstOff;
                m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
                if (AddBuffer(name, buffer, false, true))
                {
                    if (refresh)
                    {
                        return FlushPackage();
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the whole file into memory and adds it through the buffer overload. An empty file
        /// logs a warning and is added as an empty stream.
        /// </summary>
        private bool InnerAddStream(string name, string path, bool existReplace, bool refresh)
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            if (name == string.Empty || path == string.Empty)
            {
                return false;
            }

            CFileStream file = new CFileStream(path);
            file.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY));
            uint size = file.Length;
            byte[] buffer = null;

            if (size == 0)
            {
                Help_Update.WarningLn("InnerAddStream(" + path + "), file size equal to 0!");
            }
            if (size != 0)
            {
                if (!file.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
                {
                    return false;
                }
                buffer = new byte[(int)size];
                if (!(file.Read(buffer, 0, (int)size) > 0))
                {
                    file.Close();
                    return false;
                }
                file.Close();
            }

            MemoryStream ms = new MemoryStream();
            if (buffer != null)
            {
                ms.Write(buffer, 0, buffer.Length);
            }
            bool ret = InnerAddStream(name, ms, existReplace, refresh);
            ms.Close();
            ms.Dispose();
            buffer = null;
            return ret;
        }

        /// <summary>
        /// Writes the data of block index through the given stream object to path, passing name
        /// along. The path is normalized and must be absolute. The requested masks are packed in
        /// the same bit layout AddBuffer uses and handed to AsynSave. m_bRet is true only when both
        /// the open and the save succeed; a missing or removed block gives false.
        /// </summary>
        private System.Collections.IEnumerator ExtractStream(CStream stream, uint index, string path, string name,
                                uint cryptMask, uint compressMask)
        {
            if (!(m_workPath.str.Length > 0))
            {
                m_bRet = false;
                yield break;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                m_bRet = false;
                yield break;
            }

            if (path == string.Empty)
            {
                m_bRet = false;
                yield break;
            }

            CPath fullPath = new CPath(path, true, 0, 0);
            fullPath.normalize();
            path = fullPath.str;

            if (!CPath.IsAbsolutePath(path))
            {
                m_bRet = false;
                yield break;
            }

            if (index >= m_aBlock.Count)
            {
                m_bRet = false;
                yield break;
            }

            if ((m_aBlock[(int)index].flags & (uint)EMPKG.PKG_BLOCK_EXIST) != 0)
            {
                PkgBlock Block = m_aBlock[(int)index];
                stream.SetStreamInfo(m_fsPkg, ref Block);
                m_aBlock[(int)index] = Block;

                uint encodeFlags = ((EMPkgStruct_Def.EMPKG_CRY_MASK & cryptMask << 12) | (EMPkgStruct_Def.EMPKG_COM_MASK & compressMask << 8));

                yield return new WaitForIEnumerator(stream.AsynOpen((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)));
                bool bOpen = stream.GetRet();
                if (!bOpen) { Help_Update.ErrorLn("PkgOperation ExtractStream: Open Fail"); }

                yield return new WaitForIEnumerator(stream.AsynSave(path, name, encodeFlags));
                bool bSave = stream.GetRet();
                if (!bSave) { Help_Update.ErrorLn("PkgOperation ExtractStream: Save Fail"); }

                m_bRet = bOpen && bSave;
                yield break;
            }

            m_bRet = false;
        }

        /// <summary>
        /// Changes the name in the list and gives the block a new hash key. The old hash entry is
        /// removed and a new one with the same block index is inserted, which keeps m_aHash sorted.
        /// Fails when the block is removed or the list entry at the block index differs from name.
        /// </summary>
        private bool InnerRenameStream(string name, string newName, bool refresh)
        {
            if (name == string.Empty)
            {
                return false;
            }

            if (newName == string.Empty)
            {
                return false;
            }

            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            int index = FindStream(name);
            if (index >= 0)
            {
                int BlockIndex = (int)m_aHash[index].blkIndex;
                if (BlockIndex >= m_aBlock.Count)
                {
                    return false;
                }

                if ((m_aBlock[BlockIndex].flags & (uint)EMPKG.PKG_BLOCK_EXIST) != 0)
                {
                    if (m_aFileList.Count <= 0)
                    {
                        return false;
                    }
                    if (m_aFileList[BlockIndex] != name)
                    {
                        return false;
                    }

                    m_aFileList[BlockIndex] = newName;
                    m_needFlush = true;
                    m_aHash.Remove(m_aHash[index]);

                    PkgHash hashItem = new PkgHash(new PkgHashKey(newName), (uint)BlockIndex);
                    AddHashItem(hashItem);

                    if (refresh)
                    {
                        m_filePos = m_header.lstOff;
                        m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
                        return FlushPackage();
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears only the EXIST flag. The hash entry and the name stay, so FindStream still finds
        /// the stream while OpenStream returns null.
        /// </summary>
        private bool InnerRemoveStream(string name, bool refresh)
        {
            if (name == string.Empty)
            {
                return false;
            }
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            int index = FindStream(name);
            if (index >= 0)
            {
                int BlockIndex = (int)m_aHash[index].blkIndex;
                if (BlockIndex >= m_aBlock.Count)
                {
                    return false;
                }

                PkgBlock block = m_aBlock[BlockIndex];
                block.flags &= ~(uint)EMPKG.PKG_BLOCK_EXIST;
                m_aBlock[BlockIndex] = block;
                m_needFlush = true;

                if (refresh)
                {
                    m_filePos = m_header.lstOff;
                    m_fsPkg.Seek((int)m_filePos, SeekOrigin.Begin);
                    return FlushPackage();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the list through its hash entry and reads one line per block, so "a/b.txt\r\n"
        /// becomes "a/b.txt". Lines that come back empty are not added. Reading stops at the first
        /// failed read, and that result is returned.
        /// </summary>
        private bool ReadFileList()
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            if (m_aHash.Count <= 0)
            {
                return false;
            }
            if (m_aBlock.Count <= 0)
            {
                return false;
            }

            m_aFileList.Clear();

            CPkgStream stream = new CPkgStream();
            int index = FindStream(EMPkgStruct_Def.PKG_LIST_FILE_NAME);
            if (index < 0 || ((uint)index >= m_aHash.Count))
            {
                return false;
            }

            if (index < 0) return false;

            string name = "";
            if (m_aHash[index].blkIndex >= m_aBlock.Count)
            {
                return false;
            }
            PkgBlock block = m_aBlock[(int)m_aHash[index].blkIndex];
            if (!stream.SetStreamInfo(m_fsPkg, ref block) || !stream.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
            {
                return false;
            }
            m_aBlock[(int)m_aHash[index].blkIndex] = block;

            int listCount = m_aBlock.Count;
            bool bReadOk = true;
            for (uint i = 0; i < listCount && bReadOk; ++i)
            {
                name = "";
                int dsize = 512;
                bReadOk = stream.ReadString(out name, ref dsize);
                int dwSize = name.Length;
                if (!(dwSize > 0))
                {
                    continue;
                }
                if (name[dwSize - 1] == '\r' || name[dwSize - 1] == '\n')
                {
                    name = name.Remove(dwSize - 1, 1);
                }
                if (dwSize > 1 && (name[dwSize - 2] == '\r' || name[dwSize - 2] == '\n'))
                {
                    name = name.Remove(dwSize - 2, 1);
                }
                m_aFileList.Add(name);
            }

            return bReadOk;
        }

        private void AddNameToFileList(string name)
        {
            m_aFileList.Add(name);
        }

        /// <summary>
        /// Writes every name as a UTF-8 line ending in CR LF at the cursor. lstOff is set to the
        /// start of these lines, which places the list between the data and the block table as
        /// IsValidHeader expects.
        /// </summary>
        private bool AddFileListToPkg()
        {
            byte[] end = new byte[] { (byte)'\x0d', (byte)'\x0a' };

            MemoryStream buffer = new MemoryStream();
            bool ret = true;
            for (int i = 0; i < m_aFileList.Count && ret; i++)
            {
                byte[] pstr = new System.Text.UTF8Encoding().GetBytes(m_aFileList[i]);
                buffer.Write(pstr, 0, pstr.Length);
                buffer.Write(end, 0, end.Length);
            }

            if (!ret) return false;

            m_header.lstOff = m_filePos;
            ret = AddBuffer(EMPkgStruct_Def.PKG_LIST_FILE_NAME, buffer, true, false);
            buffer.Close();
            buffer.Dispose();

            return ret;
        }

        /// <summary>
        /// Decrypts btSize bytes at btOff with the block-table key and unpacks btSize /
        /// sizeof(PkgBlock) records; IsValidHeader has already checked that btSize is a whole
        /// multiple of that size. The stream is a parameter so OnRestore can read from the backup
        /// file.
        /// </summary>
        private bool ReadBlockTable(ref PkgHeader header, CStream stream)
        {
            if (stream == null || !stream.IsOpen())
            {
                return false;
            }

            stream.Seek((int)header.btOff, SeekOrigin.Begin);

            uint nBlocks = header.btSize / (uint)Api.Size(typeof(PkgBlock));
            byte[] pTemp = new byte[header.btSize];
            if (!(stream.Read(pTemp, 0, (int)header.btSize) > 0) || !Encrypt.decrypt(ref pTemp, header.btSize, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_TABLE), (uint)EMCryptType.CRYPT_TYPE_BLOCKTABLE))
            {
                return false;
            }

            m_aBlock.Clear();
            int j = 0;
            int structsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PkgBlock));
            System.IntPtr pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(structsize);

            for (int i = 0; i < nBlocks; ++i)
            {
                PkgBlock block = default(PkgBlock);
                try
                {
                    System.Runtime.InteropServices.Marshal.Copy(pTemp, j, pointer, structsize);
                    block = (PkgBlock)System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(PkgBlock));
                }
                catch
                {
                    Help_Update.WarningLn("PkgOperation ReadHashTable PtrToStructure Fail");
                    return false;
                }

                j = j + System.Runtime.InteropServices.Marshal.SizeOf(typeof(PkgBlock));
                m_aBlock.Add(block);
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer);

            return true;
        }

        /// <summary>
        /// Writes the encrypted table at the cursor and records btOff and btSize. It runs after the
        /// list is written, so btOff is greater than lstOff.
        /// </summary>
        private bool WriteBlockTable()
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            int step = Api.Size(typeof(PkgBlock));

            uint size = (uint)(step * m_aBlock.Count);

            m_header.btOff = m_filePos;
            m_header.btSize = size;

            byte[] pTemp = new byte[size];

            int i = 0, j = 0;
            for (; i < m_aBlock.Count; ++i)
            {
                byte[] pbyte;
                pbyte = Api.StructToBytes(m_aBlock[i]);
                System.Buffer.BlockCopy(pbyte, 0, pTemp, j, step);
                j += step;
            }

            if (!Encrypt.encrypt(ref pTemp, size, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_TABLE), (uint)EMCryptType.CRYPT_TYPE_BLOCKTABLE))
            {
                return false;
            }

            m_fsPkg.Write(pTemp, 0, (int)size);

            m_filePos += size;
            return true;
        }

        /// <summary>
        /// Inserts at the binary-search position, which keeps the list sorted; an existing key is
        /// replaced. With keys [3,7], adding 5 ends the search at left 1, which returns −2, giving
        /// index 1 and the list [3,5,7].
        /// </summary>
        private bool AddHashItem(PkgHash item)
        {
            int index = SearchHashPos(item.key);
            if (index < 0)
            {
                index = -index - 1;

                if ((uint)index < m_aHash.Count)
                {
                    m_aHash.Insert(index, item);
                }
                else
                {
                    m_aHash.Add(item);
                }
            }
            else
            {
                m_aHash[index] = item;
            }
            return true;
        }

        /// <summary>
        /// Removes an entry only when its block index matches as well; a missing key counts as
        /// success.
        /// </summary>
        private bool RemoveHashItem(PkgHash item)
        {
            int index = SearchHashPos(item.key);
            if (index < 0)
                return true;

            if (m_aHash[index].blkIndex == item.blkIndex)
            {
                m_aHash.Remove(m_aHash[index]);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Binary search over the sorted list. It returns the found index, or −(insertion point +
        /// 1) on a miss, which is always negative: an empty list gives −1, meaning insert at 0.
        /// </summary>
        private int SearchHashPos(PkgHashKey key)
        {
            int left = 0;
            int right = m_aHash.Count - 1;
            while (left <= right)
            {
                int middle = (left + right) / 2;
                if (key == m_aHash[middle].key)
                    return middle;

                if (key < m_aHash[middle].key)
                    right = middle - 1;
                else
                    left = middle + 1;
            }
            return -(left + 1);
        }

        /// <summary>
        /// Works like ReadBlockTable, but with the hash-table key; the crypt type is the same
        /// block-table type.
        /// </summary>
        private bool ReadHashTable(ref PkgHeader header, CStream stream)
        {
            if (stream == null || !stream.IsOpen())
            {
                return false;
            }

            stream.Seek((int)header.htOff, SeekOrigin.Begin);

            uint nHashs = header.htSize / (uint)Api.Size(typeof(PkgHash));
            byte[] pTemp = new byte[header.htSize];
            if (!(stream.Read(pTemp, 0, (int)header.htSize) > 0) || !Encrypt.decrypt(ref pTemp, header.htSize, StringHash.hashString(EMPkgStruct_Def.KEY_HASH_TABLE), (uint)EMCryptType.CRYPT_TYPE_BLOCKTABLE))
            {
                return false;
            }

            m_aHash.Clear();
            int j = 0;
            int structsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PkgHash));
            System.IntPtr pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(structsize);

            for (int i = 0; i < nHashs; ++i)
            {
                PkgHash hash = default(PkgHash);
                try
                {
                    System.Runtime.InteropServices.Marshal.Copy(pTemp, j, pointer, structsize);
                    hash = (PkgHash)System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(PkgHash));
                }
                catch
                {
                    Help_Update.WarningLn("PkgOperation ReadHashTable PtrToStructure Fail");
                    return false;
                }

                j = j + System.Runtime.InteropServices.Marshal.SizeOf(typeof(PkgHash));
                m_aHash.Add(hash);
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer);

            return true;
        }

        /// <summary>
        /// The last section of the file, so the cursor after it equals the package size that
        /// RewriteHeader stores.
        /// </summary>
        private bool WriteHashTable()
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            int step = Api.Size(typeof(PkgHash));
            uint size = (uint)(step * m_aHash.Count);

            m_header.htOff = m_filePos;
            m_header.htSize = size;

            byte[] pTemp = new byte[size];

            int i = 0, j = 0;
            for (; i < m_aHash.Count; ++i)
            {
                byte[] pByte;
                pByte = Api.StructToBytes(m_aHash[i]);
                System.Buffer.BlockCopy(pByte, 0, pTemp, j, step);
                j += step;
            }

            if (!Encrypt.encrypt(ref pTemp, size, StringHash.hashString(EMPkgStruct_Def.KEY_HASH_TABLE), (uint)EMCryptType.CRYPT_TYPE_BLOCKTABLE))
            {
                return false;
            }

            m_fsPkg.Write(pTemp, 0, (int)size);

            m_filePos += size;
            return true;
        }

        /// <summary>
        /// Checks the layout header, data, list, block table, hash table. blockOff must equal the
        /// header size and the offsets must increase in that order. btSize must reach exactly to
        /// htOff and htSize exactly to pkgSize, each a whole multiple of its record size. For
        /// example, btOff 200 and htOff 320 require btSize 120.
        /// </summary>
        private bool IsValidHeader(PkgHeader header)
        {
            byte[] bytesId = new System.Text.UTF8Encoding().GetBytes(EMPkgStruct_Def.PKG_ID);
            uint id = System.BitConverter.ToUInt32(bytesId, 0);
            byte[] bytesVer = new System.Text.UTF8Encoding().GetBytes(EMPkgStruct_Def.PKG_VER);
            uint ver = System.BitConverter.ToUInt32(bytesVer, 0);

            return
                header.id == id &&
                header.ver == ver &&
                header.blockOff == Api.Size(typeof(PkgHeader)) &&
                header.pkgSize > Api.Size(typeof(PkgHeader)) &&
                header.lstOff >= header.blockOff && header.lstOff < header.btOff &&
                header.btOff > header.lstOff && header.btOff < header.htOff &&
                header.btSize > 0 && (header.btSize == (header.htOff - header.btOff)) && (header.btSize % Api.Size(typeof(PkgBlock))) == 0 &&
                header.htOff > header.btOff && header.htOff < header.pkgSize &&
                header.htSize > 0 && (header.htSize == (header.pkgSize - header.htOff)) && (header.htSize % Api.Size(typeof(PkgHash))) == 0;
        }

        /// <summary>
        /// Sets pkgSize to the cursor after the hash table and sets reserved to 0, so a finished
        /// flush also clears the updating flag. The result compares the stream length before and
        /// after the write with the header size.
        /// </summary>
        private bool RewriteHeader()
        {
            if (m_fsPkg == null || !m_fsPkg.IsOpen())
            {
                return false;
            }

            byte[] bytesID = new System.Text.UTF8Encoding().GetBytes(EMPkgStruct_Def.PKG_ID);
            uint id = System.BitConverter.ToUInt32(bytesID, 0);
            byte[] bytesVer = new System.Text.UTF8Encoding().GetBytes(EMPkgStruct_Def.PKG_VER);
            uint ver = System.BitConverter.ToUInt32(bytesVer, 0);

            m_header.id = id;
            m_header.ver = ver;
            m_header.pkgSize = m_filePos;
            m_header.blockOff = (uint)Api.Size(typeof(PkgHeader));
            m_header.reserved = 0;

            m_fsPkg.SeekToBegin();

            byte[] pHead = Api.StructToBytes(m_header);

            int nLenBefore = (int)m_fsPkg.Length;

            m_fsPkg.Write(pHead, 0, pHead.Length);

            int nLenAfter = (int)m_fsPkg.Length;

            return ((nLenAfter - nLenBefore) == pHead.Length);
        }

        /// <summary>
        /// Accepts every directory so the walk goes into it.
        /// </summary>
        private bool DIRPROC(string absoluteDir, string relativeDir, object userdata)
        {
            return true;
        }

        /// <summary>
        /// userdata is the operation passed to BrowseDirectory; the file is added under its
        /// relative name without a flush.
        /// </summary>
        private bool FILEPROC(string absoluteDir, string relativeDir, object userdata)
        {
            if (userdata == null)
            {
                return false;
            }

            return ((PkgOperation)userdata).InnerAddStream(relativeDir, absoluteDir, true, false);
        }

        /// <summary>
        /// Fraction of pkgSize not covered by the stored sizes of the blocks, removed blocks
        /// included. For pkgSize 1000 and cSizes adding up to 600, it returns 0.4.
        /// </summary>
        public float CalcSegmentRatio()
        {
            int usedSize = 0;
            for (int i = 0; i < m_aBlock.Count; ++i)
            {
                PkgBlock block = m_aBlock[i];
                usedSize += (int)block.cSize;
            }
            //暂时以文件大小作为有用字节大小。
            return (float)(m_header.pkgSize - usedSize) / (float)m_header.pkgSize;
        }

        /// <summary>
        /// A null buffer gets 5 MiB. A request larger than the capacity gets a new array of 1.5 ×
        /// the request, so 8 MiB gives 12 MiB. Old contents are not kept, and buffer_size is
        /// updated through ref.
        /// </summary>
        static public byte[] ReserveBuffer(byte[] buffer, ref int buffer_size, int new_size)
        {
            if (buffer == null)
            {
                buffer_size = 5 * 1024 * 1024;
                buffer = new byte[buffer_size];
            }

            if (new_size > buffer_size)
            {
                buffer_size = new_size + (new_size >> 1);
                buffer = null;
                buffer = new byte[buffer_size];
            }
            return buffer;
        }

        /// <summary>
        /// m_size is passed as the capacity, so it grows along with each larger request.
        /// </summary>
        private byte[] RequestCommonBuffer(int new_size)
        {
            return ReserveBuffer(m_buffer, ref m_size, new_size);
        }

        /// <summary>
        /// don't support package in memory, may be support in future
        /// </summary>
        /// <param name="filename">package file name</param>
        /// <param name="cryptMask">crypt type</param>
        /// <param name="compressMask">compress type</param>
        /// <param name="proc">progress proc</param>
        /// <returns></returns>
        static public EMPkgResult CleanPackage(string filename, int cryptMask, int compressMask, PKGPROC proc, float ratioWaterLine, string ignoreCompExtList)
        {
            EMPkgResult ret = EMPkgResult.PR_OK;
            if (filename == string.Empty)
            {
                return EMPkgResult.PR_ERR_PARAM;
            }

            // package file name
            CPath path = new CPath(filename, true, 0, 0);
            string oldPartFilename = path.getParentDir();
            oldPartFilename += "//";
            oldPartFilename += path.getFileTitle();
            string oldFilename = oldPartFilename;
            oldFilename += ".old.mpk";
            string tempFilename = oldPartFilename;
            tempFilename += ".seg.mpk";

            string ignoreFile = "";
            // The list gets a trailing '.' and is lower-cased; an extension matches when its
            // lower-cased form followed by '.' occurs in the list.
            if (ignoreCompExtList != string.Empty)
            {
                ignoreFile = ignoreCompExtList;
                ignoreFile += ".";
                ignoreFile = ignoreFile.ToLower();
            }

            // open old package
            PkgOperation pOldPkg = new PkgOperation();
            if (!pOldPkg.OpenPackage(filename)) return EMPkgResult.PR_ERR_OPEN_PACKAGE;

            // create temp package
            PkgOperation pTempPkg = new PkgOperation();
            // The temporary package is created with no masks; each stream's masks are set just
            // before its AddStream.
            if (!pTempPkg.CreatePackage("", tempFilename, EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType.COMP_TYPE_EMPTY))
            {
                pOldPkg.ClosePackage();
                return EMPkgResult.PR_ERR_CREATE_PACKAGE;
            }
            pTempPkg.SetRatioWaterLine(ratioWaterLine);

            // get the filelist from pkg.
            List<string> fileList = pOldPkg.GetFileList();

            uint number = (uint)(fileList.Count - 1);
            uint cur = 0;
            byte[] tmpBuf = null;
            int tmpBufSize = 0;
            // write to disk one by one.
            for (int i = 0; i < fileList.Count; i++)
            {
                string streamName = fileList[i];
                if (streamName == EMPkgStruct_Def.PKG_LIST_FILE_NAME)
                {
                    continue;
                }
                CStream inStream = pOldPkg.OpenStream(streamName);
                if (inStream == null)
                {
                    continue;
                }

                PkgBlock block = pOldPkg.GetStreamInfo(streamName);
                // Reads the stream's stored crypt and compress types back from bits 12 and 8 of
                // its flags; they are used when the caller passes −1.
                uint oldCryptMask = (block.flags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12;
                uint oldCompressMask = (block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8;

                if (!inStream.Open((uint)(EMFileModels.FM_READ | EMFileModels.FM_BINARY)))
                {
                    ret = EMPkgResult.PR_ERR_OPEN_STREAM;
                    break;
                }
                uint size = inStream.Length;
                tmpBuf = ReserveBuffer(tmpBuf, ref tmpBufSize, (int)size);

                // An empty stream reads 0 bytes and is still copied.
                if (size != 0 && !(inStream.Read(tmpBuf, 0, (int)size) > 0))
                {
                    ret = EMPkgResult.PR_ERR_READ_STREAM;
                    break;
                }


                // −1 keeps each stream's own type; any other value is applied to every stream.
                uint relCryptMask = (uint)((cryptMask == -1) ? (int)oldCryptMask : cryptMask);
                uint relCompressMask = (uint)((compressMask == -1) ? (int)oldCompressMask : compressMask);

                if (relCompressMask != 0)
                {
                    if (ignoreFile != string.Empty)
                    {
                        CPath ckpath = new CPath(streamName, true, 0, 0);
                        string ext = ckpath.getFileExt();
                        ext.Insert(0, ".");
                        ext += ".";
                        ext = ext.ToLower();
                        if (ignoreFile.IndexOf(ext) >= 0)
                        {
                            relCompressMask = 0;
                        }
                    }
                }

                pTempPkg.SetCryptMask(relCryptMask);
                pTempPkg.SetCompressMask(relCompressMask);

                MemoryStream ms = new MemoryStream(tmpBuf, 0, (int)size, false, true);
                // refresh is false, so the single flush after the loop writes the tables of the
                // temporary package.
                if (!pTempPkg.AddStream(streamName, ms, size, true, false))
                {
                    ret = EMPkgResult.PR_ERR_WRITE_STREAM;
                    break;
                }

                if (proc != null)
                {
                    proc(streamName, ++cur, number, pTempPkg.GetStreamInfo(streamName));
                }

                ms.Close();
                ms.Dispose();

                // With tmpBuf null, the next ReserveBuffer call allocates a fresh array.
                tmpBuf = null;
            }

            // On failure only the temporary package is deleted; the original is left as it was,
            // and both are closed so the original opens again.
            if (ret != EMPkgResult.PR_OK)
            {
                pOldPkg.ClosePackage();
                pTempPkg.ClosePackage();
                if (CFile.Exists(tempFilename))
                {
                    CFile.Delete(tempFilename);
                }

                return ret;
            }

            tmpBuf = null;
            pOldPkg.ClosePackage();
            pTempPkg.FlushPackage();
            pTempPkg.ClosePackage();

            // Swap: the original moves to .old, the temporary file takes the original name, then
            // .old is deleted. Each step is checked by whether the file exists, and a failure
            // returns a rename or delete error.
            CFile.Move(filename, oldFilename);

            if (!CFile.Exists(oldFilename))
            {
                Help_Update.WarningLn("MoveFile1 failed, file:" + filename);
                return EMPkgResult.PR_ERR_RENAME_FILE;
            }
            CFile.Move(tempFilename, filename);

            if(!CFile.Exists(filename))
            {
                Help_Update.WarningLn("MoveFile2 failed, file:" + tempFilename);
                return EMPkgResult.PR_ERR_RENAME_FILE;
            }

            if (CFile.Exists(oldFilename))
            {
                CFile.Delete(oldFilename);
            }

            if (CFile.Exists(oldFilename))
            {
                Help_Update.WarningLn("DeleteFile failed, file:" + oldFilename);
                return EMPkgResult.PR_ERR_DELETE_FILE;
            }

            return ret;
        }

        /// <summary>
        /// Result of the last coroutine, read through GetRet after the enumerator has finished.
        /// </summary>
        bool m_bRet;
        public bool GetRet() { return m_bRet; }
    }
}
