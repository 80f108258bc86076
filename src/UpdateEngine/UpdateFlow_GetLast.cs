/*
 * Fetches a project's remote version list over HTTP and turns it into engine state. Run looks up
 * the project, marks it current, issues the request and starts a repeating timer. HTTP callbacks
 * only buffer bytes and set a state under m_Lock, and each one is checked against the current URL.
 * OnTimer polls that state and parses a finished response with ReadVersionList. On success it
 * stops the timer, optionally queues UpdateFlow_CheckNew, advances the engine and fires the
 * callback. A failed request or unreadable list switches once to the backup URL; if that also
 * fails, the timer stops, an error is output, and the callback still fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// 取得工程的远程版本列表：先请求strRemoteUrl，失败或读不出来时请求strBackupUrl。
    /// 填好版本列表、强制安装的版本、需要强制更新的版本和下载信息后，加入UpdateFlow_CheckNew并放行。
    /// HTTP回调在线程池线程上，只把数据存下来；读列表和推进流程都在引擎的定时器里做。
    /// 列表格式（名字见UpdateDef.UPDATE_LIST_*）：
    /// &lt;version_list force_update_ver="3" download_url=""&gt;
    ///   &lt;version ver="2" change_to_ver="0" update_type="0" file_size="1024" file_hash="crc32"
    ///            block_hash="" torrent="" name="" banner="" version_info="" district_allow=""
    ///            district_not_allow="" force="0"&gt;
    ///     &lt;http url="..."/&gt; &lt;execute command="..."/&gt; &lt;allow_partner id="1"/&gt; &lt;limit_partner id="2"/&gt;
    ///   &lt;/version&gt;
    /// &lt;/version_list&gt;
    /// </summary>
    public class UpdateFlow_GetLast : IUpdateFlow, ITimerHandler, HTTP_Response_Handler
    {
        /// <summary>
        /// The state stays WAIT until a response or error arrives for the current URL, then becomes
        /// DONE or FAILED. Only the timer acts on DONE or FAILED.
        /// </summary>
        private const int REQUEST_WAIT = 0;
        private const int REQUEST_DONE = 1;
        private const int REQUEST_FAILED = 2;

        private int m_nProject;
        /// <summary>
        /// Invoked at most once, after success or after both URLs fail, because CallBack clears it
        /// before calling.
        /// </summary>
        private Action m_CallBack;
        // false: 只取列表，不检查和确认更新（CUpdateEngine.CheckNewVersion）
        private bool m_bCheckConfirm = true;
        private string m_szBackupUrl = string.Empty;
        /// <summary>
        /// Set once the backup URL is requested, so the backup is tried at most once per Run.
        /// </summary>
        private bool m_bBackup = false;

        // 以下由HTTP回调线程写，加锁访问
        private object m_Lock = new object();
        private string m_szUrl = string.Empty;
        private int m_nState = REQUEST_WAIT;
        private MemoryStream m_Content = new MemoryStream();

        public UpdateFlow_GetLast(int nProject, Action CallBack = null)
        {
            m_nProject = nProject;
            m_CallBack = CallBack;
        }

        public bool CanExit()
        {
            return true;
        }

        public bool Run()
        {
            TRACE.TraceLn("UpdateFlow_GetLast running...");
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (null == project)
            {
                Help_Update.ErrorLn("UpdateFlow_GetLast Run: project==null ,m_nProject=" + m_nProject);
                return false;
            }

            Help_Update.GetUpdateEngine().SetCurrentProject(m_nProject);
            Help_Update.GetUpdateEngine().OutputMsg(UpdateDef.UPDATE_MSG_GET_LAST);

            // Run resets the backup state, so each run starts from the primary URL.
            m_szBackupUrl = project.strBackupUrl;
            m_bBackup = false;
            // 请求失败时状态为REQUEST_FAILED，第一次定时器回调时改用备用地址
            Request(project.strRemoteUrl);
            // Timer id 0 is used throughout; Release and OnTimer remove the timer by that id.
            Help_Update.GetTimerAxis().AddTimer(this, 0, 100, "UpdateFlow_GetLast");
            return true;
        }

        public void Release()
        {
            // Clearing m_szUrl makes any late HTTP callback fail its URL check, so nothing is
            // written after release.
            Help_Update.GetTimerAxis().RemoveTimer(this, 0);
            lock (m_Lock)
            {
                m_szUrl = string.Empty;
            }
        }

        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {
            if (flag == EMUpdateFlowFlag.CheckConfirm)
            {
                m_bCheckConfirm = bState;
            }
        }

        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            if (flag == EMUpdateFlowFlag.CheckConfirm)
            {
                return m_bCheckConfirm;
            }
            return false;
        }

        public void OnTimer(TimerInfo ti)
        {
            int nState;
            byte[] content = null;
            string szUrl;
            lock (m_Lock)
            {
                nState = m_nState;
                szUrl = m_szUrl;
                // The buffer is copied under the lock so parsing can run outside it while HTTP
                // threads may still call in.
                if (nState == REQUEST_DONE)
                {
                    content = m_Content.ToArray();
                }
            }

            if (nState == REQUEST_WAIT)
            {
                return;
            }

            // A finished response that ReadVersionList rejects is handled like a failed request
            // and falls through to the backup logic.
            if (nState == REQUEST_DONE && ReadVersionList(content))
            {
                Help_Update.GetTimerAxis().RemoveTimer(this, 0);
                // With CheckConfirm off only the list is fetched; otherwise CheckNew is added
                // before NextFlow is called.
                if (m_bCheckConfirm)
                {
                    Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_CheckNew(m_nProject));
                }
                Help_Update.GetUpdateEngine().NextFlow();
                CallBack();
                return;
            }

            Help_Update.ErrorLn("UpdateFlow_GetLast failed, url=" + szUrl);
            // Example: the primary request fails and strBackupUrl is empty, so this branch is
            // skipped and the error below is output on the same tick. With a backup set, the next
            // ticks poll the backup request instead.
            if (!m_bBackup && !string.IsNullOrEmpty(m_szBackupUrl))
            {
                m_bBackup = true;
                Request(m_szBackupUrl);
                return;
            }

            // 两个地址都失败：记下错误，流程停在这里
            Help_Update.GetTimerAxis().RemoveTimer(this, 0);
            Help_Update.GetUpdateEngine().OutputErrorMsg(string.Format(UpdateDef.UPDATE_MSG_GET_LAST_ERROR, szUrl), C_ERROR_CODE._DEFAULT_ERROR);
            CallBack();
        }

        private void CallBack()
        {
            // Cleared before invoking, so a callback that re-enters this flow cannot run twice.
            Action cb = m_CallBack;
            m_CallBack = null;
            if (cb != null)
            {
                cb();
            }
        }

        private void Request(string szUrl)
        {
            lock (m_Lock)
            {
                // Setting the URL, the state and an empty buffer together means bytes or results
                // from the previous URL are ignored from here on.
                m_szUrl = szUrl;
                m_nState = REQUEST_WAIT;
                m_Content.SetLength(0);
            }

            bool bRet = false;
            try
            {
                // Exceptions from the request are logged and treated the same as a false return.
                bRet = Singleton<CHttp>.Instance.Request(EMHTTP_METHOD.EMHTTP_GET, szUrl, this);
            }
            catch (Exception e)
            {
                Help_Update.ErrorLn("UpdateFlow_GetLast Request:" + e.Message);
            }

            if (!bRet)
            {
                lock (m_Lock)
                {
                    // Failure is marked only if no redirect has switched m_szUrl in the meantime,
                    // so a newer request's state is not overwritten.
                    if (m_szUrl == szUrl)
                    {
                        m_nState = REQUEST_FAILED;
                    }
                }
            }
        }

        /// <summary>
        /// 读出列表，按版本从小到大填进GetRemoteVersionList()（UpdateFlow_CheckNew取第一个合适的）。
        /// 没有根节点时返回false；没有ver的版本被跳过
        /// </summary>
        private bool ReadVersionList(byte[] content)
        {
            // The bytes are decoded as UTF-8 and a leading BOM character is removed, because the
            // XML reader is given text rather than bytes.
            string szText = Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
            XMLNode xn = Api.GetXmlReaderByData(szText);
            if (xn == null || xn.GetNodeList(UpdateDef.UPDATE_LIST_ROOT_NAME) == null)
            {
                return false;
            }

            CUpdateEngine pEngine = Help_Update.GetUpdateEngine();
            // Node paths use '>' steps with an index, so this path addresses the first root
            // element. Attributes are reached with '@'.
            string root = UpdateDef.UPDATE_LIST_ROOT_NAME + ">0>";
            List<REMOTE_VERSION> lstVersion = new List<REMOTE_VERSION>();
            int nMaxVersion = 0;

            XMLNodeList Nodes = xn.GetNodeList(root + UpdateDef.UPDATE_LIST_VERSION_NAME);
            for (int i = 0; Nodes != null && i < Nodes.Count; ++i)
            {
                string node = root + UpdateDef.UPDATE_LIST_VERSION_NAME + ">" + i + ">";
                REMOTE_VERSION ver = new REMOTE_VERSION();
                // A version without ver is skipped entirely. Other versions are kept even if their
                // other attributes are missing.
                if (!xn.GetXmlChildAttributeInt(node + "@" + UpdateDef.UPDATE_ATTR_VERSION, ref ver.nVersion))
                {
                    Help_Update.ErrorLn("UpdateFlow_GetLast: version " + i + " miss 'ver' attribute.");
                    continue;
                }
                xn.GetXmlChildAttributeInt(node + "@" + UpdateDef.UPDATE_LIST_CHANGE_TO_VER, ref ver.nChangeToVer);
                xn.GetXmlChildAttributeInt(node + "@" + UpdateDef.UPDATE_LIST_UPDATE_TYPE, ref ver.nUpdateType);
                string szFileSize = string.Empty;
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_LIST_FILE_SIZE, ref szFileSize);
                long.TryParse(szFileSize, out ver.nFileSize);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_ATTR_NAME, ref ver.strName);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_ATTR_BANNER, ref ver.strBanner);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_ATTR_VERSIONINFO, ref ver.strVersionInfo);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_ATTR_TORRENT, ref ver.strTorrentFile);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_LIST_FILE_HASH, ref ver.strFileHash);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_LIST_BLOCK_HASH, ref ver.strBlockHash);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_ATTR_DISTRICT_ALLOW, ref ver.strDistrictAllow);
                xn.GetXmlChildAttributeString(node + "@" + UpdateDef.UPDATE_LIST_DISTRICT_NOT_ALLOW, ref ver.strDistrictNotAllow);
                ReadStrings(xn, node + UpdateDef.UPDATE_LIST_HTTP, UpdateDef.UPDATE_ATTR_URL, ver.strHttpResources);
                ReadStrings(xn, node + UpdateDef.UPDATE_LIST_EXECUTE, UpdateDef.UPDATE_ATTR_COMMAND, ver.strExecuteList);
                ReadInts(xn, node + UpdateDef.UPDATE_LIST_ALLOW_PARTNER, UpdateDef.UPDATE_LIST_ATTR_ID, ver.nAllowPartners);
                ReadInts(xn, node + UpdateDef.UPDATE_LIST_LIMIT_PARTNER, UpdateDef.UPDATE_LIST_ATTR_ID, ver.nLimitPartners);

                int nForce = 0;
                xn.GetXmlChildAttributeInt(node + "@" + UpdateDef.UPDATE_LIST_FORCE, ref nForce);
                // Force setup is recorded for each version as soon as its node is read, before the
                // remote list is replaced. Only a force value of 1 counts.
                pEngine.SetForceSetup(ver.nVersion, nForce == 1);

                lstVersion.Add(ver);
                nMaxVersion = Math.Max(nMaxVersion, ver.nVersion);
            }

            // 列表每次重建，之前的版本对象不再在表中
            lstVersion.Sort((a, b) => a.nVersion.CompareTo(b.nVersion));
            Dictionary<int, REMOTE_VERSION> lstRemote = pEngine.GetRemoteVersionList();
            lstRemote.Clear();
            // Example: versions 5, 2 and 3 in the file are inserted as 2, 3, 5. A repeated ver
            // keeps only one of its entries.
            foreach (REMOTE_VERSION ver in lstVersion)
            {
                lstRemote[ver.nVersion] = ver;
            }

            // 本地版本低于它时才更新；没有给出时为列表中最新的版本
            int nForceUpdateVer = nMaxVersion;
            // With no versions and no attribute this stays 0. When the attribute is present, it
            // replaces the maximum even if it is lower.
            xn.GetXmlChildAttributeInt(root + "@" + UpdateDef.UPDATE_LIST_FORCE_UPDATE_VER, ref nForceUpdateVer);
            pEngine.SetNeedForceUpdateVer(nForceUpdateVer);

            string szDownloadUrl = string.Empty;
            // SetDownloadinfo is called only when the attribute exists; otherwise the engine is
            // not touched here.
            if (xn.GetXmlChildAttributeString(root + "@" + UpdateDef.UPDATE_LIST_DOWNLOAD_URL, ref szDownloadUrl))
            {
                REMOTE_DOWNLOAD download = new REMOTE_DOWNLOAD();
                download.szUrl = szDownloadUrl;
                pEngine.SetDownloadinfo(download);
            }

            TRACE.TraceLn("UpdateFlow_GetLast: " + lstRemote.Count + " versions, force update version " + nForceUpdateVer);
            return true;
        }

        private static void ReadStrings(XMLNode xn, string szNode, string szAttr, List<string> lst)
        {
            XMLNodeList Nodes = xn.GetNodeList(szNode);
            for (int i = 0; Nodes != null && i < Nodes.Count; ++i)
            {
                string szValue = string.Empty;
                // Child nodes without the attribute are skipped, so the list can be shorter than
                // the node count.
                if (xn.GetXmlChildAttributeString(szNode + ">" + i + ">@" + szAttr, ref szValue))
                {
                    lst.Add(szValue);
                }
            }
        }

        private static void ReadInts(XMLNode xn, string szNode, string szAttr, List<int> lst)
        {
            XMLNodeList Nodes = xn.GetNodeList(szNode);
            for (int i = 0; Nodes != null && i < Nodes.Count; ++i)
            {
                int nValue = 0;
                // Works the same way for integer attributes: an id that fails to read is left out.
                if (xn.GetXmlChildAttributeInt(szNode + ">" + i + ">@" + szAttr, ref nValue))
                {
                    lst.Add(nValue);
                }
            }
        }

        // HTTP_Response_Handler: 线程池线程上调用，只处理当前地址的回调

        public bool OnDataStream(byte[] pData, uint dwLen, float fProgress, string url)
        {
            lock (m_Lock)
            {
                if (url == m_szUrl && m_nState == REQUEST_WAIT)
                {
                    // Data for other URLs, or arriving after the state has left WAIT, is dropped.
                    // dwLen is cast to int and sets how many bytes are copied from pData.
                    m_Content.Write(pData, 0, (int)dwLen);
                }
            }
            return true;
        }

        /// <summary>
        /// 内容已经由OnDataStream分段送来；只有没有分段时才用这里给出的内容
        /// </summary>
        public void OnResponse(byte[] pContent, uint dwLen, string url)
        {
            lock (m_Lock)
            {
                if (url != m_szUrl || m_nState != REQUEST_WAIT)
                {
                    return;
                }
                // Example: a response streamed as two chunks has already filled m_Content, so
                // pContent is not appended again. A body delivered only here is written once.
                if (m_Content.Length == 0 && pContent != null && dwLen > 0)
                {
                    m_Content.Write(pContent, 0, (int)dwLen);
                }
                // DONE is set even when no bytes arrived. The timer then decides whether the
                // content parses.
                m_nState = REQUEST_DONE;
            }
        }

        public void OnError(uint dwError, string url)
        {
            lock (m_Lock)
            {
                if (url == m_szUrl && m_nState == REQUEST_WAIT)
                {
                    // Errors for an old URL are ignored, so a failing redirect source does not
                    // fail the new request.
                    m_nState = REQUEST_FAILED;
                }
            }
        }

        public void OnLocation(string new_url, string url)
        {
            bool bCurrent;
            lock (m_Lock)
            {
                bCurrent = url == m_szUrl && m_nState == REQUEST_WAIT;
            }
            if (bCurrent)
            {
                // The redirect target replaces the current URL through Request, which is called
                // after the lock is released. A redirect does not use up the backup attempt.
                Request(new_url);
            }
        }
    }
}
