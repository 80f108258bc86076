/*
 * Reads one block of a package file through an async file owned elsewhere and queues it for
 * decoding. A caller supplies the block description with setBlock and the shared IAsyncFile with
 * setAsynFile, then calls Request. Request reads the block's stored bytes plus a leading BlockInfo
 * header at the block offset, passing this stream as the read's user data. OnReadSuccess and
 * OnReadFailed are the completion entry points. Success checks the header size against the block
 * and queues the payload on Singleton<CDecodeThread>, while failure reports a null stream to the
 * sink. Close never releases the async file, and Release does nothing.
 */
using System;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    public  class CAsyncPkgStream : CStream
    {
        IAsyncFile m_asynfile;
        PkgBlock m_block;
        MemoryStream m_stream;
        IAsyncStreamSink m_sink;
        object m_userdata;
        /// <summary>
        /// Static, so it counts size mismatches across every instance.
        /// </summary>
        static int s_nSizeMismatchCount = 0;
        public CAsyncPkgStream()
        {
        }
        public CAsyncPkgStream(string path) :
            base(path)
        {

        }

        public void setBlock(ref PkgBlock b)
        {
            m_block = b;
        }
        public void setAsynFile(IAsyncFile af)
        {
            m_asynfile = af;
        }

        public void OnReadSuccess(byte[] data, int len)
        {
            BlockInfo bf = (BlockInfo)Api.BytesToStruct(data, typeof(BlockInfo));
            // bf.size covers header plus payload, so subtracting the header size gives the payload
            // length, which must equal cSize. Example: with a header of H bytes and cSize 100,
            // bf.size must be 100 + H.
            int iDataLen = (int)bf.size - Marshal.SizeOf(bf);

            // On a mismatch a warning is logged with len as the actual size. The corrected bf.size
            // and iDataLen stay local, nothing is queued and the sink is not called.
            if (m_block.cSize != iDataLen)
            {
                Help_Update.WarningLn("Data error, size:" + bf.size.ToString() + ",actual size:" + len.ToString() + "," + m_path.str);
                bf.size = (uint)len;
                iDataLen = len - Marshal.SizeOf(bf);
                if (s_nSizeMismatchCount++ == 0)
                {
                }
            }
            else
            {
                // Everything after the header is copied (data.Length minus the header). cSize,
                // fSize, flags and seek from the block go along with it, and a null m_userdata
                // becomes 0 through Convert.ToInt32.
                byte[] data1 = new byte[data.Length - Marshal.SizeOf(bf)];
                Buffer.BlockCopy(data, Marshal.SizeOf(bf), data1, 0, data.Length - Marshal.SizeOf(bf));
                Singleton<CDecodeThread>.Instance.AddDecompress(m_sink, data1, (int)m_block.cSize,
                   (int)m_block.fSize, m_block.flags, m_block.seek, Convert.ToInt32(m_userdata));
            }
        }
        public void OnReadFailed()
        {
            // The sink receives a null stream, then Close clears m_sink. The async file stays set.
            if (m_sink != null) m_sink.OnRequest(null, m_userdata);
            Close();
        }
        public bool Request(IAsyncStreamSink sink, Object userdata = null)
        {
            // Returns true without reading when m_stream already holds data.
            if (m_stream != null)
                return true;
            // setAsynFile must have run first, and setBlock supplies the offset and size. Without
            // an async file the request fails.
            if (m_asynfile == null)
                return false;
            m_sink = sink;
            m_userdata = userdata;
            // Each block is stored behind its BlockInfo header, hence cSize plus the header size.
            // The stream itself is the read's user data, while the caller's userdata waits in
            // m_userdata for the completion methods.
            return m_asynfile.Read(m_block.fOffset, (int)m_block.cSize + Marshal.SizeOf(new BlockInfo()), this);
        }
        #region /// IStreamOperator
        public override bool Open(uint flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {
            return false;
        }
        /// <summary>
        /// Only the data and sink are dropped. m_asynfile came in through setAsynFile and is left
        /// for its owner.
        /// </summary>
        public override bool Close()
        {
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream.Dispose();
                m_stream = null;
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
        /// Always true. No file check is made for a package block.
        /// </summary>
        public override bool IsExist()
        {
            return true;
        }

        public override bool Save(string Path, string newName)
        {
            if (m_stream == null)
                return false;

            CMemoryStream mem = new CMemoryStream(m_stream.GetBuffer());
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
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_stream == null)
                return -1;
            else
                return m_stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Reads Marshal.SizeOf(T) bytes and reinterprets them as T through unmanaged memory. A
        /// short read leaves the remaining bytes zero while sValue is still assigned, and the
        /// returned count lets callers spot it.
        /// </summary>
        public override int Read<T>(ref T sValue)
        {
            int iSize = Marshal.SizeOf(typeof(T));
            if (iSize == 0)
            {
                return 0;
            }
            object object_result = null;
            // The finally block frees this unmanaged buffer even if PtrToStructure throws.
            IntPtr pMem = Marshal.AllocHGlobal(iSize);
            byte[] byte_Read_temp = new byte[iSize];
            int ret = m_stream.Read(byte_Read_temp, 0, iSize);

            try
            {
                Marshal.Copy(byte_Read_temp, 0, pMem, iSize);
                object_result = Marshal.PtrToStructure(pMem, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(pMem);
            }
            if (null != object_result)
            {
                sValue = (T)object_result;
            }
            return ret;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_stream == null)
                return;
            m_stream.Write(buffer, offset, count);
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

        /// <summary>
        /// Empty, so nothing here tears the stream down or releases the shared async file.
        /// </summary>
        public override void Release()
        {
        }
        public override bool ReadString(out string str, ref int length)
        {
            if (length == 0)
            {
                str = "";
                return false;
            }
            // m_stream is used unchecked. As in the plain async stream, only CR or CRLF ends a
            // line, and a bare LF is kept in the string.
            if (m_stream.Position >= m_stream.Length)
            {
                str = "";
                return false;
            }

            byte[] temp = new byte[length];
            byte[] byte1 = new byte[1];
            int i = 0;
            while (Read(byte1, 0, 1) > 0)
            {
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

            // For length 3 and input xyz, x and y are stored and the limit stops the loop at i =
            // 2. length becomes 2 and z is left for the next call.
            temp[i] = 0;
            length = i;
            str = Encoding.UTF8.GetString(temp).TrimEnd('\0');
            return true;
        }
        #endregion

    }
}
