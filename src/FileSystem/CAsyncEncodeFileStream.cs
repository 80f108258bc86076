/*
 * Loads a whole file with one asynchronous read and serves its bytes to a sink as an in-memory
 * stream. Request opens the file through AsynIoFrame with this object as the completion handler
 * and asks for every byte from offset 0. The result arrives in HandleReadSuccess or
 * HandleReadFailed. On success, a leading EncodeFileStreamHeader with id 'H' and version 1 drives
 * decryption and decompression into m_stream, and any other content is served unchanged. The
 * sink's OnDecode and OnRequest run while m_stream is live, then Release drops the stream, the
 * async file and the sink, so the sink must consume the data inside those callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    public class CAsyncEncodeFileStream : CStream, IAsyncFileHandler
    {
        /// <summary>
        /// Non-null while a read is pending. Together with m_stream it tells Request that work is
        /// already under way.
        /// </summary>
        IAsyncFile m_asynfile;
        /// <summary>
        /// Holds the decoded bytes only from the read completion until Release. Outside that window
        /// Read and Seek return -1, the seek helpers return false and Length returns 0.
        /// </summary>
        MemoryStream m_stream;
        IAsyncStreamSink m_sink;
        public CAsyncEncodeFileStream()
        {
        }
        public CAsyncEncodeFileStream(string path) :
            base(path)
        {

        }
        public bool Request(IAsyncStreamSink sink, Object userdata = null)
        {
            // A pending or finished load makes Request return true without starting a new read,
            // and the sink passed in this call is not stored.
            if (m_asynfile != null || m_stream != null) return true;
            m_sink = sink;
            FileInfo f = new FileInfo(m_path.str);
            // The whole file length becomes the read size. An empty file is not rejected here, so
            // a zero-length read is issued.
            int f_len = (int)f.Length;
            m_asynfile = AsynIoFrame.CreateAsyncFile();
            if (m_asynfile == null) return false;
            // Passing this object as the handler routes the outcome back to HandleReadSuccess or
            // HandleReadFailed.
            bool ret = m_asynfile.Open(m_path.str, EMOpenMode.EM_ASYNC_OPEN_READ, this);

            if (ret == true)
            {
                ret = m_asynfile.Read(0, f_len, userdata);
            }
            else m_asynfile = null;
            // Clearing m_asynfile on any failure lets a later Request try again instead of
            // returning true for a read that never started.
            if (ret == false)
            {
                m_asynfile = null;
            }
            return ret;
        }
        // Inherited via IAsyncFileHandler
        public void HandleReadSuccess(IAsyncFile file, ulong pos, byte[] data, int len, object userdata)
        {
            EncodeFileStreamHeader header = new EncodeFileStreamHeader();
            // Data shorter than the header cannot carry one, so it falls through to the raw path
            // at the end.
            if (len >= Marshal.SizeOf(header))
            {

                header = (EncodeFileStreamHeader)Api.BytesToStruct(data, typeof(EncodeFileStreamHeader));
                // Only id 'H' with version 1 is decoded. Any other header leaves the bytes to be
                // served unchanged.
                if (header.id == 'H' && header.ver == 1)
                {
                    uint flags = header.flags;
                    uint fsize = header.fsize;
                    // size is the payload length after the header, and fsize is the length
                    // m_stream is given for the decoded data.
                    int size = len - Marshal.SizeOf(header);

                    m_stream = new MemoryStream();
                    // SetLength on an expandable MemoryStream grows its buffer to at least fsize
                    // bytes, so GetBuffer can take the payload directly when nothing needs
                    // decompressing.
                    m_stream.SetLength(fsize);

                    MemoryStream ms = new MemoryStream();
                    byte[] d = m_stream.GetBuffer();
                    // With compression bits set, the payload is staged in the scratch stream ms
                    // instead, which is sized to exactly size bytes.
                    if ((flags & EMPkgStruct_Def.EMPKG_COM_MASK) > 0)
                    {
                        ms.SetLength(size);
                        d = ms.GetBuffer();
                    }
                    Buffer.BlockCopy(data, Marshal.SizeOf(header), d, 0, size);
                    if ((flags & EMPkgStruct_Def.EMPKG_CRY_MASK) > 0)
                    {
                        // The key is a hash of a fixed name from EMPkgStruct_Def. The crypto bits,
                        // shifted down by 12, become decrypt's last argument.
                        uint key = StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER);

                        if ((flags & EMPkgStruct_Def.EMPKG_COM_MASK) > 0)
                        {
                            // decrypt receives ms's backing array and ms.Length. The result is
                            // written back into ms, which is then rewound to 0 before Decompress
                            // reads it.
                            byte[] data1 = ms.GetBuffer();
                            Encrypt.decrypt(ref data1, (uint)ms.Length, key, (flags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12);
                            ms.Write(data1, 0, (int)ms.Length);
                            ms.Flush();
                            ms.Seek(0, SeekOrigin.Begin);
                        }
                        else
                        {
                            // Without compression the payload already sits in m_stream's buffer,
                            // so it is decrypted there over m_stream.Length, which equals fsize.
                            byte[] data1 = m_stream.GetBuffer();
                            Encrypt.decrypt(ref data1, (uint)m_stream.Length, key, (flags & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12);
                            m_stream.Write(data1, 0, (int)m_stream.Length);
                            m_stream.Flush();
                        }
                    }

                    if ((flags & EMPkgStruct_Def.EMPKG_COM_MASK) > 0)
                    {
                        Compress Cmprs = new Compress();
                        // Decompress is given both streams and the compression bits shifted down
                        // by 8.
                        Cmprs.Decompress(m_stream, ms, (flags & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8);
                    }
                    // must be do
                    m_stream.Seek(0, SeekOrigin.Begin);
                    // ms is only scratch space and is disposed before the sink sees m_stream.
                    ms.Close();
                    ms.Dispose();

                    if (m_sink != null)
                    {
                        // OnDecode and then OnRequest form the only window in which the sink can
                        // read this stream, because Release follows immediately.
                        m_sink.OnDecode(this, userdata);
                        m_sink.OnRequest(this, userdata);
                    }
                    //asyn end
                    Release();
                    return;
                }
            }
            // Fallback for short or unrecognised data. The array is wrapped as it is, so the
            // stream's Length is data.Length, not len.
            m_stream = new MemoryStream(data);
            if (m_sink != null)
            {
                m_sink.OnDecode(this, userdata);
                m_sink.OnRequest(this, userdata);
            }
            Release();

        }

        public void HandleWriteSuccess(IAsyncFile file, ulong pos, int len, object userdata)
        {
        }

        public void HandleReadFailed(IAsyncFile file, uint err, ulong pos, int expect_bytes, object userdata)
        {
            // On failure the sink still receives OnRequest, with a null stream, before Release
            // clears m_sink.
            if (m_sink != null) m_sink.OnRequest(null, userdata);
            Release();

        }

        public void HandleWriteFailed(IAsyncFile file, uint err, ulong pos, int len, object userdata)
        {
        }
        #region /// IStreamOperator
        /// <summary>
        /// Always false. This stream is only filled through Request.
        /// </summary>
        public override bool Open(uint flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {
            return false;
        }
        /// <summary>
        /// Release calls this after every completion, so both guards checked by Request are reset
        /// and a later Request starts a fresh read.
        /// </summary>
        public override bool Close()
        {
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream.Dispose();
                m_stream = null;
            }
            if (m_asynfile != null)
            {
                m_asynfile.Release();
                m_asynfile = null;
            }
            m_sink = null;
            return true;
        }
        public override bool IsOpen()
        {
            if (null == m_stream)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Loaded data counts as existing. Otherwise the path is checked on disk, and an empty path
        /// gives false.
        /// </summary>
        public override bool IsExist()
        {
            if (IsOpen())
                return true;

            if (m_path.str == string.Empty)
                return false;
            else
            {
                return CFile.Exists(m_path.str);
            }
        }

        public override bool Save(string Path, string newName)
        {
            if (m_stream == null)
                return false;

            // Saves a copy of the data, which works for every buffer, exposable or not, and holds
            // exactly Length bytes.
            CMemoryStream mem = new CMemoryStream(m_stream.ToArray());
            return mem.Save(Path, newName);
        }

        public override IEnumerator AsynSave(string Path, string newName)
        {
            yield break;
        }

        public override bool Save(string Path, string newName, uint encodeFlags)
        {
            return true;
        }

        public override IEnumerator AsynSave(string Path, string newName, uint encodeFlags)
        {
            yield break;
        }
        /// <summary>
        /// Returns -1 rather than 0 when nothing is loaded, so callers can tell that case from end
        /// of data.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_stream == null)
                return -1;
            else
                return m_stream.Read(buffer, offset, count);
        }

        public override int Read<T>(ref T sValue)
        {
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {

        }

        public override int Seek(int offset, SeekOrigin loc)
        {
            if (m_stream == null)
                return -1;
            else
                return (int)m_stream.Seek(offset, loc);
        }

        public override bool SeekToBegin()
        {
            if (m_stream == null)
                return false;
            else
            {
                m_stream.Seek(0, SeekOrigin.Begin);
                return true;
            }
        }

        public override bool SeekToEnd()
        {
            if (m_stream == null)
                return false;
            else
            {
                m_stream.Seek(0, SeekOrigin.End);
                return true;
            }
        }

        public override uint Length
        {
            get
            {
                if (m_stream == null)
                    return 0;
                else
                    return (uint)m_stream.Length;
            }
        }

        public override void SetLength(uint value)
        {
            if (m_stream == null) return;
            m_stream.SetLength(value);
        }

        public override void Release()
        {
            Close();
        }

        public override bool ReadString(out string str, ref int length)
        {
            if (length == 0)
            {
                str = "";
                return false;
            }
            // m_stream is dereferenced without a null check, so this is only valid while data is
            // loaded. At end of data it returns false with an empty string.
            if (m_stream.Position >= m_stream.Length)
            {
                str = "";
                return false;
            }

            byte[] temp = new byte[length];
            byte[] byte1 = new byte[1];
            int i = 0;
            // Reads one line. It stops at LF, or at CR and swallows an LF that directly follows it.
            // At most length-1 bytes are taken so the terminating zero fits, and length returns
            // the byte count.
            while (Read(byte1, 0, 1) > 0)
            {
                if (byte1[0] == '\n')
                    break;
                if (byte1[0] == '\r')
                {
                    if (1 == Read(byte1, 0, 1))
                    {
                        if (byte1[0] != '\n')
                            Seek(-1, SeekOrigin.Current);
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
                temp[i++] = byte1[0];
                if (i >= length - 1)
                {
                    break;
                }

            }

            // For length 4 and input abcdef the loop stops after c with i = 3. temp becomes a b c
            // 0, length becomes 3, and the next call resumes at d. TrimEnd strips the zero
            // padding.
            temp[i] = 0;
            length = i;
            str = Encoding.UTF8.GetString(temp).TrimEnd('\0');
            return true;
        }
        #endregion
    }
}
