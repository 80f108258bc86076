/*
 * Writes byte arrays to disk through the asynchronous file layer, replacing any existing file.
 * Each async file is released from the completion callbacks, which this class receives as the
 * IAsyncFileHandler passed to Open.
 */
using System;
using calrivio.Common;

namespace calrivio.FileSystem
{
    class FileWriter : IAsyncFileHandler
    {
        public FileWriter() { }
        ~FileWriter() { }
        /// <summary>
        /// Replaces the file with data by one asynchronous write; the completion releases the file.
        /// </summary>
        public bool SaveFile(string name, byte[] data)
        {
            // The old file is removed and its parent directory created first, so the write goes to
            // a new file starting at position 0.
            DelFile(name);
            CPath.CreateDirectoryRecursive(new CPath(name).getParentDir());

            IAsyncFile file = AsynIoFrame.CreateAsyncFile();
            if (!file.Open(name, EMOpenMode.WRITE, this))
            {
                return false;
            }
            // An empty file is complete once created; there is nothing to write.
            if (data.Length == 0)
            {
                file.Release();
                return true;
            }
            // The result only tells whether the write was started; success or failure arrives
            // later in HandleWriteSuccess or HandleWriteFailed, and both release the file.
            return file.Write(0, data, data.Length);
        }
        public bool DelFile(string name)
        {
            if (!CFile.Exists(name))
            {
                return false;
            }
            CFile.Delete(name);
            return true;
        }
        public virtual void HandleReadSuccess(IAsyncFile file, UInt64 pos, byte[] data, Int32 len, object userdata)
        {
            file.Release();

        }

        public virtual void HandleWriteSuccess(IAsyncFile file, UInt64 pos, Int32 len, object userdata)
        {
            file.Release();
        }

        public virtual void HandleReadFailed(IAsyncFile file, UInt32 err, UInt64 pos, Int32 expect_bytes, object userdata)
        {
            file.Release();
        }
        
        public virtual void HandleWriteFailed(IAsyncFile file, uint err, ulong pos, int len, object userdata)
        {
            file.Release();
        }
    }
}
