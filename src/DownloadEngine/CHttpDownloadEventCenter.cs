/*
 * Relays each download event (file size, received data, completion, error) to every handler
 * registered for the task that raised it, and implements the same handler interface, so it can be
 * handed to a task as its one receiver. Handlers attach and detach per task through AddListener
 * and RemoveListener, which edit the shared task-to-handlers map. Each event method walks a
 * snapshot of that task's handlers taken before the loop starts.
 */
using System.Collections.Generic;
using calrivio.Common;
namespace calrivio.DownloadEngine
{
    public class CHttpDownloadEventCenter : Singleton<CHttpDownloadEventCenter>, IHttpDownloadEventHandler
    {
        /// <summary>
        /// Maps each task to its handlers.
        /// </summary>
        private Dictionary<IDispatchableTask, List<IHttpDownloadEventHandler>> m_Listeners = new Dictionary<IDispatchableTask, List<IHttpDownloadEventHandler>>();

        /// <summary>
        /// A copy of the task's handlers, so a handler may remove itself while the event is passed on.
        /// </summary>
        private IHttpDownloadEventHandler[] GetListeners(IDispatchableTask task)
        {
            List<IHttpDownloadEventHandler> handlers;
            if (m_Listeners.TryGetValue(task, out handlers))
            {
                return handlers.ToArray();
            }

            // A task with no registered handlers gets an empty array, so every dispatch loop runs
            // zero times instead of failing on an unknown task.
            return new IHttpDownloadEventHandler[0];
        }

        public void OnGetFileSize(IDispatchableTask task, ulong nFileSize)
        {
            // The snapshot is fixed before the loop, so a handler added during this event gets
            // nothing until the next one, and a handler removed mid-loop still gets this event.
            foreach (IHttpDownloadEventHandler handler in GetListeners(task))
            {
                handler.OnGetFileSize(task, nFileSize);
            }
        }

        public void OnRecvData(IDispatchableTask task, string strUrl, ulong offset, byte[] data, uint dataLen)
        {
            foreach (IHttpDownloadEventHandler handler in GetListeners(task))
            {
                handler.OnRecvData(task, strUrl, offset, data, dataLen);
            }
        }

        public void OnFileOK(IDispatchableTask task)
        {
            foreach (IHttpDownloadEventHandler handler in GetListeners(task))
            {
                handler.OnFileOK(task);
            }
        }

        /// <summary>
        /// The message is logged, then passed on to the task's handlers.
        /// </summary>
        public void OnDownloadError(IDispatchableTask task, int nErrorCode, string szErrorMsg)
        {
            // The message is logged even when no handler is registered for the task.
            Help_Update.ErrorLn(szErrorMsg);
            foreach (IHttpDownloadEventHandler handler in GetListeners(task))
            {
                handler.OnDownloadError(task, nErrorCode, szErrorMsg);
            }
        }

        public void AddListener(IDispatchableTask task, IHttpDownloadEventHandler handler)
        {
            List<IHttpDownloadEventHandler> handlers;
            if (!m_Listeners.TryGetValue(task, out handlers))
            {
                // The task gets its list on its first registration.
                handlers = new List<IHttpDownloadEventHandler>();
                m_Listeners.Add(task, handlers);
            }

            // A repeated registration is ignored, so a handler gets each event once; a handler
            // added twice is gone after one RemoveListener.
            if (!handlers.Contains(handler))
            {
                handlers.Add(handler);
            }
        }

        public void RemoveListener(IDispatchableTask task, IHttpDownloadEventHandler handler)
        {
            List<IHttpDownloadEventHandler> handlers;
            if (m_Listeners.TryGetValue(task, out handlers))
            {
                // A task or handler that was never registered is simply ignored.
                handlers.Remove(handler);
                if (handlers.Count <= 0)
                {
                    // The task's entry is dropped once its last handler leaves, so no empty lists
                    // pile up; a later AddListener creates a new one.
                    m_Listeners.Remove(task);
                }
            }
        }
    }
}
