/*
 * Keeps recent trace texts in an in-memory list, dropping the oldest once the list is full. Level
 * and time are not stored.
 */
using System;
using System.Net.Sockets;

using System.Collections.Generic;

namespace calrivio
{
    public class ScreenTraceListener : TraceListener
    {
        List<string> mLines = new List<string>();

        public bool bShow = false;


        public ScreenTraceListener()
        {

        }
        public override void onTrace(DateTime time, string msg, EMTraceLevel level)
        {
            PushMsg(msg);
        }

        /// <summary>
        /// Joins the arguments' ToString results with ", ", so PushMsg("a", 3) stores "a, 3";
        /// onTrace passes only the message text.
        /// </summary>
        public void PushMsg(params object[] objs)
        {
            string msg = "";
            for (int i = 0; i < objs.Length; ++i)
            {
                if (i == 0)
                {
                    msg += objs[i].ToString();
                }
                else
                {
                    msg += ", " + objs[i].ToString();
                }
            }

            // The check runs before the add, so with 1001 lines one is removed and one added; the
            // list stays at most 1001 long.
            if (mLines.Count > 1000)
            {
                mLines.RemoveAt(0);
            }

            mLines.Add(msg);
        }

        public Boolean Create(EMTraceLevel nLevel = EMTraceLevel.Trace)
        {
            m_nLevel = nLevel;
            return true;
        }
    };
}
