/*
 * Fetches the chosen remote version's package over HTTP and hands over to UpdateFlow_Execute when
 * done. Run prepares the temporary directory under the update root and skips the download when the
 * package file already exists with the expected hash. Otherwise it creates and starts a task, adds
 * every HTTP resource as a source and registers a 500 ms timer. OnTimer then polls the task: it
 * turns progress into a message and a progress value, queues UpdateFlow_Execute on completion and
 * raises a yes/no retry message on failure. Release deletes any task and removes the timer.
 */
using System;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    public class UpdateFlow_Download :IUpdateFlow,ITimerHandler
    {
        int m_nProject;
        /// <summary>
        /// UInt32.MaxValue marks that no download task exists; Run and Release both test against
        /// it.
        /// </summary>
        uint m_dwTaskID;
        /// <summary>
        /// Holds the previous tick's complete byte count; in first-run mode it holds the scaled
        /// value shown to the player instead.
        /// </summary>
        ulong m_nCompleteBytes;
        ulong m_nDownloadedBytes;
        uint m_dwLastTick;
        /// <summary>
        /// True unless the AppFristRun player preference equals 1; it switches OnTimer to the
        /// staged progress scale.
        /// </summary>
        bool m_bAppFristRun;

        private void kill_process(string exename)
        {
        }
        public UpdateFlow_Download(int id)
        {
            m_nProject = id;
            m_dwTaskID = UInt32.MaxValue;
            m_nCompleteBytes = 0;
            m_dwLastTick = 0;
            m_nDownloadedBytes = 0;
            m_bAppFristRun = false;
        }

        public bool CanExit()
        {
            return true;
        }
        public bool Run()
        {
            TRACE.TraceLn("UpdateFlow_Download running...");
            m_bAppFristRun = (IniHelper.PlayerPrefGetInt("AppFristRun",0) == 1)?false:true;
            Help_Update.GetUpdateEngine().OutputMsg(UpdateDef.UPDATE_MSG_DOWNLOAD_FILES);
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (null == project)
            {
                Help_Update.ErrorLn("UpdateFlow_Download Run: project==null ,m_nProject=" + m_nProject);
                return false;
            }
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_Download Run pRemoteVer==null");
                return false;
            }
            CPath path = new CPath(project.strTempDir);
            path.normalize();
            project.strTempDir = path.str;
            // A '/' is appended to a non-empty directory so paths built below join correctly, e.g.
            // "patch" becomes "patch/"; an empty directory stays empty and files land straight in
            // the root.
            if (project.strTempDir != string.Empty && project.strTempDir[project.strTempDir.Length - 1] != '/')
            {
                project.strTempDir = project.strTempDir + "/";
            }
            if (pRemoteVer.strHttpResources.Count > 0)
            {
                string strName = pRemoteVer.strHttpResources[0].Substring(pRemoteVer.strHttpResources[0].LastIndexOf('/') + 1);
                // 和下面的下载目录相同：更新根目录+以'/'结尾的临时目录
                string strHash = Help_Update.CheckFileExist(Singleton<UpdateScheme>.Instance.GetRootDir() + project.strTempDir, strName);
                // When the package is already present with a matching hash, the download directory
                // is recorded just as it would be for a download, and execution follows at once.
                if (!string.IsNullOrEmpty(strHash) && pRemoteVer.strFileHash == strHash)
                {
                    string dir = Singleton<UpdateScheme>.Instance.GetRootDir() + project.strTempDir;
                    Singleton<UpdateScheme>.Instance.SetDownloadDir(dir);
                    Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Execute(m_nProject));
                    Help_Update.GetUpdateEngine().NextFlow();
                    return true;
                }
            }
            if (pRemoteVer.strTorrentFile == string.Empty)//没有种子文件，就使用http下载
            {
                if (pRemoteVer.strHttpResources.Count <= 0)//没有种子文件，没有http资源
                {
                    Help_Update.GetUpdateEngine().OutputLog(Api._GT("没有文件需要下载"));
                    Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Execute(m_nProject));
                    Help_Update.GetUpdateEngine().NextFlow();
                    return true;
                }
                else
                {
                    string strHttpUrl = pRemoteVer.strHttpResources[0];
                    string strLocalDir = Singleton<UpdateScheme>.Instance.GetRootDir() + project.strTempDir;
                    Singleton<UpdateScheme>.Instance.SetDownloadDir(strLocalDir);

                    // The first HTTP resource becomes the task's URL, saved into the temporary
                    // directory.
                    m_dwTaskID = Help_Update.GetDownloadEngine().CreateHttpDownloadTask(strHttpUrl, "", strLocalDir, true);

                    if (pRemoteVer.strFileHash.Length == 40)
                    {
                        string bufferHash;

                        bufferHash = Api.HexString2BinString(pRemoteVer.strFileHash, 20);
                    }
                    if (pRemoteVer.strBlockHash.Length > 0 && pRemoteVer.strBlockHash.Length % 40 == 0)
                    {
                        int nCount = pRemoteVer.strBlockHash.Length / 2;
                        string bufferHash = Api.HexString2BinString(pRemoteVer.strBlockHash, nCount);
                    }
                }
            }
            else
            {
                // Only the local torrent path is built here; no task is created, so m_dwTaskID
                // keeps its no-task value and Run fails below.
                string strTorrentFile = pRemoteVer.strTorrentFile;
                int pos = strTorrentFile.LastIndexOf('/');
                if (pos >= 0 && pos < strTorrentFile.Length)
                {
                    strTorrentFile = strTorrentFile.Substring(pos + 1);
                }
                string strLocalDir = Singleton<UpdateScheme>.Instance.GetRootDir() + project.strTempDir;
                strTorrentFile = strLocalDir + strTorrentFile;
            }
            if (m_dwTaskID != UInt32.MaxValue)
            {
                // If the task cannot start, its error text from the download info is put into the
                // download error message and Run returns false.
                if (!Help_Update.GetDownloadEngine().StartDownloadTask(m_dwTaskID))
                {
                    CDownloadInfo pInfo = Help_Update.GetDownloadEngine().GetDownloadInfo(m_dwTaskID);
                    string strInfo = string.Format(UpdateDef.UPDATE_MSG_DOWNLOAD_ERROR, pInfo.szErrorMsg);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(strInfo, C_ERROR_CODE._DEFAULT_ERROR);
                    kill_process("yzonline_update.exe");
                    return false;
                }
            }
            else
            {
                // No task could be made (a torrent, which no engine here downloads, or a URL that
                // is not http): the download fails here instead of polling nothing.
                kill_process("yzonline_update.exe");
                return false;
            }
            // Every HTTP resource, including the first, is added to the same task as an HTTP
            // source.
            for (int i = 0; i < pRemoteVer.strHttpResources.Count; i++)
            {
                Help_Update.GetDownloadEngine().AddSourceToTask(m_dwTaskID, EMSourceType.enSourceTypeHTTP, pRemoteVer.strHttpResources[i], "", 0, 0);
            }
            // The new-version flag and the 500 ms polling timer are set only after a task has
            // started.
            Help_Update.GetUpdateEngine().SetIsHaveNewVer(true);
            Help_Update.GetTimerAxis().AddTimer(this, 0, 500, "UpdateFlow_Download");
            return true;
        }
        /// <summary>
        /// Deletes the task if one exists and resets the ID, so a second call leaves the download
        /// engine alone; the timer is removed either way.
        /// </summary>
        public void Release()
        {
            if (m_dwTaskID != UInt32.MaxValue)
            {
                Help_Update.GetDownloadEngine().DeleteDownloadTask(m_dwTaskID);
                m_dwTaskID = UInt32.MaxValue;
            }
            Help_Update.GetTimerAxis().RemoveTimer(this,0);
        }
        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {
        }
        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            return false;
        }
        public void OnTimer(TimerInfo ti)
        {
            // A null download info makes the tick do nothing, and states other than started,
            // finished or failed are ignored.
            CDownloadInfo pInfo = Help_Update.GetDownloadEngine().GetDownloadInfo(m_dwTaskID);
            if (pInfo != null)
            {
                switch (pInfo.nState)
                {
                    case DownloadTaskState.enStarted:
                        {
                            // While started, a non-empty error message is logged instead of
                            // updating progress for this tick.
                            if (!string.IsNullOrEmpty(pInfo.szErrorMsg))
                            {
                                Help_Update.GetUpdateEngine().OutputLog(pInfo.szErrorMsg);
                                break;
                            }
                            string szMsg = "";
                            // The +1 avoids dividing by a zero total. For example, 500 of 1000
                            // bytes gives 50000 / 1001 = 49 percent, and 1000 of 1000 gives 99, so
                            // 100 comes only from the finished state.
                            int nPercent = (int)(pInfo.nCompleteBytes * 100 / (pInfo.nTotalBytes + 1));
                            float fDownLoadSpeed = 0;
                            {
                                if (m_nCompleteBytes != 0)
                                {
                                    fDownLoadSpeed = (float)((pInfo.nCompleteBytes - m_nCompleteBytes) * 1000 / (ulong)(Api.GetTickCount() + 1 - m_dwLastTick));//更新进度条的时间间隔为500毫秒，对应下载速度1000为秒数
                                }
                                if (m_nDownloadedBytes != 0)
                                {
                                    float fDownLoadSpeed2 = (float)(((pInfo.nP2PBytes + pInfo.nP2SBytes) - m_nDownloadedBytes) * 1000 / (ulong)(Api.GetTickCount() + 1 - m_dwLastTick));//更新进度条的时间间隔为500毫秒，对应下载速度1000为秒数
                                    fDownLoadSpeed = fDownLoadSpeed > fDownLoadSpeed2 ? fDownLoadSpeed : fDownLoadSpeed2;
                                }
                            }
                            // This tick's time and byte counts become the baseline for the next
                            // tick.
                            m_dwLastTick = (uint)Api.GetTickCount();
                            m_nCompleteBytes = pInfo.nCompleteBytes;
                            m_nDownloadedBytes = pInfo.nP2PBytes + pInfo.nP2SBytes;

                            Help_Update.GetUpdateEngine().SetDownloadedBytes(m_nCompleteBytes);
                            // On a first run the percentage is staged: 0 to 2 percent is
                            // multiplied by 30 to give 0 to 60, and anything higher maps to 60
                            // plus 0.4 of it, so 50 becomes 80. The shown byte count is then
                            // scaled to match, so a total of 1000 bytes at 80 shows 800.
                            if (m_bAppFristRun)
                            {
                                Help_Update.GetUpdateEngine().SetIsDownload(true);
                                //首次运行
                                if (nPercent <= 2)
                                {//0%～2%
                                    nPercent *= 30;
                                }
                                else
                                {//60%～100%
                                    nPercent = (int)(60 + nPercent * 0.4);
                                    if (nPercent > 100) { nPercent = 100; }
                                }
                                m_nCompleteBytes = (pInfo.nTotalBytes * (ulong)nPercent) / 100;
                            }
                            szMsg = string.Format(Api._GT("正在下载资源，请勿关闭({1}/{0})"), Help_Update.GetUpdateEngine().FormatByteValue(pInfo.nTotalBytes), Help_Update.GetUpdateEngine().FormatByteValue(m_nCompleteBytes));

                            Help_Update.GetUpdateEngine().OutputMsg(szMsg);
                            Help_Update.GetUpdateEngine().SetProgress(nPercent);//进度条的设置全部以此为准，下载暂停等情况需要调用函数开启
                        }
                        break;
                    case DownloadTaskState.enFinished:
                        {

                            // On finish, the message shows the full total and progress goes to
                            // 100. The engine's in-flight byte count is reset to 0, the finished
                            // bytes are added to its completed total, and UpdateFlow_Execute is
                            // queued.
                            Help_Update.GetUpdateEngine().SetIsDownload(false);
                            ReportDownloadStatistic(pInfo);
                            string szMsg = string.Format(Api._GT("正在下载资源，请勿关闭({1}/{0})"), Help_Update.GetUpdateEngine().FormatByteValue(pInfo.nTotalBytes), Help_Update.GetUpdateEngine().FormatByteValue(pInfo.nTotalBytes));
                            Help_Update.GetUpdateEngine().OutputMsg(szMsg);
                            Help_Update.GetUpdateEngine().SetProgress(100);
                            Help_Update.GetUpdateEngine().SetDownloadedBytes(0);
                            Help_Update.GetUpdateEngine().AddCompletedBytes(pInfo.nCompleteBytes);
                            Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Execute(m_nProject));
                            Help_Update.GetUpdateEngine().NextFlow();
                        }
                        break;
                    case DownloadTaskState.enFailed:
                        {
                            // On failure the task is deleted and the player gets a yes/no message
                            // asking for a network check and retry; no flow is queued here.
                            Help_Update.GetUpdateEngine().SetIsDownload(false);
                            Help_Update.GetDownloadEngine().DeleteDownloadTask(m_dwTaskID);
                            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
                            if (null == pRemoteVer)
                            {
                                Help_Update.ErrorLn("UpdateFlow_Execute OnTimer pRemoteVer==null");
                            }

                            string strMsg = string.Format(UpdateDef.UPDATE_MSG_DOWNLOAD_ERROR, Api._GT("\\n请检查网络连接是否正常点击确认重试"));
                            Help_Update.GetUpdateEngine().OutputErrorMsg(string.Format(UpdateDef.UPDATE_MSG_DOWNLOAD_ERROR, Api._GT(",请检查网络连接是否正常点击确认重试")), C_ERROR_CODE._DEFAULT_ERROR);

                            SUpdateMessage msg = new SUpdateMessage();
                            msg.Type = EMMessageType.MBT_YESNO;
                            msg.szMessage = strMsg;
                            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0u, msg);
                        }
                        break;
                }
            }
        }
        void ReportDownloadStatistic(CDownloadInfo pInfo)
        {
        }
    }
}
