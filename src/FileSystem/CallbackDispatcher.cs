/*
 * Holds finished file-operation callbacks until DispatchCallback runs them, then gives each
 * registered worker a turn. RequestCallback adds a CallbackObject to m_ResultList.
 * DispatchCallback takes the objects out one at a time, calling Run and then Release on each, and
 * stops early once its time limit is used up. It then calls HandleCallback on every worker that is
 * still registered. A false result means work is left over and DispatchCallback should be called
 * again. The m_bNotifyed flag is only raised when the object was built with notify set to true.
 */
using System.Collections.Generic;

namespace calrivio.FileSystem
{
    public class CallbackDispatcher : Singleton<CallbackDispatcher>
    {
        /// <summary>
        /// Callbacks waiting to run; DispatchCallback drains it through Get until Get returns
        /// false.
        /// </summary>
        private CSwappingList<CallbackObject> m_ResultList;
        /// <summary>
        /// Workers with a positive handle priority sit at the front. A null entry marks a removed
        /// worker and is pruned at the end of DispatchCallback.
        /// </summary>
        private List<ICallbackWorker> m_WorkerList;
        private object m_hEventHandle;
        bool m_bEventNotify;
        /// <summary>
        /// Raised when a callback is queued or a dispatch leaves work behind, but only if
        /// m_bEventNotify is true. It is cleared at the start of each dispatch.
        /// </summary>
        bool m_bNotifyed;

        /// <summary>
        /// m_bEventNotify keeps its default of false here, so m_bNotifyed is never raised.
        /// </summary>
        public CallbackDispatcher()
        {
            m_bNotifyed = false;
            m_ResultList = new CSwappingList<CallbackObject>();
            m_WorkerList = new List<ICallbackWorker>();
        }

        public CallbackDispatcher(bool notify)
        {
            m_bEventNotify = notify;
            m_bNotifyed = false;

            m_ResultList = new CSwappingList<CallbackObject>();
            m_WorkerList = new List<ICallbackWorker>();
        }

        ~CallbackDispatcher()
        {
        }

        public object GetEventHandle()
        {
            return m_hEventHandle;
        }

        public void RequestCallback(CallbackObject context)
        {
            if (context != null)
            {
                m_ResultList.Add(context);
            }

            // This step runs even for a null context, which is not queued.
            if (m_bEventNotify == true)
            {
                if (m_bNotifyed == false)
                {
                    m_bNotifyed = true;
                }
            }
        }

        public void AddCallbackWorker(ICallbackWorker worker)
        {
            // Inserting at index 0 means a high-priority worker added later runs before one added
            // earlier. Other workers run in the order they were added.
            if (worker.GetHandlePriority() > 0)
                m_WorkerList.Insert(0, worker);
            else
                m_WorkerList.Add(worker);
        }

        public void RemoveCallbackWorker(ICallbackWorker worker)
        {
            // The slot is emptied rather than removed, so a worker may remove itself while
            // DispatchCallback walks the list; the null is dropped after that walk.
            int i = m_WorkerList.IndexOf(worker);
            if (i >= 0)
                m_WorkerList[i] = null;
        }

        public bool DispatchCallback(int timeout)
        {
            bool finished = true;
            m_bNotifyed = false;
            // The timeout uses the same units as Api.GetTickCount, and 0 means no limit.
            int tickcount = Api.GetTickCount();

            CallbackObject context = null;
            while (m_ResultList.Get(out context))
            {
                if (context == null)
                {
                    continue;
                }

                context.Run();
                context.Release();

                // Elapsed time is checked after each callback, so one slow callback always
                // finishes first. For example, with timeout 20, a start of 1000 and a reading of
                // 1025, 25 >= 20 stops the loop and the result is false.
                int dwDispatchTime = Api.GetTickCount() - tickcount;
                if (timeout != 0 && dwDispatchTime >= timeout)
                {
                    finished = false;
                    break;
                }
                
                // This applies even when timeout is 0: with more than 100 callbacks still queued
                // and 50 ticks gone, the loop stops so the workers still get their turn.
                if ((m_ResultList.Count() > 100) && (dwDispatchTime >= 50))
                {
                    finished = false;
                    break;
                }
            }

            // Null slots are recorded during the walk and removed only afterwards, so the indices
            // being walked stay valid.
            bool isnull = false;
            List<int> nullidxlist = new List<int>();
            for (int i = 0; i < m_WorkerList.Count; ++i)
            {
                ICallbackWorker worker = m_WorkerList[i];
                if (worker == null)
                {
                	isnull = true;
                    nullidxlist.Add(i);
                    continue;
                }
                
                uint size = 1;
                // Each worker is given size 1, and priority 128 if its handle priority is positive
                // or 10 otherwise.
                uint priority = (uint) (worker.GetHandlePriority() > 0 ? 128 : 10);

                if (!worker.HandleCallback(size, priority))
                {
                    finished = false;
                }
            }

            if (!finished)
            {
                // The flag was cleared at the start of this dispatch, so it is raised again for
                // unfinished work.
                if (m_bEventNotify == true)
                {
                    if (m_bNotifyed == false)
                    {
                       	m_bNotifyed = true;
                    }
                }
            }

            if (isnull)
             	for (int i = nullidxlist.Count - 1; i >=0; i--)
	            	m_WorkerList.RemoveAt(nullidxlist[i]);	
			
            return finished;
        }

    }
}
