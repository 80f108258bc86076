/*
 * Defines the base listener that the trace dispatcher calls, plus a listener that writes to the
 * console. Each listener takes a numeric ID from a static counter when constructed, and
 * TraceThread.RemoveListener finds listeners by that ID. Subclasses override the empty onTrace and
 * Close hooks and use the level threshold to filter.
 */
using System;
using System.Net.Sockets;


namespace calrivio
{
    public class TraceListener
    {
        protected static int m_nNo = 0;

        protected EMTraceLevel m_nLevel = EMTraceLevel.Trace;

        protected int m_id = 0;

        public TraceListener()
        {
            // The counter is shared by all subclasses, so the first listener gets ID 1, the next
            // 2, and so on.
            m_nNo++;
            m_id = m_nNo;
        }

        public void setTraceLevel(EMTraceLevel lvl)
        {
            m_nLevel = lvl;
        }

        public EMTraceLevel getTraceLevel()
        {
            return m_nLevel;
        }

        public virtual void onTrace(DateTime time, string msg, EMTraceLevel level)
        {
        }

        public virtual void Close()
        {
        }

        public virtual void SetDebugLog(bool isShowDebugLog)
        {
        }

        public int GetID()
        {
            return m_id;
        }
    }

    public class ConsoleTraceListener : TraceListener
    {
        public ConsoleTraceListener()
        {

        }
        public Boolean Create(EMTraceLevel nLevel = EMTraceLevel.Trace)
        {
            m_nLevel = nLevel;
            return true;
        }

        public override void Close()
        {
        }

        public override void onTrace(DateTime time, string msg, EMTraceLevel level)
        {
            // Drops messages whose numeric level is below m_nLevel.
            if (level < m_nLevel)
                return;
            // HH:mm.ss gives hour, minute and seconds, for example 09:41.07.
            string content = time.ToString("HH:mm.ss") + "  " + msg;

            Console.WriteLine(content);
        }
    };
}
