/*
 * Sets up the process-wide trace output. Constructing it creates the TRACE object, and Create
 * starts the dispatch thread and attaches an HTML log file listener in the user path.
 * AddSocketTraceListener can then attach one network listener, replacing any earlier one. Release
 * ends the dispatch thread and closes every listener still attached.
 */
using System;

namespace calrivio
{
    public class CTraceModule
    {
        private TRACE m_trace = null;
        private Boolean m_bCreate = false;
        private SocketTraceListener m_socketTraceListener = null;

        public CTraceModule()
        {
            m_trace = new TRACE();
        }

        public Boolean Create(string filename = null)
        {
            if (!m_trace.Create())
            {
                Console.WriteLine("Game::InitTrace m_trace.Create() == false");
                return false;
            }

            // 创建trace侦听器
            string strPath = Api.GetApplicationUserPath();
            // A failure to create the directory is only printed; Create goes on and hands the same
            // path to the HTML listener.
            try
            {
                if (!System.IO.Directory.Exists(strPath))
                {
                    System.IO.Directory.CreateDirectory(strPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Game::InitTrace--创建用户根目录失败！ " + ex.Message);
            }

            string log_name = "";
            string oldlog_name = "";
            // A null or empty filename selects the default names; otherwise the old-file name is
            // the given name prefixed with old, so game.html gives oldgame.html.
            if (null == filename || 0 >= filename.Length)
            {
                log_name = "log.html";
                oldlog_name = "oldlog.html";
            }
            else
            {
                log_name = filename;
                oldlog_name = String.Format("{0}{1}", "old", log_name);
            }

            HtmlTraceListener htmlTraceListener = new HtmlTraceListener();
            // The HTML listener is created at Info level. A failure is printed and the listener is
            // not attached, but Create still returns true and marks itself created.
            if (!htmlTraceListener.Create(log_name, oldlog_name, strPath, EMTraceLevel.Info))
            {
                Console.WriteLine("Game::InitTrace htmlTraceListener.Create() == false");
            }
            else
            {
                m_trace.AddListener(htmlTraceListener);
            }

            m_bCreate = true;

            return true;
        }

        public void AddSocketTraceListener(string ip, ushort nPort)
        {
            // Detaching and closing any previous socket listener first keeps at most one attached.
            RemoveSocketTraceListener();
            m_socketTraceListener = new SocketTraceListener(ip, nPort);
            if (!m_socketTraceListener.create(EMTraceLevel.Info))
            {
                Console.WriteLine("Game::InitTrace SocketTraceListener.Create() == false");
            }
            else
            {
                m_trace.AddListener(m_socketTraceListener);
            }
        }

        public void RemoveSocketTraceListener()
        {
            if (null == m_socketTraceListener)
                return;

            // The listener is taken out of the trace list before its socket is closed.
            m_trace.RemoveListener(m_socketTraceListener);
            m_socketTraceListener.Close();
            m_socketTraceListener = null;
        }

        public void Release()
        {
            // Through TRACE this ends the dispatch thread after its last pass and then closes each
            // attached listener, the HTML and socket ones included.
            m_trace.Release();
        }
    }
}
