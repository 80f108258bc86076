using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// CFileEngine 的一个查找路径: 磁盘目录 (CStdFileSystem) 或包 (CPkgFileSystem)
    /// </summary>
    interface IFileSystem
    {
        bool Request(string streamName, IAsyncStreamSink sink, object userdata, uint priority);
        bool Open(string streamSysPath);
        bool Find(string streamName);
        CStream Get(string streamName);
        void Release();
    }
}
