using System;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// Every callback releases the file, so the handler owns the file once any completion arrives,
    /// whether it succeeded or failed.
    /// </summary>
    class FileWriter : IAsyncFileHandler
    {
        public FileWriter() { }
        ~FileWriter() { }
        /// <summary>
        /// Both helpers only return false and never touch the disk.
        /// </summary>
        bool SaveFile(string name, byte[] data)
        {
            return false;
        }
        bool DelFile(string name)
        {
            return false;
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
