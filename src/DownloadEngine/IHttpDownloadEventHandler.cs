/*
 * Events a task receives from its HTTP pipes. CHttpPipe reports the file size, data, the end of a
 * GET and errors through CHttpDownloadEventCenter, where CDownloadTask registers itself on Start.
 */
namespace calrivio.DownloadEngine
{
    /// <summary>
    /// HTTP管道报告的下载事件，都在驱动定时器的线程上到来
    /// </summary>
    public interface IHttpDownloadEventHandler
    {
        void OnGetFileSize( IDispatchableTask task, ulong nFileSize );

        void OnRecvData( IDispatchableTask task, string strUrl, ulong offset, byte[] data, uint dataLen );

        void OnFileOK( IDispatchableTask task );

        void OnDownloadError( IDispatchableTask task, int nErrorCode, string szErrorMsg );
    }
}
