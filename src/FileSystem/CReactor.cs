/*
 * Runs one polling loop over registered event handlers, woken by a single static AutoResetEvent.
 * Register and unregister requests are queued as tasks in a swapping list, and each request
 * signals the event. HandleEvents waits up to the given time, applies queued tasks through the
 * reactor's own OnEvent, and then calls OnEvent on each registered handler in list order. Create
 * must run before any registration, because it builds both lists, and it registers the reactor
 * itself as a handler.
 */
using System.Collections.Generic;
using System.Threading;


namespace calrivio.FileSystem
{
    /// <summary>
    /// One queued change to the handler list, where type says whether handler joins or leaves.
    /// </summary>
    public class CReactorTask
    {
        public EMReactor type;
        public IEventHandler handler;
    }

    public class CReactor : Singleton<CReactor>, IReactor, IEventHandler
    {
        ~CReactor()
        {

        }

        //获取全局唯一的Fd 等待队列
        public static AutoResetEvent GetEvent()
        {
            return myResetEvent;
        }

        public bool Create()
        {
            this.m_listHandlers = new List<IEventHandler>();
            this.m_TaskList = new CSwappingList<CReactorTask>();

            RegisterEventHandler(this);

            return true;
        }

        private bool RegisterEventHandlerAux(IEventHandler handler)
        {
            m_listHandlers.Add(handler);
            return true;
        }

        private void UnRegisterEventHandlerAux(IEventHandler handler)
        {
            for (int i = 0; i < m_listHandlers.Count; ++i)
            {
                // Handlers are matched by reference.
                if (handler == m_listHandlers[i])
                {
                    m_listHandlers.RemoveAt(i);
                }
            }
        }

        public bool RegisterEventHandler(IEventHandler handler)
        {
            CReactorTask t = new CReactorTask();
            t.type = EMReactor.REGISTER;
            t.handler = handler;

            // The list itself is not touched here. The change takes effect on the next
            // HandleEvents pass, so a handler registered now is not polled before then.
            m_TaskList.Add(t);
            myResetEvent.Set();

            return true;
        }

        public void UnRegisterEventHandler(IEventHandler handler)
        {
            CReactorTask t = new CReactorTask();
            t.type = EMReactor.UNREGISTER;
            t.handler = handler;

            m_TaskList.Add(t);
            myResetEvent.Set();
        }

        public bool HandleEvents(int wait)
        {
            ///没有IO的Loop执行效率极低
            if (myResetEvent == null)
            {
                return false;
            }

            // The loop waits at most wait ms for some producer to call Set. Because the event is
            // an AutoResetEvent, several Set calls made before the wait all collapse into a single
            // wake-up.
            myResetEvent.WaitOne(wait);

            // Queued registrations join the list before the handlers are polled.
            OnEvent();

            // The reactor has been in this list since Create, so queued tasks are drained a second
            // time during this pass.
            for (int i = 0; i < m_listHandlers.Count; ++i)
            {
                IEventHandler h = m_listHandlers[i];
                h.OnEvent();
            }

            return true;
        }

        public bool HandleEventsLoop()
        {
            while (HandleEvents(0))
            {
                return false;
            }
            return true;
        }

        #region @NET PARTS
        public void OnEvent()
        {
            CReactorTask t;
            while (m_TaskList.Get(out t))
            {
                switch (t.type)
                {
                    case EMReactor.REGISTER:
                        RegisterEventHandlerAux(t.handler);
                        break;

                    case EMReactor.UNREGISTER:
                        UnRegisterEventHandlerAux(t.handler);
                        break;
                }
            }
        }
        #endregion

        private List<IEventHandler> m_listHandlers;
        private CSwappingList<CReactorTask> m_TaskList;

        /// <summary>
        /// Because the field is static, every reactor and every caller of GetEvent share one
        /// wake-up signal. It starts unsignalled.
        /// </summary>
        static private AutoResetEvent myResetEvent = new AutoResetEvent(false);
    }
}
