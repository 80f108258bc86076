/*
 * Writes trace messages into an HTML log file from a background thread of its own. onTrace only
 * queues a message under a lock. The thread wakes every 20 ms, turns queued messages into colored
 * HTML lines in a string buffer, and writes that buffer to the file after more than ten lines or
 * after ten seconds with pending text. Both Create and an oversized file trigger rotation: the
 * current file becomes the old file, and the previous old file moves into a numbered backup chain.
 * Close stops the thread and then writes what is left in the buffer and the closing tags.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace calrivio
{
    public class HtmlTraceListener : TraceListener
    {
        /// <summary>
        /// Compared with m_nLogSize, which adds up string lengths in characters, not encoded bytes.
        /// </summary>
        private const ulong MAX_HTML_LOG_FILE_SIZE = 10485760;//10M
        /// <summary>
        /// Also bounds the backup chain, which runs from backup_log_1 to backup_log_10.
        /// </summary>
        private const int MAX_COUNT = 10;
        /// <summary>
        /// Milliseconds of Environment.TickCount after the last flush before pending text is
        /// written, even if fewer lines have built up.
        /// </summary>
        private const int WAIT_TICK = 10000;

        public HtmlTraceListener()
        {

        }

        private Thread m_traceThread = null;
        public Boolean m_bThreadExit = false;
        public object m_guard = null;
        /// <summary>
        /// Shared between the thread calling onTrace and the worker thread; every access locks on
        /// the queue itself.
        /// </summary>
        private Queue<STraceMsg> m_msgInList = new Queue<STraceMsg>();
        private CFile m_file = null;
        public Boolean m_bDebugLog = true;
        private int m_logCount = 0;
        private int m_curTickCount = 0;
        private ulong m_nLogSize = 0;

        private string[] m_color;
        private string m_htmlBuff;
        private string m_strFileName;
        private string m_strOldFileName;
        private string m_strFilePath;

        // 创建追踪输出，利用html文件格式
        // filename - 这个trace创建的文件名
        public bool Create(string filename, string oldfilename, string filePath, EMTraceLevel nLevel)
        {
            m_strFileName = filename;
            m_strOldFileName = oldfilename;
            m_strFilePath = filePath;
            m_nLevel = nLevel;
            // Indexed by the numeric level, so each level value used must be 0 to 4.
            m_color = new string[5];
            m_color[(int)EMTraceLevel.Trace] = "<font color=\"#000000\">";
            m_color[(int)EMTraceLevel.Emphasis] = "<font color=\"#0000FF\">";
            m_color[(int)EMTraceLevel.Warning] = "<font color=\"#FF00FF\">";
            m_color[(int)EMTraceLevel.Error] = "<font color=\"#FF0000\">";
            m_color[(int)EMTraceLevel.Info] = "<font color=\"#FF8000\">";

            InitLogFile();

            m_curTickCount = Environment.TickCount;

            m_guard = new object();

            // Thread.Start may run only once for a thread, so Create must be called only once per
            // instance.
            if (m_traceThread == null)
            {
                m_traceThread = new Thread(new ThreadStart(this.run));
                m_traceThread.IsBackground = true;
            }

            m_traceThread.Start();

            return true;
        }

        void InitLogFile()
        {
            CloseLogFile();

            try
            {
                // Paths are joined by plain concatenation, so m_strFilePath must end with a
                // directory separator.
                string fn = m_strFilePath + m_strFileName;
                string oldfn = m_strFilePath + m_strOldFileName;

                // Rotation example with MAX_COUNT 10: backup_log_10 is deleted and backup_log_9
                // moves to 10, and so on until backup_log_1 moves to 2; the old file then becomes
                // backup_log_1.
                if (CFile.Exists(oldfn))
                {
                    string fileStr_first = m_strFilePath + "backup_log_1" + ".html";

                    for (int i = MAX_COUNT; i > 1; i--)
                    {
                        string fileStr_last = m_strFilePath + "backup_log_" + i + ".html";
                        string fileStr_after = m_strFilePath + "backup_log_" + (i - 1) + ".html";

                        if (CFile.Exists(fileStr_last))
                        {
                            CFile.Delete(fileStr_last);
                        }
                        if (CFile.Exists(fileStr_after))
                        {
                            CFile.Move(fileStr_after, fileStr_last);
                        }
                    }
                    CFile.Move(oldfn, fileStr_first);
                    CFile.Delete(oldfn);
                }

                // The current file becomes the old file only after the previous old file has been
                // moved out of the way.
                if (CFile.Exists(fn))
                    CFile.Move(fn, oldfn);

                m_file = new CFile();
                m_file.Start(m_strFileName, m_strFilePath);

                m_file.WriteFile(
                    "<html>\n" +
                    "<head>\n" +
                    "<meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">\n" +
                    "<title>Html Output</title>\n" +
                    "</head>\n" +
                    "<body>\n" +
                    "<font face=\"Fixedsys\" size=\"2\" color=\"#0000FF\">\n"
                    );
            }
            catch (Exception e)
            {
                Console.WriteLine("HtmlTraceListener::Create--处理日志文件失败!!! error = " + e);
            }
        }

        void CloseLogFile()
        {
            try
            {
                if (m_file != null)
                {
                    // Buffered text is written before the closing tags, so nothing pending is lost
                    // when the file ends.
                    m_file.WriteFile(m_htmlBuff);

                    m_file.WriteFile(
                    "</font>\n" +
                    "</body>\n" +
                    "</html>"
                    );

                    m_file.Destroy();
                    m_file = null;
                }
            }
            catch { }
        }

        public void OnDestroy()
        {
            Close();
        }

        /// <summary>
        /// 关闭HTML记录信息
        /// </summary>
        public override void Close()
        {
            if (m_traceThread != null)
            {
                m_bThreadExit = true;
            }
            if (m_traceThread != null && m_traceThread.IsAlive)
            {
                // run writes what is queued once more after the flag and ends; CloseLogFile then
                // flushes whatever remains in the buffer.
                m_traceThread.Join();
            }
            CloseLogFile();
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
                // The 20 ms sleep sets how often the queue is drained.
                Thread.Sleep(20);

                STraceMsg[] pendingMsgs = null;
                lock (m_msgInList)
                {
                    // Copying and clearing under the lock means onTrace callers wait only for the
                    // copy, never for file writes.
                    pendingMsgs = m_msgInList.ToArray();
                    m_msgInList.Clear();
                }
                if (pendingMsgs != null)
                {
                    for (var i = 0; i < pendingMsgs.Length; i++)
                    {
                        traceMsg = pendingMsgs[i];
                        PopMsg(traceMsg.m_time, traceMsg.m_string, traceMsg.m_level);
                    }
                }

                // Time-based flush: a single line with nothing after it for ten seconds is written
                // once TickCount has moved more than 10000 ms past the last flush.
                if (Environment.TickCount - m_curTickCount > WAIT_TICK && (!string.IsNullOrEmpty(m_htmlBuff)))
                {
                    m_file.WriteFile(m_htmlBuff);

                    m_nLogSize += (ulong)m_htmlBuff.Length;

                    CheckFileFull();

                    m_htmlBuff = "";
                    m_logCount = 0;
                    m_curTickCount = Environment.TickCount;
                }
            }
            while (!bExit);
        }

        public void PushMsg(string szMsg, EMTraceLevel nLevel, DateTime time)
        {
            STraceMsg traceMsg = new STraceMsg();
            traceMsg.m_time = time;
            traceMsg.m_level = nLevel;
            traceMsg.m_string = szMsg;

            lock (m_msgInList)
            {
                m_msgInList.Enqueue(traceMsg);
            }
        }

        public void PopMsg(DateTime time, string msg, EMTraceLevel level)
        {
            // Each line is the level's font tag, then the time, the message and a line break.
            m_htmlBuff = m_htmlBuff + m_color[(int)level] + time.ToString("yyyy-MM-dd HH:mm:ss") + " :" + msg + "</font><br>\n";

            m_logCount++;
            // m_logCount passes MAX_COUNT on the eleventh line since the last flush, and the whole
            // buffer then goes out in one write.
            if (m_logCount > MAX_COUNT)
            {
                m_file.WriteFile(m_htmlBuff);

                m_nLogSize += (ulong)m_htmlBuff.Length;

                CheckFileFull();

                m_htmlBuff = "";
                m_logCount = 0;
                m_curTickCount = Environment.TickCount;
            }
        }

        /// <summary>
        /// Messages of every level are queued; no level comparison is made here.
        /// </summary>
        public override void onTrace(DateTime time, string msg, EMTraceLevel level)
        {
            PushMsg(msg, level, time);
        }

        private void CheckFileFull()
        {
            // After rotation the size count restarts at zero for the new file.
            if (m_nLogSize > MAX_HTML_LOG_FILE_SIZE)
            {
                InitLogFile();

                m_nLogSize = 0;
            }
        }
    };
}
