/*
 * Keeps HTTP download tasks in a map keyed by ids from an increasing counter. A caller creates a
 * task, which fixes its save file and first source without starting it, then starts it, polls
 * GetDownloadInfo and finally deletes it. In between, the engine's timer calls Update on every
 * task, but that timer exists only after Initialize has run. Release drops every task, removes the
 * timer and stops both dispatchers.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.DownloadEngine
{
    /// <summary>
    /// HTTP download engine. It runs on the timer axis (Help_Update.GetTimerAxis()), which the host's
    /// frame step pumps: the connect dispatcher opens the sources' pipes, and this engine's timer lets
    /// every task take what its pipes have received on the HTTP pool threads.
    /// </summary>
    public class CDownloadEngine : IDownloadEngine, ITimerHandler
    {
        private enum EMTimerInfo
        {
            /// <summary>
            /// Timer id 0 and interval value 10 are given to AddTimer, and the same id is used
            /// again by RemoveTimer.
            /// </summary>
            Update_Timer = 0,
            Update_Interval = 10,
        }

        private Dictionary<uint, CDownloadTask> m_TaskMap;
        private uint m_dwNextTaskID;

        public CDownloadEngine()
        {
            m_TaskMap = new Dictionary<uint, CDownloadTask>();
            // Ids increase from 1; uint.MaxValue is kept to signal failure.
            m_dwNextTaskID = 1;
        }

        /// <summary>
        /// Starts the connect and piece dispatchers and the engine's own timer.
        /// </summary>
        public bool Initialize()
        {
            if (!Singleton<CConnectDispatcher>.Instance.Start())
            {
                return false;
            }

            if (!Singleton<CDownloadDispatcher>.Instance.Start())
            {
                return false;
            }

            // The timer is added only after both dispatchers have started, so tasks are updated
            // only while the dispatchers run.
            Help_Update.GetTimerAxis().AddTimer(this, (int)EMTimerInfo.Update_Timer, (int)EMTimerInfo.Update_Interval, "CDownloadEngine Update_Timer");
            return true;
        }

        /// <summary>
        /// Deletes every task and stops the timers Initialize started.
        /// </summary>
        public void Release()
        {
            foreach (CDownloadTask task in m_TaskMap.Values)
            {
                task.Release();
            }
            m_TaskMap.Clear();

            Help_Update.GetTimerAxis().RemoveTimer(this, (int)EMTimerInfo.Update_Timer);
            Singleton<CConnectDispatcher>.Instance.Stop();
            Singleton<CDownloadDispatcher>.Instance.Stop();
        }

        public void OnTimer(TimerInfo ti)
        {
            // Iterates a copy of the tasks, so the map can change during an update without
            // breaking the enumeration.
            foreach (CDownloadTask task in new List<CDownloadTask>(m_TaskMap.Values))
            {
                task.Update();
            }
        }

        public uint CreateHttpDownloadTask(string szUrl, string szSaveName, string szSaveDir, bool bResume = false)
        {
            if (!IsHttpUrl(szUrl))
            {
                Help_Update.ErrorLn("CDownloadEngine CreateHttpDownloadTask: not an http url: " + szUrl);
                return uint.MaxValue;
            }

            // Without a save name, the part after the last '/' is used, so "d/f.mpk" gives
            // "f.mpk"; a url ending in '/' gives "" and fails below.
            string szName = string.IsNullOrEmpty(szSaveName) ? szUrl.Substring(szUrl.LastIndexOf('/') + 1) : szSaveName;
            if (string.IsNullOrEmpty(szName))
            {
                Help_Update.ErrorLn("CDownloadEngine CreateHttpDownloadTask: no file name in " + szUrl);
                return uint.MaxValue;
            }

            // 相对目录以工作目录为起点
            CPath dir = new CPath(szSaveDir, false);
            // For example, save dir "dl\" with work dir "/w" becomes "dl/", then "/w/dl/", and the
            // file becomes "/w/dl/f.mpk"; TrimEnd avoids a doubled '/'.
            dir.normalize();
            CPath.ToggleFullPath(ref dir);
            string szFile = dir.str.TrimEnd('/') + "/" + szName;

            CDownloadTask task = new CDownloadTask(szFile);
            // The url becomes the task's first source before the id is issued; the task is not
            // started here.
            task.AddSource(szUrl);
            uint dwTaskID = m_dwNextTaskID++;
            m_TaskMap.Add(dwTaskID, task);
            return dwTaskID;
        }

        public bool StartDownloadTask(uint dwTaskID)
        {
            CDownloadTask task;
            if (!m_TaskMap.TryGetValue(dwTaskID, out task))
            {
                return false;
            }

            // Unknown ids give false; otherwise the task's own Start decides the result.
            return task.Start();
        }

        public CDownloadInfo GetDownloadInfo(uint dwTaskID)
        {
            CDownloadTask task;
            if (!m_TaskMap.TryGetValue(dwTaskID, out task))
            {
                return null;
            }

            return task.GetDownloadInfo();
        }

        public bool AddSourceToTask(uint dwTaskID, EMSourceType type, string szUrl, string szExtra, ushort wPort, uint dwFlags)
        {
            CDownloadTask task;
            if (!m_TaskMap.TryGetValue(dwTaskID, out task))
            {
                return false;
            }

            // HTTP源的地址和端口都在url里，szExtra、wPort、dwFlags不用
            if (type != EMSourceType.enSourceTypeHTTP || !IsHttpUrl(szUrl))
            {
                return false;
            }

            return task.AddSource(szUrl);
        }

        public void DeleteDownloadTask(uint dwTaskID)
        {
            CDownloadTask task;
            if (m_TaskMap.TryGetValue(dwTaskID, out task))
            {
                task.Release();
                m_TaskMap.Remove(dwTaskID);
            }
        }

        private static bool IsHttpUrl(string szUrl)
        {
            Uri uri;
            if (string.IsNullOrEmpty(szUrl) || !Uri.TryCreate(szUrl, UriKind.Absolute, out uri))
            {
                return false;
            }

            // Only absolute http or https urls pass; relative urls and other schemes such as ftp
            // are rejected.
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
    }
}
