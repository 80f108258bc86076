using System.Collections.Generic;
using calrivio.Common;
namespace calrivio.DownloadEngine
{
    /// <summary>
    /// Singleton gives one shared receiver for the events of every download task.
    /// </summary>
    public class CHttpDownloadEventCenter : Singleton<CHttpDownloadEventCenter>, IHttpDownloadEventHandler
    {
        /// <summary>
        /// Maps each task to its handlers; it is never assigned here, so it stays null.
        /// </summary>
        private Dictionary<IDispatchableTask, List<IHttpDownloadEventHandler>> m_Listeners;

        public void OnGetFileSize(IDispatchableTask task, ulong nFileSize)
        {

        }

        public void OnRecvData(IDispatchableTask task, string strUrl, ulong offset, byte[] data, uint dataLen)
        {

        }

        public void OnFileOK(IDispatchableTask task)
        {

        }

        /// <summary>
        /// Only the message is logged; the task and error code are dropped.
        /// </summary>
        public void OnDownloadError(IDispatchableTask task, int nErrorCode, string szErrorMsg)
        {
            Help_Update.ErrorLn(szErrorMsg);
        }

        public void AddListener(IDispatchableTask task, IHttpDownloadEventHandler handler)
        { 

        }

        public void RemoveListener(IDispatchableTask task, IHttpDownloadEventHandler handler)
        { 

        }
    }
}
