/*
 * Wraps a disk FileStream behind the CStream interface for synchronous open, read, write, seek and
 * copy. Open creates the FileStream through CFileEX from the stored path and flags, then rewinds
 * it. Until then most members return -1, false or 0, or do nothing. Save copies the whole file to
 * a new path and either restores the caller's position, if the stream was already open, or closes
 * it again if it was not. The Sysfs property gets or replaces the underlying FileStream directly.
 */
using System;
using System.Collections;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// File
    /// </summary>
    public class CFileStream : CStream
    {
        private FileStream m_sysfs = null;
        private UInt32 m_FileStart;
        private Int64 m_FileLength;
        private UInt32 m_FilePos;


        private bool m_bRet = false;

        public CFileStream()
        {

        }

        public CFileStream(String name)
        {
            m_path.str = name;
        }


        /// <summary>
        /// Setting Sysfs swaps the FileStream used by IsOpen and all I/O, without closing the
        /// previous one.
        /// </summary>
        public FileStream Sysfs
        {
            set { m_sysfs = value; }
            get { return m_sysfs; }
        }
        #region IStreamOperator members


        public override bool Open(uint flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {
            // An already open stream returns true without reopening, so flags passed in this call
            // are ignored.
            if (IsOpen()) return true;
            if (m_path == null || m_path.str.Length <= 0)
                return false;
            m_sysfs = CFileEX.Open(m_path.str, flags);
            if (m_sysfs == null)
            {
                return false;
            }

            // m_FileLength is read from disk only while it is still 0. Length itself asks the
            // FileStream.
            if (m_FileLength == 0)
            {
                FileInfo f = new FileInfo(m_path.str);
                m_FileLength = f.Length;
            }

            // Every successful Open leaves the position at 0.
            SeekToBegin();

            return true;
        }

        public override bool Close()
        {
            // Returns false when nothing is open, so a second Close is harmless.
            if (m_sysfs == null )
                return false;
            m_sysfs.Close();
            m_sysfs.Dispose();
            m_sysfs = null;
            return true;
        }

        public override bool IsOpen()
        {
            if (null == m_sysfs)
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

        //---------------------------------------------
        //
        // Save
        //
        //---------------------------------------------
        public override bool Save(string Path, string newName)
        {
            if (newName == string.Empty)
                return false;

            // Path and newName are joined as they are, so Path needs its own trailing separator.
            string SavePathName = Path + newName;

            int nOldSeekPos = 0;
            int _fileSize = 0;

            byte[] tmpBuf = null;

            // Whether the stream was open decides the cleanup: restore its position or close it
            // again.
            bool bWasOpen = IsOpen();

            // The destination is opened before the source, so a destination that cannot be created
            // leaves the source untouched.
            FileStream destFile = CFileEX.Open(SavePathName, CFileEX.FILEF_WRITE | CFileEX.FILEF_CREATEONLY);

            bool bOk = (destFile != null);

            if (bOk)
            {
                if (bWasOpen)
                {
                    nOldSeekPos = (int)m_sysfs.Position;
                }
                else
                {
                    bOk = Open();
                }
            }

            if (bOk)
            {
                _fileSize = (int)Length;

                // An empty source still produces an empty destination and returns true.
                if (_fileSize > 0)
                {
                    tmpBuf = new byte[_fileSize];
                    bOk = SeekToBegin();
                    if (bOk)
                    {
                        // The whole file goes through one buffer of Length bytes after rewinding
                        // to 0.
                        Read(tmpBuf, 0, _fileSize);
                        destFile.Write(tmpBuf, 0, _fileSize);
                    }
                }
            }

            if (bOk)
            {
                destFile.Close();

                if (bWasOpen) Seek(nOldSeekPos, SeekOrigin.Begin);
                else Close();

                return true;
            }

            // On the failure path only what this call opened is closed, plus the destination.
            if (!bWasOpen && IsOpen())
                Close();
            if (destFile != null)
                destFile.Close();
            return false;

        }

        public override IEnumerator AsynSave(string Path, string newName)
        {
            yield break;
        }

        public override bool Save(string Path, string newName, uint encodeFlags)
        {
            return false;
        }

        public override IEnumerator AsynSave(string Path, string newName, uint encodeFlags)
        {
            yield break;
        }


        /// <summary>
        /// -1 means no FileStream is open.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_sysfs == null)
                return -1;
            else
                return m_sysfs.Read(buffer, offset, count);
        }

        /// <summary>
        /// Marshals Marshal.SizeOf(T) bytes into T. m_sysfs is read without a null check. A short
        /// read leaves the tail zero while sValue is still set, and the return gives the real
        /// count.
        /// </summary>
        public override int Read<T>(ref T sValue)
        {
            int iSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            if (iSize == 0)
            {
                return 0;
            }
            object object_result = null;
            IntPtr pMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(iSize);
            byte[] byte_Read_temp = new byte[iSize];
            int ret = m_sysfs.Read(byte_Read_temp, 0, iSize);

            try
            {
                System.Runtime.InteropServices.Marshal.Copy(byte_Read_temp, 0, pMem, iSize);
                object_result = System.Runtime.InteropServices.Marshal.PtrToStructure(pMem, typeof(T));
            }

            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pMem);
            }

            if (null != object_result)
            {
                sValue = (T)object_result;
            }
            return ret;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_sysfs == null)
                return;
            m_sysfs.Write(buffer, offset, count);
        }

        public override int Seek(int offset, SeekOrigin loc)
        {
            if (m_sysfs == null)
                return -1;
            else
                return (int)m_sysfs.Seek(offset, loc);
        }

        public override bool SeekToBegin()
        {
            if (m_sysfs == null)
                return false;
            else
            {
                m_sysfs.Seek(0, SeekOrigin.Begin);
                return true;
            }
        }

        public override bool SeekToEnd()
        {
            if (m_sysfs == null)
                return false;
            else
            {
                m_sysfs.Seek(0, SeekOrigin.End);
                return true;
            }
        }

        public override uint Length
        {
            get
            {
                if (m_sysfs == null)
                    return 0;
                else
                    return (uint)m_sysfs.Length;
            }
        }

        public override void SetLength(uint value)
        {
            if (m_sysfs == null)
                return;
            m_sysfs.SetLength(value);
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
            // Position and Length are read unchecked, so the stream must be open. At end of file
            // it returns false with an empty string.
            if (m_sysfs.Position >= m_sysfs.Length)
            {
                str = "";
                return false;
            }

            byte[] temp = new byte[length];
            byte[] byte1 = new byte[1];
            int i = 0;
            // Line reader: LF, CR or CRLF ends a line, and at most length-1 bytes are stored
            // before the terminating zero.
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
            // 0, length becomes 3, and the next call resumes at d.
            temp[i] = 0;
            length = i;
            str = System.Text.Encoding.UTF8.GetString(temp).TrimEnd('\0');
            return true;

        }
        #endregion
    }
}
