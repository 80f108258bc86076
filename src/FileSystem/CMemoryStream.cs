/*
 * Keeps data in a MemoryStream behind the CStream interface and can write it out to disk. The
 * empty constructor gives a growable stream. The array constructor wraps the given array, writable
 * but fixed in size, with its buffer exposed so Save can use GetBuffer. Open, IsOpen and IsExist
 * report true even after Close, while most other members return -1, false or 0, or do nothing,
 * once Close has nulled m_sysms. Save writes the bytes through CFileStream to a freshly created
 * file.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// Memory
    /// </summary>
    public class CMemoryStream : CStream
    {
        /// <summary>
        /// member
        /// </summary>

        private MemoryStream m_sysms;
        public CMemoryStream()
        {
            m_sysms = new MemoryStream();
        }
        /// <summary>
        /// publiclyVisible true lets Save call GetBuffer. The array is used in place and cannot
        /// grow, so a write past data.Length throws NotSupportedException.
        /// </summary>
        public CMemoryStream(Byte[] data)
        {
            m_sysms = new MemoryStream(data, 0, data.Length, true, true);
        }
        #region IStreamOperator members


        public override bool Open(UInt32 flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {
            return true;
        }

        /// <summary>
        /// After this, m_sysms is null: Read gives -1, Length 0 and Save false, while IsOpen still
        /// reports true.
        /// </summary>
        public override bool Close()
        {
            if (null == m_sysms)
                return false;
            m_sysms.Close();
            m_sysms.Dispose();
            m_sysms = null;
            return true;
        }

        public override bool IsOpen()
        {
            return true;
        }

        public override bool IsExist()
        {
            return true;
        }

        //---------------------------------------------
        //
        // Save
        //
        //---------------------------------------------
        public override bool Save(string Path, string newName)
        {
            if (m_sysms != null)
            {
                string szFullName = Path + newName;
                CPath cpath = new CPath(szFullName);
                string dirName = cpath.getParentDir();
                // When getParentDir yields a folder, it is created with any missing parents before
                // the file is opened.
                if (dirName != string.Empty)
                    CPath.CreateDirectoryRecursive(dirName);
                // An existing file is deleted so the new file is written from scratch.
                if (CFile.Exists(szFullName) == true)
                {
                    CFile.Delete(szFullName);
                }
                CFileStream fs = new CFileStream(szFullName);

                bool bOpen = fs.Open(CFileEX.FILEF_WRITE | CFileEX.FILEF_CREATEONLY);

                // GetBuffer can be longer than the data, so the write is bounded by Length and
                // always starts at index 0, whatever the current Position.
                byte[] _buf = m_sysms.GetBuffer();
                int _spos = (int)fs.Length;
                fs.Write(_buf, 0, (int)m_sysms.Length);
                int _epos = (int)fs.Length;
                // bLen compares the file's growth with the stream length. Example: 10 bytes
                // written to a new file move Length from 0 to 10. After a failed Open, both Length
                // calls give 0 and Write does nothing, so bOpen alone makes the result false.
                bool bLen = (_epos - _spos == m_sysms.Length);
                bool bClose = fs.Close();
                bool bOk = bOpen && bLen && bLen;
                fs.Close();
                if (bOk == true)
                {
                    return true;
                }
            }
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

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_sysms == null)
                return -1;
            else
                return m_sysms.Read(buffer, offset, count);
        }

        /// <summary>
        /// m_sysms is used without a null check. A short read leaves the rest of T's bytes zero,
        /// and the return gives the real count.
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
            int ret = m_sysms.Read(byte_Read_temp, 0, iSize);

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
            if (m_sysms == null)
                return;
            // On the array-backed stream a write past the array's end throws, while the default
            // stream grows.
            m_sysms.Write(buffer, offset, count);
        }

        public override int Seek(int offset, SeekOrigin loc)
        {
            if (m_sysms == null)
                return -1;
            else
                return (int)m_sysms.Seek(offset, loc);
        }

        public override bool SeekToBegin()
        {
            if (m_sysms == null)
                return false;
            else
            {
                m_sysms.Seek(0, SeekOrigin.Begin);
                return true;
            }
        }

        public override bool SeekToEnd()
        {
            if (m_sysms == null)
                return false;
            else
            {
                m_sysms.Seek(0, SeekOrigin.End);
                return true;
            }
        }

        public override uint Length
        {
            get
            {
                if (m_sysms == null)
                    return 0;
                else
                    return (uint)m_sysms.Length;
            }
        }

        public override void SetLength(uint value)
        {
            if (m_sysms == null)
                return;
            m_sysms.SetLength(value);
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
            if (m_sysms.Position >= m_sysms.Length)
            {
                str = "";
                return false;
            }

            byte[] temp = new byte[length];
            byte[] byte1 = new byte[1];
            int i = 0;
            // Line reader: LF, CR or CRLF ends a line, and at most length-1 bytes are stored
            // before the terminating zero. Nothing is null-checked, so it throws once Close has run.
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

            // For length 4 and input ab LF, a and b are stored and LF ends the line without being
            // kept. length becomes 2.
            temp[i] = 0;
            length = i;
            // The zero at temp[i] and any unused slots are removed by TrimEnd, leaving the i
            // stored bytes decoded as UTF-8.
            str = Encoding.UTF8.GetString(temp).TrimEnd('\0');
            return true;
        }
        #endregion
    }
}
