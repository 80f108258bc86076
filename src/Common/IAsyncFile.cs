/*
 * Declares the async file contract: a file is opened with a mode and a handler, and Read and Write
 * queue work by byte position. Each result comes back through the handler's success or failure
 * method, together with the userdata passed to the call.
 */
using System;

namespace calrivio.Common
{
    /// <summary>
    /// 打开方式; READ/WRITE 与 EM_ASYNC_OPEN_* 是同一组值
    /// </summary>
    [Flags]
    public enum EMOpenMode
    {
        /// <summary>
        /// These are flags, so READ | WRITE requests both.
        /// </summary>
        READ = 1,
        WRITE = 2,
        EM_ASYNC_OPEN_READ = READ,
        EM_ASYNC_OPEN_WRITE = WRITE,
    }

    /// <summary>
    /// 一个打开的异步文件; Read/Write 的结果在主线程 DispatchCallback 时交给 IAsyncFileHandler
    /// </summary>
    public interface IAsyncFile
    {
        bool Open(string path, EMOpenMode mode, IAsyncFileHandler handler);
        string GetName();
        UInt64 Size();
        bool Read(UInt64 pos, Int32 expect_bytes, object userdata = null);
        bool Write(UInt64 pos, byte[] data, int len, object userdata = null);
        void Release();
    }

    public interface IAsyncFileHandler
    {
        void HandleReadSuccess(IAsyncFile file, UInt64 pos, byte[] data, Int32 len, object userdata);
        void HandleWriteSuccess(IAsyncFile file, UInt64 pos, Int32 len, object userdata);
        void HandleReadFailed(IAsyncFile file, UInt32 err, UInt64 pos, Int32 expect_bytes, object userdata);
        void HandleWriteFailed(IAsyncFile file, UInt32 err, UInt64 pos, Int32 len, object userdata);
    }
}
