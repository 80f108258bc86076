using System;
using System.Collections.Generic;
using System.IO;
using calrivio.Common;

namespace calrivio.DownloadEngine
{
    /// <summary>
    /// One file to download. Its sources are in a CResourceManager, its ranges in a
    /// DownloadTaskSetting (the data manager the dispatchers see), and it hears its pipes through
    /// CHttpDownloadEventCenter. Everything here runs on the engine's thread.
    /// </summary>
    public class CDownloadTask : IDispatchableTask, IHttpDownloadEventHandler
    {
        private string m_strFile;
        private DownloadTaskSetting m_Setting;
        private CResourceManager m_ResourceManager;
        private FileStream m_File;
        private DownloadTaskState m_nState;
        private string m_szErrorMsg;
        // 服务器送来的全部字节，重复收到的也算
        private ulong m_nRecvBytes;

        /// <summary>
        /// strFile is the full path of the file to write.
        /// </summary>
        public CDownloadTask(string strFile)
        {
            m_strFile = strFile;
            m_Setting = new DownloadTaskSetting();
            m_Setting.SetCompeletedRanges(new range_queue());
            // 文件大小未知时，之后的所有字节都还没有下载
            range_queue undownloadRanges = new range_queue();
            undownloadRanges.Add(new range(0, ulong.MaxValue));
            m_Setting.SetUndownloadRanges(undownloadRanges);
            m_ResourceManager = new CResourceManager();
            m_File = null;
            m_nState = DownloadTaskState.enCreated;
            m_szErrorMsg = string.Empty;
            m_nRecvBytes = 0;
        }

        public IDataManager GetDataManagerPtr()
        {
            return m_Setting;
        }

        /// <summary>
        /// Adds an HTTP source; false when the task has that URL already. A started task connects it
        /// at once.
        /// </summary>
        public bool AddSource(string strUrl)
        {
            IDataResource resource = new CHttpResource(this, strUrl);
            if (!m_ResourceManager.AddResource(resource))
            {
                return false;
            }

            if (m_nState == DownloadTaskState.enStarted)
            {
                Singleton<CConnectDispatcher>.Instance.AddResource(this, resource);
            }

            return true;
        }

        /// <summary>
        /// Makes the folder, truncates the file and hands the sources to the connect dispatcher.
        /// </summary>
        public bool Start()
        {
            if (m_nState != DownloadTaskState.enCreated)
            {
                return m_nState == DownloadTaskState.enStarted;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_strFile));
                m_File = new FileStream(m_strFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception e)
            {
                Fail(string.Format("Open {0} failed: {1}", m_strFile, e.Message));
                return false;
            }

            m_nState = DownloadTaskState.enStarted;
            Singleton<CHttpDownloadEventCenter>.Instance.AddListener(this, this);
            foreach (IDataResource resource in GetResourceList())
            {
                Singleton<CConnectDispatcher>.Instance.AddResource(this, resource);
            }

            return true;
        }

        /// <summary>
        /// Lets each pipe pass on what its request has brought.
        /// </summary>
        public void Update()
        {
            foreach (IDataResource resource in GetResourceList())
            {
                List<CHttpPipe> pipeList = new List<CHttpPipe>();
                for (uint i = 0; i < resource.GetPipeCount(); ++i)
                {
                    CHttpPipe pipe = resource.GetPipePtr(i) as CHttpPipe;
                    if (pipe != null)
                    {
                        pipeList.Add(pipe);
                    }
                }

                foreach (CHttpPipe pipe in pipeList)
                {
                    if (m_nState != DownloadTaskState.enStarted)
                    {
                        return;
                    }

                    pipe.Update();
                }
            }
        }

        public CDownloadInfo GetDownloadInfo()
        {
            CDownloadInfo info = new CDownloadInfo();
            info.nState = m_nState;
            info.nTotalBytes = m_Setting.GetTotalSize();
            info.nCompleteBytes = m_Setting.GetCompeletedRanges().all_range_length();
            info.nP2SBytes = (uint)m_nRecvBytes;
            info.nP2PBytes = 0;
            info.szErrorMsg = m_szErrorMsg;
            List<IDataResource> resourceList = GetResourceList();
            info.nTotalSource = resourceList.Count;
            info.nActiveSource = 0;
            foreach (IDataResource resource in resourceList)
            {
                for (uint i = 0; i < resource.GetPipeCount(); ++i)
                {
                    if (resource.GetPipePtr(i).GetPipeState(EMPIPE_DIR.PIPE_DIR_DOWNLOAD) == EMPIPE_STATE.PIPE_STATE_TRANSFERING)
                    {
                        info.nActiveSource++;
                        break;
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Stops the transfer and closes the file; the task keeps its state. Repeatable.
        /// </summary>
        public void Stop()
        {
            Singleton<CHttpDownloadEventCenter>.Instance.RemoveListener(this, this);
            foreach (IDataResource resource in GetResourceList())
            {
                Singleton<CConnectDispatcher>.Instance.RemoveResource(this, resource);
                for (uint i = 0; i < resource.GetPipeCount(); ++i)
                {
                    resource.GetPipePtr(i).Close();
                }
            }

            CloseFile();
        }

        /// <summary>
        /// Stops the task and drops its sources.
        /// </summary>
        public void Release()
        {
            Stop();
            foreach (IDataResource resource in GetResourceList())
            {
                m_ResourceManager.DelResource(resource);
            }
        }

        /// <summary>
        /// The size is known once a response gives its length or a GET has ended: beyond it nothing
        /// is left to download.
        /// </summary>
        public void OnGetFileSize(IDispatchableTask task, ulong nFileSize)
        {
            m_Setting.SetTotalSize(nFileSize);
            range_queue undownloadRanges = new range_queue();
            undownloadRanges.Add(new range(0, nFileSize));
            undownloadRanges.Subtract(m_Setting.GetCompeletedRanges());
            m_Setting.SetUndownloadRanges(undownloadRanges);
        }

        public void OnRecvData(IDispatchableTask task, string strUrl, ulong offset, byte[] data, uint dataLen)
        {
            if (m_nState != DownloadTaskState.enStarted)
            {
                return;
            }

            m_nRecvBytes += dataLen;
            try
            {
                m_File.Position = (long)offset;
                m_File.Write(data, 0, (int)dataLen);
            }
            catch (Exception e)
            {
                Fail(string.Format("Write {0} failed: {1}", m_strFile, e.Message));
                return;
            }

            range r = new range(offset, dataLen);
            m_Setting.GetCompeletedRanges().Add(r);
            m_Setting.GetUndownloadRanges().Subtract(r);
        }

        /// <summary>
        /// A GET has ended. The task is finished once every byte is written and the file is closed.
        /// </summary>
        public void OnFileOK(IDispatchableTask task)
        {
            if (m_nState != DownloadTaskState.enStarted || !m_Setting.IsAllCompleted())
            {
                return;
            }

            string szError = CloseFile();
            Stop();
            if (szError != null)
            {
                m_szErrorMsg = szError;
                m_nState = DownloadTaskState.enFailed;
                return;
            }

            m_nState = DownloadTaskState.enFinished;
        }

        /// <summary>
        /// One source failed. The task fails when no source is left that may still bring the data.
        /// </summary>
        public void OnDownloadError(IDispatchableTask task, int nErrorCode, string szErrorMsg)
        {
            if (m_nState != DownloadTaskState.enStarted || HasLiveSource())
            {
                return;
            }

            Fail(szErrorMsg);
        }

        /// <summary>
        /// A source is live unless abandoned or all its pipes are in error with no room for another:
        /// a pipe still opening or transferring, a closed one (the retry pass reopens it) or a free
        /// pipe slot (the connect pass fills it) may still bring data.
        /// </summary>
        private bool HasLiveSource()
        {
            foreach (IDataResource resource in GetResourceList())
            {
                if (resource.IsAbandon(0))
                {
                    continue;
                }

                if (resource.GetPipeCount() < resource.GetMaxPipeAllow())
                {
                    return true;
                }

                for (uint i = 0; i < resource.GetPipeCount(); ++i)
                {
                    if (resource.GetPipePtr(i).GetPipeState(EMPIPE_DIR.PIPE_DIR_DOWNLOAD) != EMPIPE_STATE.PIPE_STATE_ERROR)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void Fail(string szErrorMsg)
        {
            m_szErrorMsg = szErrorMsg;
            Stop();
            m_nState = DownloadTaskState.enFailed;
        }

        /// <summary>
        /// Returns null, or the error of the close.
        /// </summary>
        private string CloseFile()
        {
            if (m_File == null)
            {
                return null;
            }

            try
            {
                m_File.Close();
                return null;
            }
            catch (Exception e)
            {
                return string.Format("Close {0} failed: {1}", m_strFile, e.Message);
            }
            finally
            {
                m_File = null;
            }
        }

        /// <summary>
        /// A copy of the sources, walked once: the manager's own walk shares one cursor.
        /// </summary>
        private List<IDataResource> GetResourceList()
        {
            List<IDataResource> resourceList = new List<IDataResource>();
            for (IDataResource resource = m_ResourceManager.GetFirstResource(); resource != null; resource = m_ResourceManager.GetNextResource())
            {
                resourceList.Add(resource);
            }

            return resourceList;
        }
    }
}
