/*
 * Serves named streams out of one package, read either from a file path or from a byte array. Open
 * has PkgOperation list the package, keeps each entry flagged as a file in m_blocks under its
 * PkgHashKey, and closes it, then opens separate read handles for later access. Get and Request
 * look a name up in that index: Get wraps the shared m_source in a new CPkgStream, while Request
 * starts a CAsyncPkgStream over the shared m_asynfile, whose completions return through the
 * IAsyncFileHandler methods here. Release drops both handles and empties the index.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 包文件系统 (AddFindPath("x.mpk") / AddMemoryPkg). 打开时只读出存在的块的索引, 随即关闭包,
    /// 所以包文件不被独占: Get 的流共用一个只读句柄, Request 经一个共用的只读异步文件读块.
    /// </summary>
    class CPkgFileSystem : IFileSystem, IAsyncFileHandler
    {
        private CStream m_source;
        private IAsyncFile m_asynfile;
        /// <summary>
        /// Index from name hash to block info, filled only by ReadIndex; the names themselves are
        /// not stored.
        /// </summary>
        private Dictionary<PkgHashKey, PkgBlock> m_blocks = new Dictionary<PkgHashKey, PkgBlock>();

        public bool Open(string streamSysPath)
        {
            PkgOperation pkg = new PkgOperation();
            if (!pkg.OpenPackage(streamSysPath))
                return false;
            ReadIndex(pkg);

            m_source = new CFileStream(streamSysPath);
            // Opened only if the file already exists, with read access shared with other openers.
            if (!m_source.Open(CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
                return false;
            m_asynfile = AsynIoFrame.CreateAsyncFile();
            // Passing this as the handler routes read completions to HandleReadSuccess and
            // HandleReadFailed.
            return m_asynfile.Open(streamSysPath, EMOpenMode.READ, this);
        }

        /// <summary>
        /// 内存包: Get 可用, Request 没有文件可读, 返回 false
        /// </summary>
        public bool Open(byte[] data)
        {
            PkgOperation pkg = new PkgOperation();
            if (!pkg.OpenPackage(data, (uint)data.Length))
                return false;
            ReadIndex(pkg);

            // m_asynfile is never set on this path, so Request returns false for a memory package.
            m_source = new CMemoryStream(data);
            return true;
        }

        private void ReadIndex(PkgOperation pkg)
        {
            foreach (string name in pkg.GetFileList())
            {
                PkgBlock block = pkg.GetStreamInfo(name);
                // Entries without the file bit are skipped; a repeated key overwrites the earlier
                // entry.
                if ((block.flags & EMPkgStruct_Def.EMPKG_IS_FILE) != 0)
                    m_blocks[new PkgHashKey(name)] = block;
            }
            pkg.ClosePackage();
        }

        public bool Find(string streamName)
        {
            return m_blocks.ContainsKey(new PkgHashKey(streamName));
        }

        public CStream Get(string streamName)
        {
            PkgBlock block;
            if (!m_blocks.TryGetValue(new PkgHashKey(streamName), out block))
                return null;

            CPkgStream stream = new CPkgStream(streamName);
            stream.SetStreamInfo(m_source, ref block);
            return stream;
        }

        public bool Request(string streamName, IAsyncStreamSink sink, Object userdata, uint priority)
        {
            PkgBlock block;
            // A null m_asynfile covers memory packages and instances that were never opened from a
            // file.
            if (m_asynfile == null || !m_blocks.TryGetValue(new PkgHashKey(streamName), out block))
                return false;

            CAsyncPkgStream stream = new CAsyncPkgStream(streamName);
            stream.setBlock(ref block);
            stream.setAsynFile(m_asynfile);
            return stream.Request(sink, userdata);
        }

        public void Release()
        {
            if (m_asynfile != null)
            {
                // Setting each field to null after releasing it makes a second Release call skip
                // it.
                m_asynfile.Release();
                m_asynfile = null;
            }
            if (m_source != null)
            {
                m_source.Release();
                m_source = null;
            }
            m_blocks.Clear();
        }

        // CAsyncPkgStream 把自己作为读请求的 userdata
        public void HandleReadSuccess(IAsyncFile file, UInt64 pos, byte[] data, Int32 len, object userdata)
        {
            ((CAsyncPkgStream)userdata).OnReadSuccess(data, len);
        }

        public void HandleReadFailed(IAsyncFile file, UInt32 err, UInt64 pos, Int32 expect_bytes, object userdata)
        {
            ((CAsyncPkgStream)userdata).OnReadFailed();
        }

        public void HandleWriteSuccess(IAsyncFile file, UInt64 pos, Int32 len, object userdata)
        {
        }

        public void HandleWriteFailed(IAsyncFile file, UInt32 err, UInt64 pos, Int32 len, object userdata)
        {
        }
    }
}
