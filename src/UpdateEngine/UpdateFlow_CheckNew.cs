/*
 * Decides whether the project needs an update and which flow runs next. Run first calls
 * CheckVersion, which scans the engine's remote version list and stores the first needed version
 * newer than the local one as the engine's remote version. CheckVersion also totals the bytes
 * still to fetch and may show a size prompt. Run then routes on the stored version: a forced setup
 * goes to UpdateFlow_Execute, confirmation cases to UpdateFlow_CheckConfirm, partner-excluded
 * clients to execution with bPartnerJump, and torrent-less versions to UpdateFlow_Download. When
 * there is no new version, Run queues UpdateFlow_Callback; on failure it returns false without
 * queueing any flow.
 */
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.UpdateEngine
{

    public class UpdateFlow_CheckNew :IUpdateFlow
    {
        int m_nProject;

        public UpdateFlow_CheckNew(int project)
        {
            m_nProject = project;
        }
        public bool CanExit()
        {
            return true;
        }

        public bool Run()
        {
            TRACE.DebugLog("UpdateFlow_CheckNew running...");
            Help_Update.GetUpdateEngine().OutputLog(UpdateDef.UPDATE_MSG_CHECK_NEW_LIST);
            // CheckVersion repeats this lookup; this check only stops Run early when the project
            // number is unknown.
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (null == project)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckNew Run: project==null ,m_nProject=" + m_nProject);
                return false;
            }
            // CheckVersion returns false when there is no remote version object, or when no listed
            // version has a number above zero.
            if (CheckVersion(m_nProject) == false)
            {
                return false;
            }
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckNew Run pRemoteVer==null");
            }
            // The partner jump flag is cleared before routing, so only the partner check below can
            // set it again.
            pRemoteVer.bPartnerJump = false;
            //如果本地版本比服务器版本低，则需要更新
            if (pRemoteVer.nVersion > 0)
            {
                TRACE.TraceLn("正在更新到..." + pRemoteVer.nVersion);
                //如果是强制更新的版本，需要弹框告之，确认后进行更新
                bool bForceSetUp = Help_Update.GetUpdateEngine().GetForceSetup(pRemoteVer.nVersion);
                if (bForceSetUp)
                {
                    pRemoteVer.bPartnerJump = false;
                    Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Execute(m_nProject));
                    Help_Update.GetUpdateEngine().NextFlow();
                }
                else {
                    bool bGM = Singleton<GameIni>.Instance.GetInt("ReleaseVer", 0) == 1;
                    bool bTest = false;
                    //编辑器的无视所有-GM-Test设置一律显示提示
                    ulong totalBytes = Help_Update.GetUpdateEngine().GetTotalBytesNeedDownload();
                    // The confirm flow is chosen only when GetProjectChanger is true, ReleaseVer
                    // in GameIni equals 1 and the stored download total is above zero; every other
                    // case goes through the partner and torrent checks.
                    if (Help_Update.GetUpdateEngine().GetProjectChanger() && bGM && totalBytes > 0 && bTest == false)
                    {
                        Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_CheckConfirm(m_nProject, false));
                        Help_Update.GetUpdateEngine().NextFlow();
                    }
                    else
                    {
                        //确认分区信息
                        if (!CheckPartnerInfo(pRemoteVer))
                        {
                            pRemoteVer.bPartnerJump = true;
                            Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Execute(m_nProject));
                            Help_Update.GetUpdateEngine().NextFlow();
                            return true;
                        }
                        //如果没有种子文件，就使用http下载
                        if (pRemoteVer.strTorrentFile == string.Empty)
                        {
                            Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Download(m_nProject));
                            Help_Update.GetUpdateEngine().NextFlow();
                        }
                        else
                        {
                            // A torrent cannot be downloaded here: the update fails instead of waiting.
                            return false;
                        }
                    }
                }
                
            }
            else
            {
                Help_Update.GetUpdateEngine().OutputLog(UpdateDef.UPDATE_MSG_NO_NEW_VERSION);
                Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Callback(m_nProject));
                Help_Update.GetUpdateEngine().NextFlow();
            }
            return true;
        }
        /// <summary>
        /// Resets the stored remote version number and the engine's latest version to 0, then walks
        /// every remote version. The latest version tracks the highest nVersion seen, even for
        /// versions NeedUpdate rejects. Only needed versions above the local one count toward the
        /// download total. Example: local 5 with needed versions 6 and 7 of 10 MB each, where
        /// version 6's file is already on disk with a matching hash, gives a total of 10 MB.
        /// </summary>
        private bool CheckVersion(int nProject)
        {
            UPDATE_PROJECT info = Singleton<UpdateScheme>.Instance.GetProjectInfo(nProject);
            if (null == info)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckNew CheckVersion project==null");
            }
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckNew CheckVersion pRemoteVer==null");
                return false;
            }
            pRemoteVer.nVersion = 0;
            Help_Update.GetUpdateEngine().SetLastestVersion(0);
            // An empty District setting makes NeedUpdate reject every version that carries an
            // allow or deny district string.
            string strDistrict = Singleton<UpdateIni>.Instance.GetString("Login", "District", "");
            ulong totalFileSize = 0;

            CPath path = new CPath(info.strTempDir);
            path.normalize();
            info.strTempDir = path.str;
            // 已下载的检查和UpdateFlow_Download的下载目录相同：更新根目录+以'/'结尾的临时目录
            string strCheckDir = Singleton<UpdateScheme>.Instance.GetRootDir() + (path.str == string.Empty || path.str.EndsWith("/") ? path.str : path.str + "/");
            Dictionary<int, REMOTE_VERSION> lstVersion = Help_Update.GetUpdateEngine().GetRemoteVersionList();
            foreach (KeyValuePair<int, REMOTE_VERSION> item in lstVersion)
            {
                REMOTE_VERSION ver = item.Value;
                if (ver.nVersion > Help_Update.GetUpdateEngine().GetLastestVersion())
                {
                    Help_Update.GetUpdateEngine().SetLastestVersion((uint)ver.nVersion);
                }
                //判断该版本是否需要更新
                bool bNeedUpdate = NeedUpdate(ver, strDistrict, info.nLocalVersion);
                if (!bNeedUpdate)
                    continue;
                if (ver.nVersion > info.nLocalVersion)
                {
                    // Only the first qualifying version in the dictionary's enumeration order
                    // becomes the engine's remote version. Re-reading the stored version
                    // afterwards means later iterations test a number above zero, so that first
                    // choice is not replaced.
                    if (pRemoteVer.nVersion == 0)
                    {//取到第一个需要更新的version
                        SetUpdateInfo(ver);
                        pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
                    }

                    if (ver.strHttpResources.Count > 0)
                    {
                        //服务器下载资源的URL
                        string strName = ver.strHttpResources[0].Substring(ver.strHttpResources[0].LastIndexOf('/') + 1);

                        string strHash = Help_Update.CheckFileExist(strCheckDir, strName);
                        // A file already in the download directory whose hash equals strFileHash
                        // is not counted, so a resumed update reports only what is still missing.
                        if (!string.IsNullOrEmpty(strHash) && ver.strFileHash == strHash)
                        {
                            continue;
                        }
                    }

                    totalFileSize += (ulong)ver.nFileSize;
                }
            }
            // The total is stored in the engine here because ShowMessage and Run both read it back
            // from there.
            Help_Update.GetUpdateEngine().TotalBytesNeedDownload(totalFileSize);

            bool bTask = false;

            bool bGM = Singleton<GameIni>.Instance.GetInt("ReleaseVer", 0) == 1;
            //编辑器的无视所有-GM-Test设置一律显示提示
            if (Help_Update.GetUpdateEngine().GetProjectChanger() && !Help_Update.GetUpdateEngine().GetForceSetup(pRemoteVer.nVersion) && bGM && !bTask)
            {
                if (totalFileSize != 0)
                {
                    ShowMessage();
                }
            }
            // A latest version of 0 means the list was empty or held no positive version number;
            // this is treated as having no server version info.
            if (Help_Update.GetUpdateEngine().GetLastestVersion() == 0)
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("警告:未取得服务器版本信息!"), C_ERROR_CODE._DEFAULT_ERROR);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the filters in order and rejects on the first that fails. A non-empty allow
        /// string must contain the district as a substring, a non-empty deny string must not
        /// contain it, and a positive local version must be below the engine's force-update
        /// version. An empty district fails either district filter. Example: district "3" with
        /// allow "1,3" and an empty deny string passes the district checks.
        /// </summary>
        bool NeedUpdate(REMOTE_VERSION ver, string strDistrict, int localver)
        {
            if (ver.strDistrictAllow != string.Empty)
            {
                if (strDistrict == string.Empty || ver.strDistrictAllow.IndexOf(strDistrict) < 0)
                {
                    return false;
                }
            }

            if (ver.strDistrictNotAllow != string.Empty)
            {
                if (strDistrict == string.Empty || ver.strDistrictNotAllow.IndexOf(strDistrict) >= 0)
                {
                    return false;
                }
            }

            // A local version of 0 or less skips the force-update threshold entirely.
            if (localver > 0)
            {
                if (localver >= Help_Update.GetUpdateEngine().GetNeedForceUpdateVer())
                {
                    return false;
                }

            }

            return GetNeedUpdateBySetupType(ver);
        }
        /// <summary>
        /// UT_BOTH, which is also the default when the SetupType key is missing, resolves to
        /// UT_MINIPACK when the engine reports mini-pack info and to UT_INSTALLPACK otherwise. A
        /// version qualifies only when its nUpdateType equals the resolved type.
        /// </summary>
        bool GetNeedUpdateBySetupType(REMOTE_VERSION ver)
        {
            int nSetupType = Singleton<UpdateIni>.Instance.GetInt("Update", "SetupType", (int)EMUpdateType.UT_BOTH);

            if (nSetupType==(int)EMUpdateType.UT_BOTH)
            {
                if (!Help_Update.GetUpdateEngine().GetMinipackinfo())
                {
                    nSetupType = (int)EMUpdateType.UT_INSTALLPACK;
                }
                else {
                    nSetupType = (int)EMUpdateType.UT_MINIPACK;
                }
            }
            return ver.nUpdateType == nSetupType;
        }
        /// <summary>
        /// Uses the same allow-then-limit rule as UpdateFlow_CheckConfirm, except that a null
        /// version counts as excluded.
        /// </summary>
        bool CheckPartnerInfo(REMOTE_VERSION remoteVer)
        {
            if (remoteVer==null)
            {
                return false;
            }
            int nPartnerID = Help_Update.GetUpdateEngine().GetPartnerID();
            //有白名单要求
            for (int i = 0; i < remoteVer.nAllowPartners.Count; i++)
            {
                if (remoteVer.nAllowPartners[i] == nPartnerID)
                    return true;
            }
            //有黑名单要求
            for (int i = 0; i < remoteVer.nLimitPartners.Count; i++)
            {
                if (remoteVer.nLimitPartners[i] == nPartnerID)
                    return false;
            }
            //没有匹配的规则，返回true
            return true;
        }
        /// <summary>
        /// Replaces the engine's remote version with ver. The banner and name are copied to the
        /// engine only when non-empty, so otherwise the earlier values stay.
        /// </summary>
        void SetUpdateInfo(REMOTE_VERSION ver)
        {
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckNew SetUpdateInfo pRemoteVer==null");
            }
            Help_Update.GetUpdateEngine().SetRemoteVersion(ver);
            if (ver.strBanner != string.Empty)
            {
                Help_Update.GetUpdateEngine().SetBanner(ver.strBanner);
            }
            if (ver.strName != string.Empty)
            {
                Help_Update.GetUpdateEngine().SetProjectName(ver.strName);
            }
        }
            
        public void Release()
        {
        }
        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {
        }
        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            return false;
        }
        /// <summary>
        /// Fires a MessageUpdate event carrying an OK-type message with the formatted download
        /// size, then sets progress to 100; it does nothing when the stored total is 0.
        /// </summary>
        public void ShowMessage()
        {
            ulong totalBytes = Help_Update.GetUpdateEngine().GetTotalBytesNeedDownload();
            if (totalBytes != 0)   //找到需要更新的版本
            {
                string szSizeFormat = Help_Update.GetUpdateEngine().FormatByteValue(totalBytes);
                string szText = string.Format(Api._GT("有新版本需要更新（下载大小{0}）\n\n需要更新后才能进入游戏\n\n点击确认开始下载"), szSizeFormat);
                SUpdateMessage msg = new SUpdateMessage();
                msg.Type = EMMessageType.MBT_OK;
                msg.szMessage = szText;
                msg.szUrl = string.Empty;
                Help_Update.GetEventEngine().FireExecute(2, (byte)UltNetUpdateEvent.MessageUpdate, 0u, msg);
                Help_Update.GetUpdateEngine().SetProgress(100);
            }
        }
    }
}
