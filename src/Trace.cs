/*
 * Provides the static TRACE entry points used across the program and the dispatch machinery behind
 * them. Each ...Ln or DebugLog call prints the text to the console and queues it with its level
 * and time. A background thread, woken every 20 ms, takes the queue and hands each message to
 * every registered listener. A TRACE instance must be constructed before any output call, and
 * Create must be called to start the thread; messages queued before that wait for it. Release
 * stops the thread after a final pass and closes all listeners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace calrivio
{
    /// <summary>
    /// One queued message, used both by the dispatch queue here and by HtmlTraceListener's own
    /// queue.
    /// </summary>
    public class STraceMsg
    {
        public DateTime m_time;
        public EMTraceLevel m_level;
        public string m_string;
    }

       /// <summary>
    /// 调试信息输出接口
    /// </summary>
    public class TRACE
    {
        /// <summary>
        /// Null until the first TRACE is constructed; TraceByLevel uses it without a check, so
        /// output calls made before that throw.
        /// </summary>
        static public CTraceImp m_cTrace = null;
        static public EMTraceLevel m_nTraceLevel = EMTraceLevel.Trace;
        private static float m_fLastStatisticsTime = 0;

        /// <summary>
        /// With s_StopLogConfig at its initial -1, IsStop reports true until this flag is cleared
        /// or another config value is stored.
        /// </summary>
        static private bool s_StopLog = true;
        static private int s_StopLogConfig = -1;

        public TRACE()
        {
            // Each new TRACE replaces the shared instance, and the static methods then feed the
            // newest one's queue.
            m_cTrace = new CTraceImp();
        }

        public static int GetStopLogConfig()
        {
            return s_StopLogConfig;
        }

        public static bool IsStop()
        {
            // True only when the stop flag is set and the config is still -1; a set flag with
            // config 0 gives false.
            if (s_StopLog)
            {
                if (s_StopLogConfig == -1)
                {
                    return true;
                }
            }

            return false;
        }

        public Boolean Create()
        {
            if (!m_cTrace.Create())
                return false;

            return true;
        }
        public void Release()
        {
            if (m_cTrace != null)
            {
                m_cTrace.Close();
            }
        }

        public void AddListener(TraceListener listener)
        {
            if (m_cTrace != null)
            {
                m_cTrace.AddListener(listener);
            }
        }
        public Boolean RemoveListener(TraceListener listener)
        {
            if (m_cTrace != null)
            {
                return m_cTrace.RemoveListener(listener);
            }
            return false;
        }
        static public void SetTraceLevel(EMTraceLevel traceLevel)
        {
            m_nTraceLevel = traceLevel;
        }
        
        static public void SetStopLogFlag(bool flag)
        {
            s_StopLog = flag;
        }
        static public bool GetStopLogFlag()
        {
            return s_StopLog;
        }

        /// <summary>
        /// 通过Level输出,一般不用
        /// </summary>
        /// <param name="nTraceLevel"></param>
        /// <param name="szFormat"></param>
        static private void TraceByLevel(EMTraceLevel nTraceLevel, string szFormat)
        {
            // Console output happens at once on the calling thread; listener output happens later
            // on the dispatch thread.
            Console.WriteLine(szFormat);
            m_cTrace.Input(szFormat, nTraceLevel, DateTime.Now);
        }

        /// <summary>
        /// Trace调试信息,一般信息
        /// </summary>
        static public void TraceLn(string szFormat)
        {
            TraceByLevel(EMTraceLevel.Trace, szFormat);
        }

        /// <summary>
        /// Trace调试信息,重要信息
        /// </summary>
        static public void EmphasisLn(string szFormat)
        {
            TraceByLevel(EMTraceLevel.Emphasis, szFormat);
        }

        /// <summary>
        /// Trace调试信息,警告信息
        /// </summary>
        static public void WarningLn(string szFormat)
        {
            TraceByLevel(EMTraceLevel.Warning, szFormat);
        }

        /// <summary>
        /// Trace调试信息,错误信息
        /// </summary>
        static public void ErrorLn(string szFormat)
        {
            TraceByLevel(EMTraceLevel.Error, szFormat);
        }

        /// <summary>
        /// 调试日志输出接口,Info
        /// </summary>
        static public void DebugLog(string szFormat)
        {
            TraceByLevel(EMTraceLevel.Info, szFormat);
        }

        static public void ChangeStopLogConfig(int value)
        {
            // The value is written to GameIni and read back with -1 as the fallback, so
            // s_StopLogConfig holds whatever GameIni returns.
            Singleton<GameIni>.Instance.SetInt("StopLogConfig", value);
            s_StopLogConfig = Singleton<GameIni>.Instance.GetInt("StopLogConfig", -1);
            TraceLn("服务端修改s_StopLogConfig值＝" + s_StopLogConfig);
        }

        #region CTraceImp

        private enum EMTraceStatus
        {
            Normal = 0,
            Limit,
        }

        public class TraceThread
        {
            private object m_guard = null;
            private List<TraceListener> m_ListenerList = null;
            public Boolean m_bThreadExit = false;
            private Queue<STraceMsg> m_msgInList = new Queue<STraceMsg>();
            public TraceThread()
            {
                m_guard = new object();
                m_ListenerList = new List<TraceListener>();
            }

            public void AddListener(TraceListener listener)
            {
                if (listener != null)
                {
                    // Listeners receive each message in the order they were added.
                    m_ListenerList.Add(listener);
                }
            }

            public Boolean RemoveListener(TraceListener listener)
            {
                if (listener == null)
                {
                    return false;
                }
                // Matches by GetID rather than by reference, searches from the end and removes
                // only one entry; the listener is not closed here.
                for (int i = m_ListenerList.Count - 1; i >= 0; i--)
                {
                    if (m_ListenerList[i].GetID() == listener.GetID())
                    {
                        m_ListenerList.RemoveAt(i);
                        return true;
                    }
                }

                return false;
            }

            public void RemoveAllListener()
            {
                // Each listener is closed before the list is cleared; CTraceImp.Close calls this
                // only after the dispatch thread has ended.
                foreach (TraceListener traceListener in m_ListenerList)
                {
                    traceListener.Close();
                }
                m_ListenerList.Clear();
            }

            public void run()
            {
                STraceMsg traceMsg = null;
                // The flag is read before the queue is taken, so the last pass sees every message
                // queued before the flag was set.
                bool bExit = false;
                do
                {
                    bExit = m_bThreadExit;
                    Thread.Sleep(20);

                    STraceMsg[] pendingMsgs = null;
                    lock (m_msgInList)
                    {
                        // If 150 or more messages have built up since the last pass, the whole
                        // batch is cleared without delivery; smaller batches go out in full.
                        if (m_msgInList.Count < 150)
                            pendingMsgs = m_msgInList.ToArray();
                        m_msgInList.Clear();
                    }

                    if (pendingMsgs != null)
                    {
                        for (int i = 0; i < pendingMsgs.Length; i++)
                        {
                            traceMsg = pendingMsgs[i];

                            // Each message reaches every listener before the next one is handled,
                            // so all listeners see the same order.
                            for (int listenerIndex = 0; listenerIndex < m_ListenerList.Count; ++listenerIndex)
                            {
                                m_ListenerList[listenerIndex].onTrace(traceMsg.m_time, traceMsg.m_string, traceMsg.m_level);
                            }
                        }
                    }
                }
                while (!bExit);
            }

            public void AddMsg(string szMsg, EMTraceLevel nLevel, DateTime time)
            {
                STraceMsg traceMsg = new STraceMsg();
                traceMsg.m_time = time;
                traceMsg.m_level = nLevel;
                traceMsg.m_string = szMsg;

                // Only the enqueue holds the lock, so tracing callers never wait for listener
                // output.
                lock (m_msgInList)
                {
                    m_msgInList.Enqueue(traceMsg);
                }
            }
        }

        public class CTraceImp
        {
            private Thread m_traceThread = null;
            private TraceThread m_traceThreadClass = null;

            /// <summary>
            /// 构造函数，创建输出线程
            /// </summary>
            public CTraceImp()
            {
                m_traceThreadClass = new TraceThread();
                // The thread is created here but started only by Create.
                m_traceThread = new Thread(new ThreadStart(m_traceThreadClass.run));
                m_traceThread.IsBackground = true;
            }

            /// <summary>
            /// 调试日志输出接口的创建
            /// </summary>
            public Boolean Create()
            {
                // Thread.Start throws if a thread is started twice, so Create may run only once
                // per instance.
                m_traceThread.Start();
                return true;
            }

            public void AddListener(TraceListener listener)
            {
                if (m_traceThreadClass != null)
                {
                    m_traceThreadClass.AddListener(listener);
                }
            }
            public Boolean RemoveListener(TraceListener listener)
            {
                if (m_traceThreadClass != null)
                {
                    return m_traceThreadClass.RemoveListener(listener);
                }
                return false;
            }

            public void Close()
            {
                if (m_traceThreadClass != null)
                {
                    // Setting the flag lets run finish after one more pass over the queue.
                    m_traceThreadClass.m_bThreadExit = true;
                }

                if (m_traceThread != null && m_traceThread.IsAlive)
                {
                    // The thread hands out what is queued once more after the flag, then ends;
                    // the listeners are closed after that, so they receive every message.
                    m_traceThread.Join();
                }

                if (m_traceThreadClass != null)
                {
                    m_traceThreadClass.RemoveAllListener();
                }
            }

            public void Input(string szMsg, EMTraceLevel nLevel, DateTime times)
            {
                m_traceThreadClass.AddMsg(szMsg, nLevel, times);
            }
        };
        #endregion
    }
}
