/*
 * Reads an entire file with one asynchronous request and hands the bytes to the shared decode
 * thread for a sink. Request refuses empty files, then opens the file with this object as
 * completion handler and reads from offset 0 for the full length. HandleReadSuccess briefly wraps
 * the data in m_stream and queues the array with the sink on Singleton<CDecodeThread>. Release
 * then discards the stream, the async file and the sink. On failure the sink instead gets
 * OnRequest with a null stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    public class CAsyncFileStream : CStream, IAsyncFileHandler
    {
        IAsyncFile m_asynfile;
        MemoryStream m_stream;
        IAsyncStreamSink m_sink;
        public CAsyncFileStream()
        {
        }
        public CAsyncFileStream(string path) :
            base(path)
        {

        }
        public bool Request(IAsyncStreamSink sink, Object userdata = null)
        {
            // A load that is pending or finished returns true at once, and the new sink is not
            // stored.
            if (m_asynfile != null || m_stream != null)
                return true;
            m_sink = sink;
            FileInfo f = new FileInfo(m_path.str);
            int f_len = (int)f.Length;
            // Zero-length files are refused before any async file is created.
            if (f_len == 0)
                return false;

            m_asynfile = AsynIoFrame.CreateAsyncFile();
            if (m_asynfile == null) return false;
            bool ret = m_asynfile.Open(m_path.str, EMOpenMode.EM_ASYNC_OPEN_READ, this);

            if (ret == true)
            {
                ret = m_asynfile.Read(0, f_len, userdata);
            }
            else m_asynfile = null;
            // Any failure clears m_asynfile so a later Request can retry.
            if (ret == false)
            {
                m_asynfile = null;
            }
            return ret;
        }

        public void HandleReadSuccess(IAsyncFile file, ulong pos, byte[] data, int len, object userdata)
        {
            // m_stream only exists until the Release below, so the queued work is handed the data
            // array rather than this stream.
            m_stream = new MemoryStream(data);
            // The array is queued with len as both sizes and zero for flags and seek. userdata
            // goes through Convert.ToInt32, so the default null becomes 0. The sink gets no direct
            // call here.
            if (m_sink != null)
                Singleton<CDecodeThread>.Instance.AddDecompress(m_sink, data, len, len, 0, 0, Convert.ToInt32(userdata));


            //asyn end
            Release();
        }

        public void HandleWriteSuccess(IAsyncFile file, ulong pos, int len, object userdata)
        {
        }

        public void HandleReadFailed(IAsyncFile file, uint err, ulong pos, int expect_bytes, object userdata)
        {
            // Failure reports a null stream to the sink before Release clears m_sink.
            if (m_sink != null) m_sink.OnRequest(null, userdata);
            Release();
        }

        public void HandleWriteFailed(IAsyncFile file, uint err, ulong pos, int len, object userdata)
        {
        }


        #region /// IStreamOperator
        public override bool Open(uint flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {
            return false;
        }
        /// <summary>
        /// Every completion path reaches this through Release, which nulls both m_stream and
        /// m_asynfile so Request can issue a new read.
        /// </summary>
        public override bool Close()
        {
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream.Close();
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
        /// <summary>
        /// -1 signals that no data is loaded.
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
        /// <summary>
        /// Only CR ends a line here. CRLF counts as one terminator, a CR followed by another byte
        /// rewinds one so that byte starts the next line, and a bare LF stays in the string.
        /// </summary>
        public override bool ReadString(out string str, ref int length)
        {
            if (length == 0)
            {
                str = "";
                return false;
            }
            // m_stream is used without a null check, so calls are valid only while data is loaded.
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

            // For length 8 and input ab CR LF cd, a and b are stored and CR then LF end the line.
            // length becomes 2 and the next call starts at c.
            temp[i] = 0;
            length = i;
            str = Encoding.UTF8.GetString(temp).TrimEnd('\0');
            return true;
        }
        #endregion
    }
}
