/*
 * Exposes one entry of a package file as an in-memory stream, and writes such content back to
 * disk. SetStreamInfo records the shared package stream and the entry's block descriptor. Open, or
 * its coroutine twin AsynOpen, then walks the entry's chain of blocks, gathers their payloads,
 * decrypts and decompresses them, and leaves the decoded bytes in a MemoryStream positioned at 0.
 * Read, Write, Seek and ReadString work on that MemoryStream. Save either applies the buffered
 * bytes as a binary patch to an existing file, or with encode flags writes them behind a small
 * header, optionally compressed and encrypted; the coroutine variants report success through
 * GetRet.
 */
using System;
using System.IO;
using calrivio.Common;
using calrivio.UpdateEngine;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace calrivio.FileSystem
{	
    public class CMpkStream : CStream
    {
        /// <summary>
        /// Package stream the blocks are read from, set only by SetStreamInfo; Open and AsynOpen
        /// fail while it is null.
        /// </summary>
        private CStream m_stream = null;
        /// <summary>
        /// Copy of the entry's descriptor. Its flags carry the exist bit, a compression selector
        /// (the bits under BLOCK_COMPRESS_MASK shifted down by 8) and an encryption selector (the
        /// bits under BLOCK_CRYPT_MASK shifted down by 12). fOffset locates the first block, cSize
        /// is the stored size and fSize the decoded size.
        /// </summary>
        private PkgBlock m_block;
        /// <summary>
        /// Header of the first block as read by Open; its prevPos must be 0 and its nextPos links
        /// to the following block.
        /// </summary>
        private BlockInfo m_blkInfo;
        /// <summary>
        /// Holds the decoded entry and is used directly through GetBuffer; every place that creates
        /// it uses the parameterless constructor, whose buffer GetBuffer may expose.
        /// </summary>
        private MemoryStream m_memStream = null;
        /// <summary>
        /// Result of the last coroutine operation, read by callers through GetRet.
        /// </summary>
        private bool m_bRet = false;

        /// <summary>
        /// Lower bound, in milliseconds, of the time slice given to the asynchronous decompressor
        /// per step.
        /// </summary>
        private int m_MinTick = 20;
        private int m_TargetFrame = 22;
        
        /// <summary>
        /// Both constructors create an empty decoded buffer so that Read and Write work before
        /// Open; the named one also records the name that appears in log messages.
        /// </summary>
        public CMpkStream()
        {
            m_memStream = new MemoryStream();
            m_bRet = false;
        }

        public CMpkStream( string name )
        {
            m_path.str = name;
            m_memStream = new MemoryStream();
            m_bRet = false;
        }

        /// <summary>
        /// Validates the descriptor before accepting it: the block must be marked present, must
        /// start after the package header, and must either be compressed or have equal stored and
        /// decoded sizes. A compressed block with cSize 0 passes here but is rejected by Open,
        /// which requires cSize above 0.
        /// </summary>
        public override bool SetStreamInfo(CStream stream, ref PkgBlock block)
        {
            if (null == stream) return false;
            if (0 == (block.flags & (uint)EMPkgBlockFlag.BLOCK_EXIST)) return false;
            if (block.fOffset < Marshal.SizeOf(typeof(PkgHeader))) return false;
            if (0 < (block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK)) //压缩标记需要解压缩
            {
                if (block.cSize < 0) return false; //压缩大小检查
            }
            else
            {
                if (block.cSize != block.fSize) return false;
            }
            // Reusing an open instance closes it first, which disposes the old decoded buffer; a
            // fresh MemoryStream is needed because Close leaves the field null.
            if (IsOpen()) Close();
            m_memStream = new MemoryStream();

            m_stream = stream;
            m_block = block;

            return true;
        }

        public override bool Open( uint flags = (uint)( EMOpenFlag.READ | EMOpenFlag.BINARY ) )
        {
            // The checks repeat SetStreamInfo's against the stored descriptor, whose fSize
            // SetLength can change in between.
            if (null == m_stream) return false;
            if (0 == ( m_block.flags & (uint)EMPkgBlockFlag.BLOCK_EXIST )) return false;
            if ( m_block.fOffset < Api.Size( typeof( PkgHeader ) ) ) return false;
            if (!(( (m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) > 0) ? (m_block.cSize > 0) : m_block.cSize == m_block.fSize)) return false;

            // Sizing the stream to fSize grows its buffer before GetBuffer is taken below; taking
            // the buffer first would leave a reference to a smaller array that the stream later
            // replaces.
            m_memStream.SetLength(m_block.fSize);
            MemoryStream decompStream = new MemoryStream();
   
            m_stream.Seek( (int)m_block.fOffset, SeekOrigin.Begin);
            m_stream.Read<BlockInfo>(ref m_blkInfo);
            // The first block must not point back to an earlier one, and its size, which includes
            // the header, must at least cover the header.
            if (m_blkInfo.prevPos != 0 || m_blkInfo.size < Api.Size(typeof(BlockInfo))) return false;
            if (m_blkInfo.size - Api.Size(typeof(BlockInfo)) > m_block.cSize) return false;
            // A chained first block must hold less than cSize bytes of payload, and a lone block
            // exactly cSize. Example: with cSize 1000 and nextPos 0 the payload must be 1000; with
            // nextPos set it must be 999 or less.
            if ( !(  m_blkInfo.nextPos > 0 ?  m_blkInfo.size - Api.Size(typeof(BlockInfo)) < m_block.cSize :  m_blkInfo.size - Api.Size(typeof(BlockInfo)) == m_block.cSize ) ) return false;
            // Given the previous check, a mismatch can only occur when the first block is chained.
            // It aborts only when the recorded size and cSize differ by more than 256: with cSize
            // 1000, a size of 900 logs a warning and continues, while 600 (difference 400) fails.
            if( m_blkInfo.size != Marshal.SizeOf( m_blkInfo ) + m_block.cSize )
            {
                Help_Update.WarningLn("Data error, size:" + m_blkInfo.size + ",actual size:" + (Marshal.SizeOf(m_blkInfo) + m_block.cSize).ToString() + "," + m_path.str );
                if (Math.Abs((long)m_blkInfo.size - m_block.cSize) > 256)
                {
                    return false;
                }
            }

            // Walks the chain from the first block, re-reading its header, and copies each payload
            // to consecutive offsets of curBuf; a nextPos of 0 ends the walk.
            int nextBlockPos = (int)m_block.fOffset;
            BlockInfo blkInfo = m_blkInfo;
            byte[] curBuf = m_memStream.GetBuffer ();
            int nIndex = 0;
            // Compressed entries are gathered into a temporary stream sized to cSize and decoded
            // into m_memStream afterwards; uncompressed ones land directly in m_memStream's
            // buffer.
            if( ( m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK ) != 0 )
            {
                decompStream.SetLength(m_block.cSize);
                curBuf = decompStream.GetBuffer();
            }
             
            while( nextBlockPos > 0 )
            {
                m_stream.Seek( nextBlockPos, SeekOrigin.Begin );
                m_stream.Read<BlockInfo>(ref blkInfo);
                // Each block carries its own payload size, which can differ from the first block's.
                m_stream.Read(curBuf, nIndex, (int)blkInfo.size - Marshal.SizeOf(blkInfo));

                nIndex += (int)blkInfo.size - Marshal.SizeOf(blkInfo);
                nextBlockPos = (int)blkInfo.nextPos;
            }
            
            // Decryption comes before decompression and works on whichever buffer holds the
            // gathered bytes. It is keyed by the descriptor's seek value and the selector in the
            // crypt bits.
            if( ( m_block.flags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK ) != 0 )
            {
                if (( m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK ) != 0)
                {
                    byte[] buff = decompStream.GetBuffer();
                    Encrypt.decrypt(ref buff, (uint)decompStream.Length, m_block.seek, ( m_block.flags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK ) >> 12 );
                    // Writing buff back at position 0 stores the decrypted bytes in the stream,
                    // whether decrypt changed the array in place or replaced it through ref.
                    decompStream.Write(buff, 0, (int)decompStream.Length);
                    decompStream.Flush();
                }
                else
                {
                    byte[] buff = m_memStream.GetBuffer();
                    Encrypt.decrypt(ref buff, (uint)m_memStream.Length, m_block.seek, (m_block.flags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK) >> 12);
                    m_memStream.Write(buff, 0, (int)m_memStream.Length); 
                    m_memStream.Flush();
                }
            }

            // The decompressor writes the decoded entry from decompStream into m_memStream; the
            // selector it receives is the compression bits shifted down by 8.
            if( ( m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK ) != 0 )
            {
                Compress com = new Compress(  );
                com.Decompress( m_memStream, decompStream, ( m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK ) >> 8 );

                m_memStream.Flush();
            }
            // Rewinds so that callers read the entry from its start; the temporary stream is then
            // discarded.
            m_memStream.Seek(0, SeekOrigin.Begin);
            decompStream.Close();
            decompStream.Dispose();
            return true;
        }

        /// <summary>
        /// Coroutine form of Open with the same checks and block walk. Each failure sets m_bRet to
        /// false and ends the enumeration, and success sets it to true only after the last step, so
        /// GetRet is meaningful only once the enumerator has finished.
        /// </summary>
        public override IEnumerator AsynOpen(uint flags = (uint)(EMOpenFlag.READ | EMOpenFlag.BINARY))
        {
            if (null == m_stream) { m_bRet = false; yield break; }
            if (0 == (m_block.flags & (uint)EMPkgBlockFlag.BLOCK_EXIST)) { m_bRet = false; yield break; }
            if (m_block.fOffset < Api.Size(typeof(PkgHeader))) { m_bRet = false; yield break; }
            if (!((m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) > 0 ? m_block.cSize > 0 : m_block.cSize == m_block.fSize)) { m_bRet = false; yield break; }

            m_memStream.SetLength(m_block.fSize);
            MemoryStream decompStream = new MemoryStream();

            m_stream.Seek((int)m_block.fOffset, SeekOrigin.Begin);
            m_stream.Read<BlockInfo>(ref m_blkInfo);
            if (m_blkInfo.prevPos != 0 || m_blkInfo.size < Api.Size(typeof(BlockInfo))) { m_bRet = false; yield break; }
            if (m_blkInfo.size - Api.Size(typeof(BlockInfo)) > m_block.cSize) { m_bRet = false; yield break; }
            if (!( m_blkInfo.nextPos > 0 ? m_blkInfo.size - Api.Size(typeof(BlockInfo)) < m_block.cSize : m_blkInfo.size - Api.Size(typeof(BlockInfo)) == m_block.cSize )) { m_bRet = false; yield break; }
            if (m_blkInfo.size != Marshal.SizeOf(m_blkInfo) + m_block.cSize)
            {
                Help_Update.WarningLn("Data error, size:" + m_blkInfo.size + ",actual size:" + (Marshal.SizeOf(m_blkInfo) + m_block.cSize).ToString() + "," + m_path.str);
                if (Math.Abs((long)m_blkInfo.size - m_block.cSize) > 256)
                {
                    m_bRet = false;
                    yield break;
                }
            }

            int nextBlockPos = (int)m_block.fOffset;
            BlockInfo blkInfo = m_blkInfo;
            byte[] curBuf = m_memStream.GetBuffer ();
            int nIndex = 0;
            if ((m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) != 0)
            {
                decompStream.SetLength(m_block.cSize);
                curBuf = decompStream.GetBuffer();
            }

            while (nextBlockPos > 0)
            {
                m_stream.Seek(nextBlockPos, SeekOrigin.Begin);
                m_stream.Read<BlockInfo>(ref blkInfo);
                // Each block carries its own payload size, which can differ from the first block's.
                m_stream.Read(curBuf, nIndex, (int)blkInfo.size - Marshal.SizeOf(blkInfo));

                nIndex += (int)blkInfo.size - Marshal.SizeOf(blkInfo);
                nextBlockPos = (int)blkInfo.nextPos;
            }

            if ((m_block.flags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK) != 0)
            {
                if ((m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) != 0)
                {
                    byte[] buff = decompStream.GetBuffer();
                    Encrypt.decrypt(ref buff, (uint)decompStream.Length, m_block.seek, (m_block.flags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK) >> 12);
                    decompStream.Write(buff, 0, (int)decompStream.Length);
                    decompStream.Flush();
                }
                else
                {
                    byte[] buff = m_memStream.GetBuffer();
                    Encrypt.decrypt(ref buff, (uint)m_memStream.Length, m_block.seek, (m_block.flags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK) >> 12);
                    m_memStream.Write(buff, 0, (int)m_memStream.Length);
                    m_memStream.Flush();
                }
            }
            if ((m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) != 0)
            {
                // The per-step budget is what remains of a 1/22 s frame after the current frame
                // time, in milliseconds, and never less than m_MinTick. Example: at 60 fps,
                // (0.04545 - 0.01667) * 1000 truncates to 28; at 30 fps the result 12.1 is raised
                // to 20; an fps of 0 makes 1/fFps infinite and also yields 20.
                float fFps = ((CUpdateEngine)Api.GetUpdateEngine()).GetFps();
                int nMaxTick = (int)Math.Max(m_MinTick, ( 1.0 / m_TargetFrame - 1.0 / fFps ) * 1000);
                Compress com = new Compress();
                // The coroutine waits on the nested decompression enumerator before it flushes and
                // rewinds.
                yield return new WaitForIEnumerator(com.AsynDecompress(m_memStream, decompStream, (m_block.flags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) >> 8,nMaxTick));
                m_memStream.Flush();
            }

            m_memStream.Seek(0, SeekOrigin.Begin);
            decompStream.Close();
            decompStream.Dispose();
            m_bRet = true;
        }

        public override bool Close()
        {
            // The package's stream is shared with the package and its other streams: it stays open.
            if (null != m_stream) 
            {
                m_stream = null;
            }

            // The decoded buffer is disposed and nulled. Afterwards IsOpen is false because
            // m_stream is null, Read and Seek return 0, and Write does nothing.
            if (null != m_memStream)
            {
                m_memStream.Close();
                m_memStream.Dispose();
                m_memStream = null;
            }

            return true;
        }
        public override bool IsOpen()
        {
            // Because m_stream is tested first, the call never reaches m_memStream.GetBuffer after
            // Close, which nulls both fields.
            return null != m_stream && m_stream.IsOpen() && null != m_memStream.GetBuffer();
        }
        public override bool IsExist()
        {
            // Returns true unconditionally; the entry's presence is checked through the descriptor
            // flags in SetStreamInfo and Open instead.
            return true;
        }
        /// <summary>
        /// Treats the decoded bytes as a binary patch for the file at Path + newName. They are
        /// written to a .new file, and BsPatch combines the existing file with it into a .temp
        /// file. The .temp file replaces the target only when neither an exception nor a BsManager
        /// message occurred, and the .new file is removed whether the patch succeeded or not.
        /// </summary>
        public override bool Save(string Path, string newName)
        {
            if ( !IsOpen() ) return false;
            // Rejects names with a '..' segment, and rooted names when no base is given.
            if (!IsWithinBase(Path, newName)) return false;

            // Backslashes become forward slashes; for example, base "data/" and name "sub\a.txt"
            // give "data/sub/a.txt".
            string szName = newName.Replace("\\", "/");
            string szFileName = Path + szName;
            CPath path = new CPath(szFileName, true, 0, 0);
            string parent = path.getParentDir();
            // A failure to create the parent directory is only logged, and saving continues.
            if (parent != string.Empty)
            {
                if (!CPath.CreateDirectoryRecursive(parent))
                {
                    Help_Update.WarningLn("CMpkStream Save:CreateDirectoryRecursive:" + parent);
                }
            }


            bool ret = false;
            string szPatch = string.Format("{0}.new", szFileName);
            string szTmp = string.Format("{0}.temp", szFileName);
            CFile.WriteAllBytes(szPatch, m_memStream.GetBuffer(), 0, -1);
            bool bFailed = false;
            try
            {
                BsManager.BsPatch(szFileName, szTmp, szPatch); // 差量合并
            }
            catch (Exception e)
            {
                Help_Update.ErrorLn(String.Format("Save {0} Fail,{1} ",szFileName,e.Message )); // 差量合并
                bFailed = true;
            }
            // A non-empty BsManager message also counts as failure, even when BsPatch returned
            // normally.
            if ( !String.IsNullOrEmpty( BsManager.GetMessage() ) )
            {
                Help_Update.ErrorLn(String.Format("Save {0} Fail,{1} ", szFileName, BsManager.GetMessage()));// 差量合并
                bFailed = true;
            }
            if (!bFailed)
            {
                // The target is deleted first, and then the patched .temp file takes its name.
                CFile.Delete(szFileName);
                CFile.Move(szTmp, szFileName);
                ret = true;
            }

            else
            {
                CFile.Delete(szTmp);
                ret = false;
            }

            CFile.Delete(szPatch);
            return ret;
        }

        /// <summary>
        /// Coroutine form of Save. The target is copied to a .old file, AsynBsPatch reads the patch
        /// straight from m_memStream without writing a .new file, and success is judged only by
        /// BsManager's message. The target must already exist, because File.Copy throws when its
        /// source is missing; the .old copy is removed at the end and the outcome goes to m_bRet.
        /// </summary>
        public override IEnumerator AsynSave(string Path, string newName)
        {
            if (!IsOpen()) { m_bRet = false; yield break; }
            if (!IsWithinBase(Path, newName)) { m_bRet = false; yield break; }

            string szName = newName.Replace("\\", "/");
            string szFileName = Path + szName;
            CPath path = new CPath(szFileName, true, 0, 0);
            string parent = path.getParentDir();
            if (parent != string.Empty)
            {
                if (!CPath.CreateDirectoryRecursive(parent))
                {
                    Help_Update.WarningLn("CMpkStream AsynSave:CreateDirectoryRecursive:" + parent);
                }
            }


            bool ret = true;

            string szOld = string.Format("{0}.old", szFileName); // .old文件存原目录文件
            string szTmp = string.Format("{0}.temp", szFileName);

            // Overwrite is enabled, so a leftover .old file is replaced rather than causing the
            // copy to fail.
            File.Copy(szFileName, szOld, true);

            yield return new WaitForIEnumerator(BsManager.AsynBsPatch(szOld, szTmp, m_memStream)); // 差量合并
            if (!String.IsNullOrEmpty(BsManager.GetMessage()))
            {
                Help_Update.ErrorLn(String.Format("Save {0} Fail,{1} ", szFileName, BsManager.GetMessage()));// 差量合并
                ret = false;
            }
            if (ret)
            {
                CFile.Delete(szFileName);
                CFile.Move(szTmp, szFileName);
            }
            else
            {
                CFile.Delete(szTmp);
            }

            CFile.Delete(szOld);
            m_bRet = ret;
        }

        /// <summary>
        /// With encodeFlags 0 this is the patching Save. Otherwise the whole entry is written as a
        /// fresh file: a header with id 72, version 1, the decoded size and the flags actually
        /// applied, followed by the payload.
        /// </summary>
        public override bool Save(string Path, string newName, uint encodeFlags)
        {
            if (0 == encodeFlags)
            {
                return Save(Path, newName);
            }
            else
            {
                uint size           = (uint)m_memStream.Length;
                byte[] compBuf = null;
                uint compSize       = 0;
                byte[] bufPtr       = m_memStream.GetBuffer();
                uint bufSize        = size;

                // The selectors are the flag bits under each mask shifted down, using the same
                // shifts that Open applies when reading blocks.
                uint compMask   = ( encodeFlags & ( uint)EMBlockFlag.BLOCK_COMPRESS_MASK ) >> 8;
                uint cryptMask  = ( encodeFlags & ( uint)EMBlockFlag.BLOCK_CRYPT_MASK ) >> 12;
                
                if( 0 != bufSize )
                {
                    if( 0 != compMask )
                    {
                        // The output stream starts with room for twice the input plus 1024 bytes,
                        // and it can still grow, since a MemoryStream created with a capacity is
                        // expandable.
                        compSize = size * 2 + 1024;
                        compBuf = new byte[compSize];
                        var Temp = new MemoryStream((int)compSize);
                        var com = new Compress( );
                        // If compression fails, or saves less than 20%, the raw bytes are stored
                        // and compMask is cleared so the header does not claim compression.
                        // Example: for size 1000, 850 compressed bytes are dropped (850 >= 800),
                        // while 700 are used.
                        if ( !com.Docompress(Temp, m_memStream, compMask ) )
                        {
                            Help_Update.WarningLn("compress failed, PkgStream:" + m_path.str + ", size:" + size.ToString());
                            compBuf = null;
                            compSize = 0;
                            compMask = 0;
                        }
                        else
                        {
                            // The compressed length is what the compressor wrote.
                            compSize = (uint)Temp.Length;
                            compBuf = Temp.GetBuffer();
                            if (compSize >= size * 0.8)
                            {
                                compBuf = null;
                                compSize = 0;
                                compMask = 0;
                            }
                            else
                            {
                                // bufPtr keeps referring to the compressed array after Temp is
                                // closed below, so the array can still be encrypted and written.
                                bufPtr = compBuf;
                                bufSize = compSize;
                            }
                        }
                        
                        compBuf = Temp.GetBuffer();
                        Temp.Close();
                        Temp.Dispose();
                    }
                    // Encryption runs on whatever is being stored, compressed or raw, with a key
                    // hashed from KEY_BLOCK_BUFFER; a failure returns before the target file is
                    // touched.
                    if( 0 != cryptMask )
                    {
                        if ( !Encrypt.encrypt( ref bufPtr, bufSize, StringHash.hashString( EMPkgStruct_Def.KEY_BLOCK_BUFFER,3), cryptMask ) )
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
                // The flags are rebuilt from the selectors, so neither bits of encodeFlags outside
                // the two masks nor a compression abandoned above appear in the header.
                hdr.flags = ( ( (uint)EMBlockFlag.BLOCK_CRYPT_MASK & ( cryptMask << 12 ) ) | ( (uint)EMBlockFlag.BLOCK_COMPRESS_MASK & ( compMask << 8 ) ) );

                if (!IsWithinBase(Path, newName))
                {
                    compBuf = null;
                    return false;
                }
                // Unlike the patching Save, newName is used with its separators unchanged.
                string szFileName = Path + newName;
                CPath path = new CPath(szFileName, true, 0, 0);
            string parent = path.getParentDir();
                if (parent != string.Empty)
                {
                    CPath.CreateDirectoryRecursive(parent);
                }
                // Any existing file at the target path is deleted before it is recreated.
                if (CFile.Exists(szFileName))
                {
                    CFile.Delete(szFileName);
                }
                CFileStream fs = new CFileStream(szFileName);
                bool ret = fs.Open((uint)(EMOpenFlag.WRITE | EMOpenFlag.BINARY | EMOpenFlag.TRUNC));

                if (ret)
                {
                    int nBefore = (int)fs.Length;
                    byte[] Temphdr = Api.StructToBytes(hdr);
                    fs.Write(Temphdr, 0, Temphdr.Length);

                    int nAfter = (int)fs.Length;
                    // The comparison holds exactly when nBefore is 0, that is, when the file was
                    // empty after opening.
                    bool bIsWrite = (nAfter - nBefore) == (int)fs.Length;

                    if (bIsWrite)
                    {
                        // An empty stream produces a file that holds only a header, with fsize 0.
                        if (null != bufPtr && 0 != bufSize)
                        {
                            fs.Write(bufPtr, 0, (int)bufSize);
                        }

                        ret = true;
                    }

                    fs.Close();
                }
                compBuf = null;

                return ret;
            }
        }

        /// <summary>
        /// Coroutine form of the encoded Save with the same steps; results go to m_bRet, and with
        /// encodeFlags 0 the nested AsynSave sets m_bRet itself.
        /// </summary>
        public override IEnumerator AsynSave(string Path, string newName, uint encodeFlags)
        {
            if (0 == encodeFlags)
            {
                yield return new WaitForIEnumerator(AsynSave(Path, newName));
            }
            else
            {
                uint size  = (uint)m_memStream.Length;
                byte[] compBuf = null;
                uint compSize = 0;
                byte[] bufPtr = m_memStream.GetBuffer();
                uint bufSize = size;

                uint compMask = (encodeFlags & (uint)EMBlockFlag.BLOCK_COMPRESS_MASK) >> 8;
                uint cryptMask = (encodeFlags & (uint)EMBlockFlag.BLOCK_CRYPT_MASK) >> 12;

                if (0 != bufSize)
                {
                    if (0 != compMask)
                    {
                        compSize = size * 2 + 1024;
                        compBuf = new byte[compSize];
                        var Temp = new MemoryStream((int)compSize);
                        var com = new Compress();
                        if (!com.Docompress(Temp, m_memStream, compMask))
                        {
                            Help_Update.WarningLn("compress failed, PkgStream:" + m_path.str + ", size:" + size.ToString());
                            compSize = 0;
                            compMask = 0;
                        }
                        else
                        {
                            // The compressed length is what the compressor wrote.
                            compSize = (uint)Temp.Length;
                            compBuf = Temp.GetBuffer();
                            if (compSize >= size * 0.8)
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
                    if (0 != cryptMask)
                    {
                        if (!Encrypt.encrypt(ref bufPtr, bufSize, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER, 3), cryptMask))
                        {
                            Help_Update.WarningLn("encrypt failed, stream:" + m_path.str + ", size:" + bufSize.ToString());
                            compBuf = null;
                            m_bRet = false;
                            yield break;
                        }
                    }
                }

                EncodeFileStreamHeader hdr;
                hdr.id = 72;
                hdr.ver = 1;
                hdr.fsize = size;
                hdr.flags = (((uint)EMBlockFlag.BLOCK_CRYPT_MASK & (cryptMask << 12)) | ((uint)EMBlockFlag.BLOCK_COMPRESS_MASK & (compMask << 8)));

                if (!IsWithinBase(Path, newName))
                {
                    compBuf = null;
                    m_bRet = false;
                    yield break;
                }
                string szFileName = Path + newName;
                CPath path = new CPath(szFileName, true, 0, 0);
                string parent = path.getParentDir();
                if (parent != string.Empty)
                {
                    CPath.CreateDirectoryRecursive(parent);
                }
                if (CFile.Exists(szFileName))
                {
                    CFile.Delete(szFileName);
                }
                CFileStream fs = new CFileStream(szFileName);
                bool ret = fs.Open((uint)(EMOpenFlag.WRITE | EMOpenFlag.BINARY | EMOpenFlag.TRUNC));

                if (ret)
                {
                    int nBefore = (int)fs.Length;
                    byte[] Temphdr = Api.StructToBytes(hdr);
                    fs.Write(Temphdr, 0, Temphdr.Length);

                    int nAfter = (int)fs.Length;
                    bool bIsWrite = (nAfter - nBefore) == (int)fs.Length;

                    if (bIsWrite)
                    {
                        if (null != bufPtr && 0 != bufSize)
                        {
                            fs.Write(bufPtr, 0, (int)bufSize);
                        }

                        ret = true;
                    }

                    fs.Close();
                }
                compBuf = null;

                m_bRet = ret;
            }
        }

        /// <summary>
        /// Reads continue from the current position in the decoded stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (null == m_memStream)
                return 0;

            return m_memStream.Read(buffer, offset, count);
        }

        public override int Read<T>(ref T sValue)
        {
            // Reads nothing and returns 0 for any type.
            return 0;
        }

        public override void Write(byte[] buffer,int offset, int count)
        {
            // Writes change only the in-memory copy, overwriting or extending it from the current
            // position; nothing reaches disk until a Save.
            if (null == m_memStream)
                return;
            m_memStream.Write(buffer, offset, count);
        }

        public override int Seek(int offset, SeekOrigin loc)
        {
            if (null == m_memStream)
                return 0;

            // Returns the new position, or 0 when closed.
            return (int)m_memStream.Seek(offset, loc);
        }

        public override bool SeekToBegin()
        {
            Seek(0, SeekOrigin.Begin);
            return true;
        }

        public override bool SeekToEnd()
        {
            Seek(0, SeekOrigin.End);
            return true;
        }

        public override uint Length 
        {
            // Reports the descriptor's decoded size rather than the MemoryStream's length, so
            // writes past the end do not change it.
            get { return m_block.fSize; }
        }

        public override void SetLength(uint value)
        {
            // Only the descriptor copy changes and the buffered data is not resized; the next Open
            // sizes m_memStream to this value and checks cSize against it.
            m_block.fSize = value;
        }
        public override void Release()
        { 
            // Same effect as Close; the package stream itself stays open.
            Close(); 
        }
        // 读取字符串
        public override bool ReadString(out string str, ref int length)	//读取字符串（遇换行符\r\n、\r或\n），str无换行符部分,引用length为读取靠outStr
        {
            // A length of 0 returns false; at the end of the data the method returns true with an
            // empty string and leaves length unchanged.
            if (0 == length)
            {
                str = "";
                return false;
            }
            if (m_memStream.Position >= m_memStream.Length)
            {
                str = "";
                return true;
            }

            // At most length - 1 bytes are stored, leaving room for the terminating 0. Example:
            // with length 5 and data "abcdef\n", the call returns "abcd" with length 4, and the
            // next call starts at "e".
            byte[] buff = new byte[length];
            byte[] ch = new byte[1];
            int nIndex = 0;
            while (Read(ch, 0, 1) > 0)
            {
                if (ch[0] == 13) //遇\r则再判断\n,遇0x0D
                {
                    byte[] ch1 = new byte[1];
                    // After a carriage return, the next byte is consumed only if it is a line
                    // feed; otherwise Seek steps back so that the byte starts the next line. A
                    // carriage return at the end of the data also ends the line.
                    if (Read(ch1, 0, 1) > 0)
                    {
                        if (ch1[0] != 10)
                        {
                            Seek(-1, SeekOrigin.Current);
                        }
                        break;
                    }
                    break;
                }
                if (ch[0] == 10) //单独的\n也是行尾
                {
                    break;
                }

                buff[nIndex++] = ch[0];
                if (nIndex >= length - 1)
                {
                    break;
                }
            }

            // length becomes the number of bytes stored, not counting the line ending; the bytes
            // are decoded as UTF-8 and trailing zero bytes are trimmed.
            buff[nIndex] = 0;
            length = nIndex;
            str = Encoding.UTF8.GetString(buff).TrimEnd('\0');
            return true;

        }
        public override bool GetRet()
        {
            // Result of the most recent AsynOpen or AsynSave, valid once that enumerator has run
            // to completion.
            return m_bRet;
        }

        /// <summary>
        /// Checks only path segments. An empty name passes, a rooted name is refused when basePath
        /// is empty, and any segment equal to ".." is refused whichever separator surrounds it.
        /// Example: "a/../b" and "..\x" fail, while "a..b/c" passes; with a non-empty base, a
        /// rooted name is not refused here.
        /// </summary>
        private static bool IsWithinBase(string basePath, string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (string.IsNullOrEmpty(basePath) && Path.IsPathRooted(name)) return false;
            foreach (string part in name.Split('/', '\\'))
            {
                if (part == "..") return false;
            }
            return true;
        }

    }
}
