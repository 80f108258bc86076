/*
 * Interfaces for asynchronous I/O: a device exposes a handle and creates result objects for an I/O
 * type and handler; reader and writer operations take a handler that HandleIoComplete later
 * notifies; devices and handlers are reference counted through AddRef and ReleaseRef.
 */
namespace calrivio.FileSystem
{
    public enum EMAsyncIoType
    {
        ASYN_IO_UNKOWN = 0,
        ASYN_IO_READ = 1,
        ASYN_IO_WRITE = 2,
    }

    /// <summary>
    /// 异步IO完成的接收者 (线程池线程上调用)
    /// </summary>
    public interface IAsyncIoHandler
    {
        void HandleIoComplete(IAsyncIoResult r);
        void AddRef();
    }

    public interface IAsyncIoDevice
    {
        object GetHandle();
        IAsyncIoResult CreateAsyncIoResult(EMAsyncIoType iotype = EMAsyncIoType.ASYN_IO_UNKOWN, IAsyncIoHandler handler = null);
        void AddRef();
        void ReleaseRef(bool bForce = false);
    }

    public interface IAsyncIoResult
    {
        void Release();
    }

    public interface IAsyncIoOperation_Reader
    {
        bool Read(IAsyncIoResult result, IAsyncIoHandler handler);
    }

    public interface IAsyncIoOperation_Writer
    {
        bool Write(byte[] data, int nLen, IAsyncIoHandler handler, object userdata = null);
    }
}
