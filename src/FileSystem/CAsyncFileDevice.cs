using System;
using System.IO;
using System.Threading;

using calrivio.Common;

namespace calrivio.FileSystem
{
    //异步IO device for 磁盘文件
    internal class CAsyncFileDevice : IAsyncIoDevice, IEventHandler
    {
        public CAsyncFileDevice()
        {
            // The count starts at one for the creator; every result adds one while it is alive.
            m_dwRef = 1;

            this.m_pendingList = new CSwappingList<CAsyncFileResult>();
        }

        public object GetHandle()
        { 
            return m_fs;
        }

        public IAsyncIoOperation_Reader GetReader()
        {
            return m_pReader; 
        }

        public IAsyncIoOperation_Writer GetWriter()
        { 
            return m_pWriter; 
        }

        public IAsyncIoResult CreateAsyncIoResult(EMAsyncIoType iotype = EMAsyncIoType.ASYN_IO_UNKOWN, IAsyncIoHandler handler = null)
        {
            CAsyncFileResult result = new CAsyncFileResult(iotype, handler);
            // The result completes through the read/write callback only, so it is not queued for
            // the reactor.
            result.SetAsyncDevice(this);

            return result;
        }

        #region IAsyncIoDevice interface
        public void ReleaseRef(bool bForce = false)
        {
            // The file is closed when the creator and every pending result have let go, or at once
            // when forced.
            if (Interlocked.Decrement(ref m_dwRef) > 0 && !bForce)
            {
                return;
            }
            Close();
        }

        public void AddRef()
        {
            Interlocked.Increment(ref m_dwRef);
        }
#endregion

        public bool Create(string path, EMOpenMode mode)
        {
            // READ alone gives Read access, WRITE adds Write, and no flag at all falls back to
            // ReadWrite. Every case opens with OpenOrCreate so that existing content is kept.
            FileAccess fileAccess = 0;
            FileMode fileMode = 0;

            if ((EMOpenMode.READ & mode) == EMOpenMode.READ)
            {
                fileAccess = FileAccess.Read;
                fileMode = FileMode.OpenOrCreate;
            }

            if ((EMOpenMode.WRITE & mode) == EMOpenMode.WRITE)
            {
                fileAccess |= FileAccess.Write;
                fileMode = FileMode.OpenOrCreate;
            }

            if (fileAccess == 0)
            {
                fileAccess = FileAccess.ReadWrite;
                fileMode = FileMode.OpenOrCreate;
            }

            try
            {
                ///同时支持下读写
                m_fs = File.Open(path, fileMode, fileAccess, FileShare.ReadWrite);  //不能用File.Create,它会清空文件
            }
            catch (Exception e)
            {
                Help_Update.ErrorLn("CreateDirectoryRecursive Fail: " + e.ToString());
                return false;
            }

            this.m_pReader = new CAsyncFileDevice_Reader(this);
            this.m_pWriter = new CAsyncFileDevice_Writer(this);

            // Registration is only queued here; the handler joins the list when the reactor thread
            // drains its task list.
            Singleton<CReactor>.Instance.RegisterEventHandler(this);

            return true;
        }

        public void Close()
        {
            // Create must have succeeded before this is called, because m_fs is used without a
            // null check.
            m_fs.Dispose();
            m_fs.Close();

            m_fs = null;
            m_pReader = null;
            m_pWriter = null;

            Singleton<CReactor>.Instance.UnRegisterEventHandler(this);
        }

        /// <summary>
        /// Only the stored position changes; each read and write takes its file offset from its
        /// result, so the FileStream position is not used.
        /// </summary>
        public void SeekTo(UInt64 pos)
        {
            m_Position = pos;
        }

        public UInt64 GetCurPos()
        {
            return m_Position;
        }

        public UInt64 GetSize()
        {
            return (UInt64)m_fs.Length;
        }

        public void OnEvent()
        {
            CAsyncFileResult result;

            // At most one pending result is taken per event, and only results that have a handler
            // are dispatched.
            m_pendingList.Get(out result);

            if (result != null && result.GetHandler() != null)
            {
                result.GetHandler().HandleIoComplete(result);
            }
        }

        private FileStream m_fs;

        private UInt64 m_Position;
        private IAsyncIoOperation_Reader m_pReader;
        private IAsyncIoOperation_Writer m_pWriter;

        private volatile int m_dwRef;

        private CSwappingList<CAsyncFileResult> m_pendingList;
    }
}
