/*
 * Defines the abstract base for stream devices, which keeps one path object marked as a file and
 * declares the read, write, seek, length and save operations that subclasses supply. Both
 * constructors build that path object, and the second also stores the given path string. SetPath
 * closes an open stream before it changes the path. Open, AsynOpen, Close, GetRet and
 * SetStreamInfo have base versions that open nothing and report failure, so a subclass must
 * override them to do real work.
 */
using System;
using System.IO;
using System.Collections;

namespace calrivio.Common
{
    ///常用的流设备：内存，文件,缓存
    public abstract class CStream
    {
        protected CStream()
        {
            m_path = new CPath();
            m_path.isFile(true);
        }

        protected CStream(string path)
        {
            m_path = new CPath();
            m_path.isFile(true);
            m_path.str = path;
        }

        public CPath GetPath()
        {
            return m_path;
        }

        /// <summary>
        /// Closing comes first, so an open stream is never left running against a path it was not
        /// opened with. A null path still closes the stream but keeps the old path, and the method
        /// returns true in every case.
        /// </summary>
        public bool SetPath(string path)
        {
            if (IsOpen())
            {
                Close();
            }

            if( path != null)
            m_path.str = path;

            return true;
        }        

        /// <summary>
        /// The base version opens nothing and returns false, and the default flags value is only a
        /// parameter default for overrides.
        /// </summary>
        public virtual bool Open(UInt32 flags = 273)
        {
            return false;
        }

        /// 异步发起从文件系统打开流
        public virtual IEnumerator AsynOpen(UInt32 flags = 273)
        {
            // Ends at once, so a coroutine driving the base version finishes in one step with
            // nothing opened.
            yield break;
        }

        public virtual bool Close()
        {
            return false;
        }
        public abstract bool IsOpen();
        public abstract bool IsExist();
        //保存本地
        public abstract bool Save(string Path, string newName);
        //异步保存本地
        public abstract IEnumerator AsynSave(string Path, string newName);

        public abstract bool Save(string Path, string newName, UInt32 encodeFlags );
        public abstract IEnumerator AsynSave(string Path, string newName, UInt32 encodeFlags);

        public abstract int Read(byte[] buffer, int offset, int count);
        public abstract int Read<T>(ref T sValue) where T : struct;
        public abstract bool ReadString(out string str, ref int length);

        public abstract void Write(byte[] buffer, int offset, int count);

        public abstract int Seek(int offset, SeekOrigin loc);
        public abstract bool SeekToBegin();
        public abstract bool SeekToEnd();

        public abstract UInt32 Length { get;}
        public abstract void SetLength(UInt32 value);

        public virtual bool GetRet()
        {
            return false;
        }

        public abstract void Release();

        /// <summary>
        /// Both constructors create this object and this class never reassigns it, so a caller
        /// holding the object from GetPath sees later SetPath changes.
        /// </summary>
        protected CPath m_path;

        /// <summary>
        /// The base version ignores both arguments and returns false.
        /// </summary>
        public virtual bool SetStreamInfo(CStream stream, ref PkgBlock block)
        {
            return false;
        }
    }
}
