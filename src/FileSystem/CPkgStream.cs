/*
 * Loads one entry of a package archive into memory and serves reads, seeks and line reads from
 * that in-memory copy. SetStreamInfo binds the shared archive stream and the entry descriptor.
 * Open or AsynOpen then follows the entry's chain of blocks from its offset, gathers their
 * payloads, decrypts them when the entry's flags ask for it and, for packed entries, expands them
 * into m_memStream. AsynOpen and both AsynSave forms are enumerators, so their outcome is read
 * afterward with GetRet. The Save forms write the in-memory bytes to disk, either raw or behind an
 * EncodeFileStreamHeader with optional compression and encryption.
 */
using System;
using System.Runtime.InteropServices;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// Pkg数据流操作, 解压到内存
    /// </summary>
    public class CPkgStream : CStream
    {
        /// <summary>
        /// Source archive stream, shared with the package and the other streams of it; it stays
        /// open when this stream closes.
        /// </summary>
        private CStream m_stream;
        /// <summary>
        /// Entry descriptor set by SetStreamInfo: its flags select compression and encryption,
        /// fOffset locates the first block, cSize is the total payload across its blocks, and fSize
        /// is the unpacked size that Length reports.
        /// </summary>
        private PkgBlock m_block;
        /// <summary>
        /// Header of the entry's first block, which Open and AsynOpen read and check before walking
        /// the chain.
        /// </summary>
        private BlockInfo m_blkInfo;
        /// <summary>
        /// Holds the entry's unpacked bytes once opened. Read, Write, Seek, ReadString and the Save
        /// forms all work on it, and Close disposes it and sets it to null.
        /// </summary>
        private System.IO.MemoryStream m_memStream;
        /// <summary>
        /// Outcome of the last AsynOpen or AsynSave, because an enumerator can't return a value;
        /// GetRet exposes it, and it keeps its old value until the next one finishes or fails.
        /// </summary>
        private bool m_bRet;
        /// <summary>
        /// Lower bound, in milliseconds, on the time slice that AsynOpen hands the decompressor.
        /// </summary>
        private int m_MinTick = 20;
        /// <summary>
        /// Frame rate AsynOpen aims for; the slice is the gap between this frame time and the
        /// current one.
        /// </summary>
        private int m_TargetFrame = 22;

        public CPkgStream()
        {
            m_memStream = new System.IO.MemoryStream();
            m_bRet      = false;
        }
        /// <summary>
        /// The name goes into m_path, and in this class it appears only in warning text.
        /// </summary>
        public CPkgStream(String name)
        {
            m_path.str  = name;
            m_memStream = new System.IO.MemoryStream();
            m_bRet      = false;
        }

        /// <summary>
        /// Checks the descriptor before binding it: it must be a file entry, must start past the
        /// package header, and for an unpacked entry cSize must equal fSize. Nothing is read from
        /// the archive yet, so Open or AsynOpen must follow.
        /// </summary>
        public override bool SetStreamInfo(CStream stream, ref PkgBlock block)
        {
            if (stream == null)
            {
                return false;
            }

            if ((block.flags & EMPkgStruct_Def.EMPKG_IS_FILE) == 0)
            {
                return false;
            }

            // offset must
            if (block.fOffset < Marshal.SizeOf(typeof(PkgHeader)))
            {
                return false;
            }

            if ((block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) > 0 ? block.cSize < 0 : block.cSize != block.fSize)
            {
                return false;
            }
            // An already open stream is closed first, and a reused instance gets a new memory
            // stream for the new entry.
            if (IsOpen())
            {
                Close();
            }
            m_memStream = new System.IO.MemoryStream();
            m_stream = stream;
            m_block  = block;
            return true;
        }

        /// <summary>
        /// Synchronous load that returns false at the first failed check. On success m_memStream
        /// holds the entry's bytes with its position rewound to 0.
        /// </summary>
        public override bool Open(UInt32 flags = (UInt32)(EMOpenFlag.READ | EMOpenFlag.BINARY))
        {
            if (m_stream == null)
            {
                return false;
            }
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_IS_FILE) == 0)
            {
                return false;
            }
            if (m_block.fOffset < Api.Size(typeof(PkgHeader)))
            {
                return false;
            }
            // A packed entry needs a nonzero cSize. An unpacked one must have cSize equal to
            // fSize, because its blocks are read straight into the fSize-long buffer.
            if (!((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) > 0 ? m_block.cSize != 0 : m_block.cSize == m_block.fSize))
            {
                return false;
            }

            // Sizing first makes GetBuffer below return an array at least fSize long. The
            // decompStream created next collects the still-packed payload of a packed entry and is
            // discarded at the end.
            m_memStream.SetLength(m_block.fSize);
            // 解压后的数据区
            System.IO.MemoryStream decompStream = new System.IO.MemoryStream();

            m_stream.Seek((Int32)m_block.fOffset, System.IO.SeekOrigin.Begin);
            m_stream.Read(ref m_blkInfo);
            // The first block must start a chain, with no previous block, and be at least one
            // header long.
            if (m_blkInfo.prevPos != 0 || m_blkInfo.size < Api.Size(typeof(BlockInfo)))
            {
                return false;
            }
            if (m_blkInfo.size - Api.Size(typeof(BlockInfo)) > m_block.cSize)
            {
                return false;
            }
            // If more blocks follow, this block's payload must be smaller than cSize; if it is the
            // only block, its payload must equal cSize. For example, with a header of H bytes, a
            // lone block of size H+100 needs cSize 100.
            if (!(m_blkInfo.nextPos > 0 ? m_blkInfo.size - Api.Size(typeof(BlockInfo)) < m_block.cSize : m_blkInfo.size - Api.Size(typeof(BlockInfo)) == m_block.cSize))
            {
                return false;
            }

            // A mismatch here is only warned about; the read still goes on while size and cSize
            // differ by at most 256 either way, e.g. a chain's first block of size 112 with cSize
            // 140 gives -28 and passes.
            if (m_blkInfo.size != Marshal.SizeOf(m_blkInfo) + m_block.cSize )
            {
                // For a chained entry this warning always appears, because the first block's
                // payload is already below cSize.
                Help_Update.WarningLn("Data error, size:"+m_blkInfo.size.ToString()+",actual size:"+( Marshal.SizeOf(m_blkInfo)+m_block.cSize ).ToString()+","+m_path.str);
                if(Math.Abs((Int64)m_blkInfo.size-m_block.cSize) > 0x100)
                {
                    // 允许256误差
                    return false;
                }
            }

            // The walk restarts at fOffset, so the first block's header is read again and its
            // payload is copied like every later one.
            Int32 nextBlockPos      = (Int32)m_block.fOffset;
            BlockInfo blkInfo       = m_blkInfo;
            Byte[] curBuf           = m_memStream.GetBuffer();
            Int32 nIndex            = 0;
            // Packed entries are gathered into decompStream, sized to cSize; unpacked ones go
            // straight into m_memStream's buffer.
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0)
            {
                decompStream.SetLength(m_block.cSize);
                curBuf = decompStream.GetBuffer();
            }

            // 从文件当前位置开始读
            while (nextBlockPos > 0)
            {
                m_stream.Seek(nextBlockPos, System.IO.SeekOrigin.Begin);

                // 读取信息
                m_stream.Read(ref blkInfo);

                Int64 nLimit     = ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0) ? decompStream.Length : m_memStream.Length;
                Int64 nBlockData = (Int64)blkInfo.size - Marshal.SizeOf(blkInfo);
                // Rejects a negative payload, a payload that would run past the target length or
                // the array, and an empty block that still points onward and so adds nothing.
                if (nBlockData < 0 || (Int64)nIndex + nBlockData > nLimit || (Int64)nIndex + nBlockData > curBuf.Length || (blkInfo.nextPos > 0 && nBlockData == 0))
                {
                    return false;
                }

                // 读取数据
                // Each block carries its own payload size, which can differ from the first block's.
                m_stream.Read(curBuf, nIndex, (Int32)nBlockData);
                // nIndex is the running fill offset: blocks with 200 and 100 payload bytes place
                // data at 0 and 200 and leave nIndex at 300. The chain ends when nextPos is 0 or
                // casts to a negative Int32.
                nIndex += (Int32)( blkInfo.size - Marshal.SizeOf(blkInfo));

                // 读取下一块数据位置
                nextBlockPos = (Int32)blkInfo.nextPos;
            }

            // 解密
            if((m_block.flags &EMPkgStruct_Def.EMPKG_CRY_MASK)!=0)
            {
				// The cipher runs over whichever stream received the blocks, keyed by the entry's
				// seek value, with the method taken from the CRY bits. decrypt takes the array by
				// ref, so the write copies whatever array it leaves back into the stream, which is
				// still at position 0.
				if ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0)
				{
					Byte[] buff = decompStream.GetBuffer();
					Encrypt.decrypt( ref buff, (UInt32)decompStream.Length, m_block.seek, ( m_block.flags & EMPkgStruct_Def.EMPKG_CRY_MASK ) >> 12 );
                    decompStream.Write(buff, 0, (Int32)decompStream.Length);
                    decompStream.Flush();
                }
                else
                {
                    Byte[] buff = m_memStream.GetBuffer();
					Encrypt.decrypt( ref buff, (UInt32)m_memStream.Length, m_block.seek, ( m_block.flags & EMPkgStruct_Def.EMPKG_CRY_MASK ) >> 12 );
                    m_memStream.Write( buff, 0, (Int32)m_memStream.Length );
                    m_memStream.Flush();
                }
            }
            // The argument order matches the one Save uses for Docompress, with the output stream
            // first: the packed bytes in decompStream are expanded into m_memStream, the stream
            // Read serves.
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0)
            {
                Compress compress = new Compress();
                compress.Decompress(m_memStream, decompStream, (m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8);
                m_memStream.Flush();
            }
            // Rewinds so the caller's reads start at the entry's first byte.
            m_memStream.Seek(0, System.IO.SeekOrigin.Begin);
            decompStream.Close();
            decompStream.Dispose();
            return true;
        }
        /// <summary>
        /// 分帧处理异步版本
        /// </summary>
        /// <param name="flags"></param>
        /// <returns></returns>
        public override System.Collections.IEnumerator AsynOpen(UInt32 flags = (UInt32)(EMOpenFlag.READ | EMOpenFlag.BINARY))
        {
            // Runs the same checks and block walk as Open, but each failure ends the enumerator
            // with m_bRet false instead of returning a value. Only the expansion step is spread
            // over frames, and GetRet is meaningful only after the enumerator has run to its end.
            if (m_stream == null)
            {
                m_bRet = false;
                yield break;
            }
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_IS_FILE) == 0)
            {
                m_bRet = false;
                yield break;
            }
            if (m_block.fOffset < Api.Size(typeof(PkgHeader)))
            {
                m_bRet = false;
                yield break;
            }
            if (!((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) > 0 ? m_block.cSize != 0 : m_block.cSize == m_block.fSize))
            {
                m_bRet = false;
                yield break;
            }

            m_memStream.SetLength(m_block.fSize);
            // 解压后的数据区
            System.IO.MemoryStream decompStream = new System.IO.MemoryStream();

            m_stream.Seek((Int32)m_block.fOffset, System.IO.SeekOrigin.Begin);
            m_stream.Read(ref m_blkInfo);
            if (m_blkInfo.prevPos != 0 || m_blkInfo.size < Api.Size(typeof(BlockInfo)))
            {
                m_bRet = false;
                yield break;
            }
            if (m_blkInfo.size - Api.Size(typeof(BlockInfo)) > m_block.cSize)
            {
                m_bRet = false;
                yield break;
            }
            if (!(m_blkInfo.nextPos > 0 ? m_blkInfo.size - Api.Size(typeof(BlockInfo)) < m_block.cSize : m_blkInfo.size - Api.Size(typeof(BlockInfo)) == m_block.cSize))
            {
                m_bRet = false;
                yield break;
            }
            if (m_blkInfo.size != Marshal.SizeOf(m_blkInfo) + m_block.cSize)
            {
                Help_Update.WarningLn("Data error, size:" + m_blkInfo.size.ToString() + ",actual size:" + (Marshal.SizeOf(m_blkInfo) + m_block.cSize).ToString() + "," + m_path.str);
                if (Math.Abs((Int64)m_blkInfo.size - m_block.cSize) > 0x100)
                {
                    // 允许256误差
                    m_bRet = false;
                    yield break;
                }
            }

            Int32 nextBlockPos = (Int32)m_block.fOffset;
            BlockInfo blkInfo   = m_blkInfo;
            Byte[] curBuf       = m_memStream.GetBuffer();
            Int32 nIndex        = 0;
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0)
            {
                decompStream.SetLength(m_block.cSize);
                curBuf = decompStream.GetBuffer();
            }

            // 从文件当前位置开始读
            while (nextBlockPos > 0)
            {
                m_stream.Seek(nextBlockPos, System.IO.SeekOrigin.Begin);

                // 读取信息
                m_stream.Read(ref blkInfo);

                Int64 nLimit     = ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0) ? decompStream.Length : m_memStream.Length;
                Int64 nBlockData = (Int64)blkInfo.size - Marshal.SizeOf(blkInfo);
                if (nBlockData < 0 || (Int64)nIndex + nBlockData > nLimit || (Int64)nIndex + nBlockData > curBuf.Length || (blkInfo.nextPos > 0 && nBlockData == 0))
                {
                    m_bRet = false;
                    yield break;
                }

                // 读取数据
                m_stream.Read(curBuf, nIndex, (Int32)nBlockData);
                nIndex += (Int32)(blkInfo.size - Marshal.SizeOf(blkInfo));

                // 读取下一块数据位置
                nextBlockPos = (Int32)blkInfo.nextPos;
            }

            // 解密
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_CRY_MASK) != 0)
            {
                if ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0)
                {
                    Byte[] buff = decompStream.GetBuffer();
                    Encrypt.decrypt(ref buff, (UInt32)decompStream.Length, m_block.seek, (m_block.flags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12);
                    decompStream.Write(buff, 0, (Int32)decompStream.Length);
                    decompStream.Flush();
                }
                else
                {
                    Byte[] buff = m_memStream.GetBuffer();
                    Encrypt.decrypt(ref buff, (UInt32)m_memStream.Length, m_block.seek, (m_block.flags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12);
                    m_memStream.Write(buff, 0, (Int32)m_memStream.Length);
                    m_memStream.Flush();
                }
            }
            if ((m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) != 0)
            {
                // The cast requires the engine returned by Api.GetUpdateEngine to be a
                // CUpdateEngine; otherwise it throws InvalidCastException.
                float fFps      = ((calrivio.UpdateEngine.CUpdateEngine)Api.GetUpdateEngine()).GetFps();

                // 根据最小时间间隔和当前fps动态调整
                int nMaxTick    = (int)Math.Max(m_MinTick, (1.0 / m_TargetFrame - 1.0 / fFps) * 1000);

                Compress compress = new Compress();
                // Yields until the sliced expansion, given nMaxTick, has finished.
                yield return new WaitForIEnumerator(compress.AsynDecompress(m_memStream, decompStream, (m_block.flags & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8, nMaxTick));
                m_memStream.Flush();
            }
            m_memStream.Seek(0, System.IO.SeekOrigin.Begin);
            decompStream.Close();
            decompStream.Dispose();
            // Success is recorded only after every step has run.
            m_bRet = true;
        }
        /// <summary>
        /// Releases m_memStream and sets it to null, so later Read and Seek return 0 and Write does
        /// nothing until SetStreamInfo creates a fresh stream.
        /// </summary>
        public override bool Close()
        {
            if (m_stream != null)
            {
                m_stream = null;
            }
            if (m_memStream != null)
            {
                m_memStream.Close();
                m_memStream.Dispose();
                m_memStream = null;
            }
            return true;
        }
        /// <summary>
        /// True while bound to an archive stream that reports itself open; it does not record
        /// whether Open succeeded.
        /// </summary>
        public override bool IsOpen()
        {
            return m_stream != null && m_stream.IsOpen() && m_memStream.GetBuffer() != null;
        }
        public override bool IsExist()
        {
            return true;
        }
        /// <summary>
        /// Writes the in-memory bytes as they are. Path and Name are joined with no separator, so
        /// Path must end with one. Missing parent folders are created (a failure only warns), and
        /// an existing file is deleted. Success needs both a good open and a file that grew by
        /// exactly m_memStream.Length bytes.
        /// </summary>
        public override bool Save(String Path, String Name)
        {
            if (!IsOpen())
            {
                return false;
            }
            String szFileName = String.Format("{0}{1}", Path, Name);
            CPath path = new CPath(szFileName);
            String szPath = path.getParentDir();
            if (szPath != String.Empty)
            {
                if (!CPath.CreateDirectoryRecursive(szPath))
                {
                    Help_Update.WarningLn("CPkgStream Save:CreateDirectoryRecursive:" + szPath);
                }
            }
            if (CFile.Exists(szFileName))
            {
                CFile.Delete(szFileName);
            }
            CFileStream fs = new CFileStream(szFileName);
            bool ret = false;
            try
            {
                // An exception from the open is only logged; ret stays false and the write still
                // goes ahead.
                ret = fs.Open((UInt32)(EMOpenFlag.WRITE | EMOpenFlag.TRUNC));
            }
            catch (Exception e)
            {
                Help_Update.WarningLn(e.Message);
            }
            Int32 nBefore = (Int32)fs.Length;
            fs.Write(m_memStream.GetBuffer(), 0, (Int32)m_memStream.Length);
            Int32 nAfter = (Int32)fs.Length;
            Boolean bIsWrite = (nAfter - nBefore == (Int32)m_memStream.Length);
            fs.Close();
            bool result = ret & bIsWrite;
            fs.Close();
            return result;
        }
        /// <summary>
        /// Writes an EncodeFileStreamHeader followed by the payload, and falls back to the raw Save
        /// when encodeFlags is 0. The header's fsize is always the unpacked length, and its flags
        /// record only the encodings actually applied.
        /// </summary>
        public override bool Save(String Path, String Name, UInt32 encodeFlags)
        {
            String szFileName = String.Format("{0}{1}", Path, Name);
            if (encodeFlags == 0)
            {
                return Save(Path, Name);
            }
            UInt32 size      = (UInt32)m_memStream.Length;
            Byte[] compBuf   = null;
            UInt32 compSize  = 0;
            Byte[] bufPtr    = m_memStream.GetBuffer();
            UInt32 bufSize   = size;
            UInt32 compMask  = (encodeFlags & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8;
            UInt32 cryptMask = (encodeFlags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12;
            if (bufSize != 0)
            {
                if (compMask != 0)
                {
                    // Twice the input plus 1024 serves as the starting capacity of the temporary
                    // output stream.
                    compSize = size * 2 + 1024;

                    compBuf  = new Byte[compSize];

                    System.IO.MemoryStream Temp = new System.IO.MemoryStream((Int32)compSize);

                    Compress compress    = new Compress();
                    if (!compress.Docompress(Temp, m_memStream, compMask))
                    {
                        Help_Update.WarningLn("compress failed, PkgStream:" + m_path.str + ", size:" + size.ToString());
                        compSize  = 0;
                        compMask  = 0;
                    }
                    else
                    {
                        // The compressed length is what the compressor wrote.
                        compSize = (UInt32)Temp.Length;
                        compBuf = Temp.GetBuffer();
                        // Compression is kept only if it saves at least 20%. For example, 1000
                        // bytes packed to 850 (≥ 800) are stored raw with the compression bits
                        // cleared, while 700 would be kept.
                        if (compSize >= (size * 0.8))
                        {
                            compSize  = 0;
                            compMask = 0;
                        }
                        else
                        {
                            bufPtr  = compBuf;
                            bufSize = compSize;
                        }
                    }
                    compBuf = Temp.GetBuffer();
                    Temp.Close();
                    Temp.Dispose();
                }
                // Encryption runs over whichever buffer was chosen, packed or raw, with a key
                // hashed from KEY_BLOCK_BUFFER on table row 3. A failure returns before any file
                // is touched.
                if (cryptMask != 0)
                {
                    if (!Encrypt.encrypt(ref bufPtr, bufSize, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER,3), cryptMask))
                    {
                        Help_Update.WarningLn("encrypt failed, stream:" + m_path.str + ", size:" + bufSize.ToString());
                        compBuf = null;
                        return false;
                    }
                }
            }
            EncodeFileStreamHeader hdr;
            hdr.id = 72;
            hdr.ver = 1;
            hdr.fsize = size;
            // The masks are shifted back into their flag positions; Open undoes the same encodings
            // in the order decrypt first, then expand.
            hdr.flags = (EMPkgStruct_Def.EMPKG_CRY_MASK & (cryptMask<<12)) | (EMPkgStruct_Def.EMPKG_COM_MASK & (compMask<<8));

            CPath path = new CPath(szFileName);
            String szPath = path.getParentDir();
            if (szPath != String.Empty)
            {
                CPath.CreateDirectoryRecursive(szPath);
            }
            if (CFile.Exists(szFileName))
            {
                CFile.Delete(szFileName);
            }

            CFileStream fs = new CFileStream(szFileName);
            bool ret = fs.Open((UInt32)(EMOpenFlag.WRITE | EMOpenFlag.TRUNC));
            if (ret)
            {
                Int32 nBefore = (Int32)fs.Length;
                Byte[] Temphdr = Api.StructToBytes(hdr);

                fs.Write(Temphdr, 0, Temphdr.Length);

                Int32 nAfter = (Int32)fs.Length;
                // Compares the growth with the whole file length, which holds when the file was
                // empty before the header. The result reflects the open and the header write.
                Boolean bIsWrite = (nAfter - nBefore == (Int32)fs.Length);

                if (bIsWrite)
                {
                    if (bufPtr != null && bufSize != 0)
                    {
                        fs.Write(bufPtr, 0, (Int32)bufSize);
                    }
                    ret = true;
                }
                fs.Close();
            }

            compBuf = null;
            return ret;
        }
        /// <summary>
        /// 从流里读取byte数组
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (m_memStream == null)
            {
                return 0;
            }
            return m_memStream.Read(buffer, offset, count);
        }
        /// <summary>
        /// 从流里读取结构
        /// </summary>
        /// <returns></returns>
        public override Int32 Read<T>(ref T sValue)
        {
            // Structured reads aren't served: nothing is read and 0 is returned.
            return 0;
        }
        /// <summary>
        /// Writes into the in-memory copy at its current position; the archive stream is never
        /// changed.
        /// </summary>
        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (m_memStream == null)
            {
                return;
            }
            m_memStream.Write(buffer, offset, count);
        }

        public override Int32 Seek(Int32 offset, System.IO.SeekOrigin loc)
        {
            if (m_memStream == null)
            {
                return 0;
            }
            return (Int32)m_memStream.Seek(offset, loc);
        }
        public override Boolean SeekToBegin()
        {
            Seek(0, System.IO.SeekOrigin.Begin);
            return true;
        }
        public override Boolean SeekToEnd()
        {
            Seek(0, System.IO.SeekOrigin.End);
            return true;
        }

        /// <summary>
        /// Reports the descriptor's fSize, not m_memStream's length. SetLength changes only that
        /// recorded value and leaves the buffer alone.
        /// </summary>
        public override UInt32 Length { get { return m_block.fSize; } }
        public override void SetLength(UInt32 value)
        {
            m_block.fSize = value;
        }

        public override void Release()
        {
            Close();
        }

        /// <summary>
        /// 当前行字符串，按行读..
        /// </summary>
        /// <returns></returns>
        public override Boolean ReadString(out String str,ref Int32 length)
        {
            // Reads one line of at most length−1 bytes, ending at CR, LF or CRLF, and decodes it
            // as UTF-8. length goes in as the buffer size and comes out as the number of bytes
            // stored. It returns false only for length 0; at the end of the data it returns true
            // with an empty string. It uses m_memStream directly, so it works only before Close.
            // For example, length 5 on "abcdef\n" gives "abcd", and the next call starts at 'e'.
            if(length==0)
            {
                str = "";
                return false;
            }
            if(m_memStream.Position >= m_memStream.Length)
            {
                str = "";
                // end
                return true;
            }
            Byte[] content = new Byte[length];
            Byte[] r = new Byte[1];
            Int32 i = 0;
            while (Read(r, 0, 1) > 0 )
            {
                if (r[0] == '\r')
                {
                    Byte[] n = new Byte[1];
                    if (Read(n, 0, 1) > 0)
                    {
                        if (n[0] != '\n')
                        {
                            // A CR followed by any other byte steps back, so that byte starts the
                            // next line.
                            Seek(-1, System.IO.SeekOrigin.Current);
                        }
                        break;
                    }
                    //结束符
                    break;
                }
                else if (r[0] == '\n')
                {
                    // A lone LF ends a line as well.
                    break;
                }
                else
                {
                    content[i++] = r[0];
                    // Stopping at length−1 keeps a slot for the 0 written after the loop.
                    if (i >= length - 1 )
                    {
                        break;
                    }
                }
            }

            content[i] = 0;
            length = i;
            // Decoding covers the whole array, so the zeros of its unused tail are trimmed
            // afterward.
            str = System.Text.Encoding.UTF8.GetString(content).TrimEnd( new char[] { '\0' } );
            return true;
        }
        public override bool GetRet()
        {
            return m_bRet;
        }

        //==================================  All asynchronize op ==============================
        public override System.Collections.IEnumerator AsynSave(String Path, String newName)
        {
            // Works like Save but finishes on the first MoveNext, with the result left in m_bRet.
            // Backslashes in the joined name become forward slashes, and open or write failures
            // are logged as errors.
            if (!IsOpen())
            {
                m_bRet = false;
                yield break;
            }
            String szFileName = String.Format("{0}{1}", Path, newName).Replace("\\", "/");
            CPath path = new CPath(szFileName);
            String szPath = path.getParentDir();
            if (szPath != String.Empty)
            {
                if (!CPath.CreateDirectoryRecursive(szPath))
                {
                    Help_Update.WarningLn("CPkgStream AsynSave:CreateDirectoryRecursive:" + szPath);
                }
            }
            if (CFile.Exists(szFileName))
            {
                CFile.Delete(szFileName);
            }
            CFileStream fs = new CFileStream(szFileName);
            bool bIsOpen = fs.Open((UInt32)(EMOpenFlag.WRITE | EMOpenFlag.TRUNC));
            Int32 nBefore = (Int32)fs.Length;
            fs.Write(m_memStream.GetBuffer(), 0, (Int32)m_memStream.Length);
            Int32 nAfter = (Int32)fs.Length;
            Boolean bIsWrite = (nAfter - nBefore == (Int32)m_memStream.Length);
            fs.Close();
            m_bRet = bIsOpen & bIsWrite;
            if (!bIsOpen)
            {
                Help_Update.ErrorLn("CPkgStream AsynSave: Open Fail,szFileName=" + szFileName);
            }

            if (!bIsWrite)
            {
                Help_Update.ErrorLn("CPkgStream AsynSave: Write Fail,szFileName=" + szFileName);
            }

            fs.Close();
            yield break;
        }

        /// <summary>
        /// Encoded counterpart of AsynSave that mirrors the encoded Save. With encodeFlags 0 it
        /// waits on the raw AsynSave, which sets m_bRet itself. Here the file name is Path +
        /// newName with no slash rewrite.
        /// </summary>
        public override System.Collections.IEnumerator AsynSave(String Path, String newName, UInt32 encodeFlags)
        {
            if (encodeFlags == 0)
            {
                yield return new WaitForIEnumerator(AsynSave(Path, newName));
            }
            else
            {
                UInt32 size = (UInt32)m_memStream.Length;
                Byte[] compBuf = null;
                UInt32 compSize = 0;
                Byte[] bufPtr = m_memStream.GetBuffer();
                UInt32 bufSize = size;
                UInt32 compMask = (encodeFlags & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8;
                UInt32 cryptMask = (encodeFlags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12;
                if (bufSize != 0)
                {
                    if (compMask != 0)
                    {
                        compSize = size * 2 + 1024;

                        compBuf = new Byte[compSize];

                        System.IO.MemoryStream Temp = new System.IO.MemoryStream((Int32)compSize);

                        Compress compress = new Compress();
                        if (!compress.Docompress(Temp, m_memStream, compMask))
                        {
                            Help_Update.WarningLn("compress failed, PkgStream:" + m_path.str + ", size:" + size.ToString());
                            compSize = 0;
                            compMask = 0;
                        }
                        else
                        {
                            // The compressed length is what the compressor wrote.
                            compSize = (UInt32)Temp.Length;
                            compBuf = Temp.GetBuffer();
                            if (compSize >= (size * 0.8))
                            {
                                compSize = 0;
                                compMask = 0;
                            }
                            else
                            {
                                bufPtr = compBuf;
                                bufSize = compSize;
                            }
                        }
                        compBuf = Temp.GetBuffer();
                        Temp.Close();
                        Temp.Dispose();
                    }
                    if (cryptMask != 0)
                    {
                        if (!Encrypt.encrypt(ref bufPtr, bufSize, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER, 3), cryptMask))
                        {
                            Help_Update.WarningLn("encrypt failed, stream:" + m_path.str + ", size:" + bufSize.ToString());
                            compBuf = null;
                            // A failed encrypt ends the save: nothing is written.
                            m_bRet = false;
                            yield break;
                        }
                    }
                }
                EncodeFileStreamHeader hdr;
                hdr.id = 72;
                hdr.ver = 1;
                hdr.fsize = size;
                hdr.flags = (EMPkgStruct_Def.EMPKG_CRY_MASK & (cryptMask << 12)) | (EMPkgStruct_Def.EMPKG_COM_MASK & (compMask << 8));

                String szFileName = Path + newName;
                CPath path = new CPath(szFileName);
                String szPath = path.getParentDir();
                if (szPath != String.Empty)
                {
                    CPath.CreateDirectoryRecursive(szPath);
                }
                if (CFile.Exists(szFileName))
                {
                    CFile.Delete(szFileName);
                }

                CFileStream fs = new CFileStream(szFileName);
                bool ret = fs.Open((UInt32)(EMOpenFlag.WRITE | EMOpenFlag.TRUNC));
                if (ret)
                {
                    Int32 nBefore = (Int32)fs.Length;
                    Byte[] Temphdr = Api.StructToBytes(hdr);

                    fs.Write(Temphdr, 0, Temphdr.Length);

                    Int32 nAfter = (Int32)fs.Length;
                    Boolean bIsWrite = (nAfter - nBefore == (Int32)fs.Length);

                    if (bIsWrite)
                    {
                        if (bufPtr != null && bufSize != 0)
                        {
                            fs.Write(bufPtr, 0, (Int32)bufSize);
                        }
                        ret = true;
                    }
                    fs.Close();
                }

                compBuf = null;
                m_bRet = ret;
            } // encodeFlags

            yield break;
        }

    }
}
