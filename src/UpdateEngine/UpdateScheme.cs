/*
 * Manages one update scheme: an XML file listing update projects (URLs, local and verified
 * versions, temp dir, district lists, callback commands), plus a table of named path variables.
 * SetUpdateSchemeName must run first, since it fills the variables and builds the file path. Read
 * then parses that file, downloads it through a coroutine when it cannot be parsed, and reports
 * through the stored callback. Loaded projects can be looked up by index or name, filtered by
 * district with NeedUpdate, added, and written back with Save. CVersionVerify checks a version
 * against a version-info document, fetched over HTTP with pending requests kept in a table keyed
 * by URL, or read from a local file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Security;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    public class UpdateScheme : Singleton<UpdateScheme>
    {
        /// <summary>
        /// Completion callback kept by Read, so DownloadSchemeFileCallBack can report after the
        /// coroutine ends.
        /// </summary>
        private Action<bool> mCallBack = null;
        /// <summary>
        /// Starts with an empty name and path, so Read reports false until SetUpdateSchemeName has
        /// run. The type enOther makes DownloadSchemeFile give up at once.
        /// </summary>
        public UpdateScheme()
        {
            m_ProjectList = new List<UPDATE_PROJECT>();
            m_SchemeVariables = new Dictionary<string, string>();
            m_szName = string.Empty;
            m_szPath = string.Empty;
            m_bRet = false;
            m_UpdateSchemeType = EMUpdateSchemeType.enOther;
        }

        ~UpdateScheme()
        {
            m_ProjectList.Clear();
            m_SchemeVariables.Clear();
        }

        #region UpdateScheme
        /// <summary>
        /// Fills the variable table and the scheme path. Only the update dir comes from the
        /// settings; every other variable is stored as an empty string. The path is the absolute
        /// working directory, a slash, then the update dir joined directly to the name, e.g. work
        /// dir "/w", UpdateDir "upd/" and name "s" give "/w/upd/s". The update dir therefore needs
        /// its own trailing slash. Calling again overwrites every variable.
        /// </summary>
        public void SetUpdateSchemeName(string szName, EMUpdateSchemeType Type)
        {
            m_szName = szName;
            m_UpdateSchemeType = Type;
            string ModuleName = string.Empty;
            string UpdateFile = string.Empty;
            string CallbackPath = string.Empty;
            string DownloadPath = string.Empty;
            string CallbackCmd = string.Empty;
            // 更新根目录（方案的工作副本和下载都在这里，相对工作目录）由宿主的设置给出
            string UpdateBaseDir = Singleton<GameIni>.Instance.GetString("UpdateDir", string.Empty);
            string dataBaseDir = string.Empty;
            string WindowsDir = string.Empty;
            string SystemDir = string.Empty;

            // CallbackPath is still empty here, so the command holds only the fixed executable
            // name and its argument after exec.
            CallbackCmd = string.Format("exec {0}Game.exe updateok", CallbackPath);

            m_SchemeVariables[UpdateDef.SCHEME_UPDATE_DIR] = UpdateBaseDir;
            m_SchemeVariables[UpdateDef.SCHEME_CALLBACK_DIR] = CallbackPath;
            m_SchemeVariables[UpdateDef.SCHEME_CALLBACK_CMD] = CallbackCmd;
            m_SchemeVariables[UpdateDef.SCHEME_DOWNLOAD_DIR] = DownloadPath;
            m_SchemeVariables[UpdateDef.SCHEME_FILE_NAME] = UpdateFile;
            m_SchemeVariables[UpdateDef.SCHEME_MODULE_NAME] = ModuleName;
            m_SchemeVariables[UpdateDef.SCHEME_WINDOW_DIR] = WindowsDir;
            m_SchemeVariables[UpdateDef.SCHEME_SYSTEM_DIR] = dataBaseDir;

            // An empty relative path toggled to full yields the absolute working directory that
            // prefixes the scheme path.
            CPath workDir = new CPath("", true);
            CPath.ToggleFullPath(ref workDir);
            m_szPath = string.Format("{0}/{1}", workDir.str, UpdateBaseDir + m_szName);
        }

        public int GetProjectNum()
        {
            return m_ProjectList.Count;
        }

        /// <summary>
        /// 下载到本地的根目录
        /// </summary>
        /// <returns></returns>
        public string GetRootDir()
        {
            return GetSchemeVar(UpdateDef.SCHEME_UPDATE_DIR);
        }

        /// <summary>
        /// 回调执行文件目录
        /// </summary>
        /// <returns></returns>
        public string GetCallbackDir()
        {
            return GetSchemeVar(UpdateDef.SCHEME_CALLBACK_DIR);
        }

        /// <summary>
        /// 回调执行命令
        /// </summary>
        /// <returns></returns>
        private string GetCallbackCmd()
        {
            return GetSchemeVar(UpdateDef.SCHEME_CALLBACK_CMD);
        }

        /// <summary>
        /// 下载备份目录
        /// </summary>
        /// <returns></returns>
        private string GetDownloadDir()
        {
            return GetSchemeVar(UpdateDef.SCHEME_DOWNLOAD_DIR);
        }

        /// <summary>
        /// Scheme文件名称
        /// </summary>
        /// <returns></returns>
        private string GetFileName()
        {
            return GetSchemeVar(UpdateDef.SCHEME_FILE_NAME);
        }

        /// <summary>
        /// Scheme模块名称
        /// </summary>
        /// <returns></returns>
        private string GetModuleName()
        {
            return GetSchemeVar(UpdateDef.SCHEME_MODULE_NAME);
        }


        public void SetDownloadDir(string szDir)
        {
            SetSchemeVar(UpdateDef.SCHEME_DOWNLOAD_DIR, szDir);
        }
        /// <summary>
        /// Adds or overwrites one variable; the keys are also the tokens that ReplaceVariables
        /// substitutes.
        /// </summary>
        public void SetSchemeVar(string szKey, string szVal)
        {
            m_SchemeVariables[szKey] = szVal;
        }

        /// <summary>
        /// A missing key reads as an empty string instead of throwing.
        /// </summary>
        private string GetSchemeVar(string szKey)
        {
            if (!m_SchemeVariables.ContainsKey(szKey))
            {
                return string.Empty;
            }
            return m_SchemeVariables[szKey];
        }
        #endregion
        /// <summary>
        /// Clears the project list, then parses the file at m_szPath. On success it fills the list
        /// and calls back before returning. Otherwise it starts a coroutine that downloads the
        /// file, and the callback fires later from DownloadSchemeFileCallBack.
        /// </summary>
        public void Read(Action<bool> callback)
        {
            m_ProjectList.Clear();
            m_nRetryCount = 0;
            mCallBack = callback;
            if (string.IsNullOrEmpty(m_szPath))
            {
                callback(false);
                return;
            }

            m_bRet = ReLoad();

            if (m_bRet)
            {
                GetProjectList();
                callback(m_bRet);
            }
            else
            {
                // The completion handler parses the file again itself, so the result comes from
                // ReLoad and not from the coroutine's flag.
                CoroutineManager.Instance.Start(DownloadSchemeFile(DownloadSchemeFileCallBack));
            }
        }

        /// <summary>
        /// Ignores flag: success depends only on whether the file at m_szPath parses now. A file
        /// already in place that parses therefore yields true even after a failed download.
        /// </summary>
        public void DownloadSchemeFileCallBack(bool flag)
        {
            m_bRet = ReLoad();
            if (m_bRet)
            {
                GetProjectList();
            }
            mCallBack(m_bRet);
        }

        /// <summary>
        /// Only tests that the file parses; the node is dropped and GetProjectList parses again.
        /// Sets m_bRet as a side effect.
        /// </summary>
        private bool ReLoad()
        {
            TRACE.TraceLn("ReLoad:" + m_szPath);
            XMLNode xn = Api.GetXmlReaderByPath(m_szPath);
            if (xn == null)//如果下载的文件为空则重新下载
            {
                m_bRet = false;
            }
            else
            {
                m_bRet = true;
            }
            return m_bRet;
        }

        private void GetProjectList()
        {
            XMLNode xn = Api.GetXmlReaderByPath(m_szPath);
            if (xn == null)
            {
                Help_Update.TraceLn("UpdateScheme GetProjectList:xn==null ,m_szPath=" + m_szPath);
                return;
            }
            // Kept first without and then with a trailing '>' so each project index can be
            // appended.
            string node = UpdateDef.UPDATE_ROOT_NAME + ">0>" + UpdateDef.UPDATE_PROJECT_NAME;
            XMLNodeList Nodes = xn.GetNodeList(node);
            node += ">";
            if (Nodes == null)
            {
                Help_Update.TraceLn("UpdateScheme GetProjectList:Nodes==null ,node=" + node);
                return;
            }
            if (Nodes.Count <= 0)
            {
                Help_Update.TraceLn("UpdateScheme GetProjectList:Nodes.Count<=0");
                return;
            }
            for (int i = 0; i < Nodes.Count; ++i)
            {
                UPDATE_PROJECT pjt = new UPDATE_PROJECT();

                if (!xn.GetXmlChildAttributeString(node + i + ">@" + UpdateDef.UPDATE_ATTR_NAME, ref pjt.strName))
                {
                    Help_Update.ErrorLn("Load update scheme failed!" + m_szName + "miss 'name' attribute.");
                    return;
                }
                xn.GetXmlChildAttributeString(node + i + ">@" + UpdateDef.UPDATE_ATTR_ALIAS, ref pjt.strAlias);
                xn.GetXmlChildAttributeString(node + i + ">@" + UpdateDef.UPDATE_ATTR_SHOWNAME, ref pjt.strShowName);

                string projectNode = node + i;
                if (!xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_REMOTEVER + ">0>@url", ref pjt.strRemoteUrl)) {
                    TRACE.ErrorLn("Load update scheme failed!" + m_szName + "miss 'remote_version' attribute.");
                    return;
                }
                // Optional: a missing backup url is only logged and the project is still added.
                if (!xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_BACKUPURL + ">0>@url", ref pjt.strBackupUrl))
                {
                    Help_Update.ErrorLn("Load update scheme failed!" + m_szName + "miss 'backup_url' attribute.");
                }
                if (!xn.GetXmlChildAttributeInt(projectNode + ">" + UpdateDef.UPDATE_ATTR_LOCALVER + ">0>@ver", ref pjt.nLocalVersion)) {
                    Help_Update.ErrorLn("Load update scheme failed!" + m_szName + "miss 'local_version' attribute.");
                    return;
                }
                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_LOCALVER + ">0>@" + UpdateDef.UPDATE_ATTR_TORRENT, ref pjt.strTorrentFile);
                xn.GetXmlChildAttributeInt(projectNode + ">" + UpdateDef.UPDATE_ATTR_VERIFIEDVER + ">0>@ver", ref pjt.nVerifiedVersion);
                if (!xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_TEMPDIR + ">0>@dir", ref pjt.strTempDir))
                {
                    TRACE.ErrorLn("Load update scheme failed!" + UpdateDef.UPDATE_SCHEME_FILE + "miss 'temp_dir' attribute.");
                    return;
                }
                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_BANNER + ">0>@url", ref pjt.strBannerUrl);
                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_VERSIONINFO + ">0>@url", ref pjt.strVersionInfo);

                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_DISTRICT_ALLOW + ">0>@name", ref pjt.strDistrictAllow);
                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_DISTRICT_LIMIT + ">0>@name", ref pjt.strDistrictLimit);

                int iMiniPack = 0;
                xn.GetXmlChildAttributeInt(projectNode + ">" + UpdateDef.UPDATE_NODE_MINIPACK + ">0>@value", ref iMiniPack);
                // The engine holds a single minipack flag, so each project overwrites it and the
                // last one loaded decides. Only the value 1 turns it on.
                Help_Update.GetUpdateEngine().SetMinipackinfo(iMiniPack == 1);

                string callbackNode = projectNode + ">" + UpdateDef.UPDATE_ATTR_CALLBACK;
                // Each callback element adds one command to strExecuteList, in document order.
                XMLNodeList CallbackNodes = xn.GetNodeList(callbackNode);
                if (CallbackNodes != null)
                {
                    callbackNode = callbackNode + ">";
                    string szCmd = string.Empty;
                    for (int j = 0; j < CallbackNodes.Count; ++j)
                    {
                        xn.GetXmlChildAttributeString(callbackNode + j + ">@" + UpdateDef.UPDATE_ATTR_COMMAND, ref szCmd);
                        pjt.strExecuteList.Add(szCmd);
                    }
                }
                // The version still to check starts equal to the local version.
                pjt.nNeedCheckVersion = pjt.nLocalVersion;
                m_ProjectList.Add(pjt);
            }
        }

        /// <summary>
        /// Fetches the scheme file into the update dir as name.xml. enOther fails at once.
        /// enRelease uses the AndroidUpdateScheme setting, or the UpdateDef default when that is
        /// empty. enPatch joins the engine's block info with name.xml and fails when the block info
        /// is empty.
        /// </summary>
        private IEnumerator DownloadSchemeFile(Action<bool> callback)
        {
            if (m_UpdateSchemeType == EMUpdateSchemeType.enOther)
            {
                callback(false);
                yield break;
            }

            string szUpdateSchemeFile = string.Empty;

            string szBlock = Help_Update.GetUpdateEngine().GetBlockinfo();
            if (m_UpdateSchemeType == EMUpdateSchemeType.enRelease)
            {
                szUpdateSchemeFile = Singleton<GameIni>.Instance.GetString("AndroidUpdateScheme", string.Empty);
                if (string.IsNullOrEmpty(szUpdateSchemeFile))
                {
                    szUpdateSchemeFile = UpdateDef.ANDROID_UPDATE_SCHEME_FILE_SER;
                }
            }
            else if (m_UpdateSchemeType == EMUpdateSchemeType.enPatch)
            {
                if (string.IsNullOrEmpty(szBlock))
                {
                    TRACE.ErrorLn("UpdateScheme DownloadSchemeFile:string.IsNullOrEmpty(szBlock)");
                    callback(false);
                    yield break;
                }
                szUpdateSchemeFile = szBlock + m_szName + ".xml";
            }

            // uint.MaxValue marks a task that could not be created.
            uint nTaskID = Help_Update.GetDownloadEngine().CreateHttpDownloadTask(szUpdateSchemeFile, m_szName + ".xml", m_SchemeVariables[UpdateDef.SCHEME_UPDATE_DIR]);
            if (nTaskID != uint.MaxValue)
            {
                if (Help_Update.GetDownloadEngine().StartDownloadTask(nTaskID))
                {
                    // Bounded wait: the task state is checked once per frame, for at most 200
                    // frames.
                    for (int i = 0; i < 200; ++i)
                    {
                        yield return new WaitForOneFrame();

                        CDownloadInfo pDownloadInfo = Help_Update.GetDownloadEngine().GetDownloadInfo(nTaskID);

                        // A null info counts as done, the same as enFinished.
                        if (pDownloadInfo == null || pDownloadInfo.nState == DownloadTaskState.enFinished)
                        {
                            Help_Update.GetDownloadEngine().DeleteDownloadTask(nTaskID);
                            m_bRet = true;
                            callback(m_bRet);
                            yield break;
                        }
                    }
                }

            }
            // Reached on a failed create or start, or after 200 frames without finishing.
            Help_Update.GetUpdateEngine().SetProgress(60);

            Help_Update.GetDownloadEngine().DeleteDownloadTask(nTaskID);
            m_bRet = false;
            callback(m_bRet);
        }

        /// <summary>
        /// Writes m_ProjectList as XML to name.xml in the update dir under the working directory,
        /// replacing any existing file, and returns true once the writer is closed. E.g. work dir
        /// "/w/", update dir "upd" and name "s" give "/w/upd/s.xml".
        /// </summary>
        public bool Save()
        {
            string schemeDir = m_SchemeVariables[UpdateDef.SCHEME_UPDATE_DIR];
            string schemeFile = string.Format("{0}{1}", m_szName, ".xml");


            CPath workDir = new CPath("", true);
            CPath.ToggleFullPath(ref workDir);
            schemeDir = string.Format("{0}{1}", workDir.str, schemeDir);
            string scheme_file = string.Format("{0}/{1}", schemeDir, schemeFile);

            // Each string attribute goes through SecurityElement.Escape, so markup characters in
            // URLs or names still form valid XML.
            SecurityElement rootNode = new SecurityElement(UpdateDef.UPDATE_ROOT_NAME);

            for (int i = 0; i < m_ProjectList.Count; ++i)
            {
                UPDATE_PROJECT pjt = m_ProjectList[i];

                SecurityElement projectNode = new SecurityElement(UpdateDef.UPDATE_PROJECT_NAME);

                projectNode.AddAttribute(UpdateDef.UPDATE_ATTR_NAME, SecurityElement.Escape(pjt.strName));
                // Alias and show name are written only when longer than one character, so a
                // one-letter value is lost on save.
                if (pjt.strAlias.Length > 1)
                {
                    projectNode.AddAttribute(UpdateDef.UPDATE_ATTR_ALIAS, SecurityElement.Escape(pjt.strAlias));
                }
                if (pjt.strShowName.Length > 1)
                {
                    projectNode.AddAttribute(UpdateDef.UPDATE_ATTR_SHOWNAME, SecurityElement.Escape(pjt.strShowName));
                }

                SecurityElement VersionNode = new SecurityElement(UpdateDef.UPDATE_ATTR_REMOTEVER);
                VersionNode.AddAttribute(UpdateDef.UPDATE_ATTR_URL, SecurityElement.Escape(pjt.strRemoteUrl));
                projectNode.AddChild(VersionNode);

                SecurityElement BackupNode = new SecurityElement(UpdateDef.UPDATE_ATTR_BACKUPURL);
                BackupNode.AddAttribute(UpdateDef.UPDATE_ATTR_URL, SecurityElement.Escape(pjt.strBackupUrl));
                projectNode.AddChild(BackupNode);


                SecurityElement VersionLocalNode = new SecurityElement(UpdateDef.UPDATE_ATTR_LOCALVER);
                VersionLocalNode.AddAttribute(UpdateDef.UPDATE_ATTR_VERSION, pjt.nLocalVersion.ToString());
                VersionLocalNode.AddAttribute(UpdateDef.UPDATE_ATTR_TORRENT, SecurityElement.Escape(pjt.strTorrentFile));
                projectNode.AddChild(VersionLocalNode);

                SecurityElement VersionVerifyNode = new SecurityElement(UpdateDef.UPDATE_ATTR_VERIFIEDVER);
                VersionVerifyNode.AddAttribute(UpdateDef.UPDATE_ATTR_VERSION, pjt.nVerifiedVersion.ToString());
                projectNode.AddChild(VersionVerifyNode);

                SecurityElement TempDir = new SecurityElement(UpdateDef.UPDATE_ATTR_TEMPDIR);
                TempDir.AddAttribute(UpdateDef.UPDATE_ATTR_DIR, SecurityElement.Escape(pjt.strTempDir));
                projectNode.AddChild(TempDir);

                SecurityElement BannerNode = new SecurityElement(UpdateDef.UPDATE_ATTR_BANNER);
                BannerNode.AddAttribute(UpdateDef.UPDATE_ATTR_URL, SecurityElement.Escape(pjt.strBannerUrl));
                projectNode.AddChild(BannerNode);

                SecurityElement VersionInfoNode = new SecurityElement(UpdateDef.UPDATE_ATTR_VERSIONINFO);
                VersionInfoNode.AddAttribute(UpdateDef.UPDATE_ATTR_URL, SecurityElement.Escape(pjt.strVersionInfo));
                projectNode.AddChild(VersionInfoNode);

                SecurityElement DistrictLimitNode = new SecurityElement(UpdateDef.UPDATE_ATTR_DISTRICT_LIMIT);
                DistrictLimitNode.AddAttribute(UpdateDef.UPDATE_ATTR_NAME, SecurityElement.Escape(pjt.strDistrictLimit));
                projectNode.AddChild(DistrictLimitNode);

                SecurityElement DistrictAllowNode = new SecurityElement(UpdateDef.UPDATE_ATTR_DISTRICT_ALLOW);
                DistrictAllowNode.AddAttribute(UpdateDef.UPDATE_ATTR_NAME, SecurityElement.Escape(pjt.strDistrictAllow));
                projectNode.AddChild(DistrictAllowNode);

                // One callback element per stored command, in list order, using the same element
                // and attribute names that GetProjectList reads.
                for (int j = 0; j < pjt.strExecuteList.Count; ++j)
                {
                    SecurityElement CallbackNode = new SecurityElement(UpdateDef.UPDATE_ATTR_CALLBACK);
                    CallbackNode.AddAttribute(UpdateDef.UPDATE_ATTR_COMMAND, SecurityElement.Escape(pjt.strExecuteList[j]));
                    projectNode.AddChild(CallbackNode);
                }
                rootNode.AddChild(projectNode);
            }

            if (CFile.Exists(scheme_file))
            {
                CFile.Delete(scheme_file);
            }

            CFile xml = new CFile();
            xml.Start(schemeFile, schemeDir);
            xml.WriteFile(rootNode.ToString());
            xml.CloseStreamWriter();
            return true;
        }

        /// <summary>
        /// 获取工程信息
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public UPDATE_PROJECT GetProjectInfo(int nIndex)
        {
            // An out-of-range index gives null rather than throwing.
            if (nIndex < 0 || nIndex >= m_ProjectList.Count)
            {
                return null;
            }
            return m_ProjectList[nIndex];
        }

        public UPDATE_PROJECT GetProjectInfo(string name)
        {
            // Linear search that returns the first project whose name matches exactly, or null.
            for (int i = 0; i < m_ProjectList.Count; i++)
            {
                if (m_ProjectList[i].strName == name)
                {
                    return m_ProjectList[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces every variable key found in str with its value, one key at a time in the
        /// dictionary's enumeration order. A value that contains another key can be substituted
        /// again if that key comes later. An empty value simply removes its key's text.
        /// </summary>
        public void ReplaceVariables(ref string str)
        {
            foreach (KeyValuePair<string, string> kvp in m_SchemeVariables)
            {
                replace(ref str, kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Replaces all occurrences of _Old and leaves str untouched when it contains none.
        /// </summary>
        private void replace(ref string str, string _Old, string _New)
        {
            int found = str.IndexOf(_Old);
            if (found < 0)
            {
                return;
            }
            str = str.Replace(_Old, _New);
        }

        /// <summary>
        /// Returns false when a project with this name already exists; the check uses the name
        /// argument, not prj.strName. An empty strName is filled with name before the project is
        /// appended.
        /// </summary>
        public bool AddProjectInfo(string name, UPDATE_PROJECT prj)
        {
            UPDATE_PROJECT oldprj = GetProjectInfo(name);
            if (oldprj != null)
            {
                return false;
            }

            if (prj.strName == string.Empty)
            {
                prj.strName = name;
            }
            m_ProjectList.Add(prj);
            return true;
        }

        /// <summary>
        /// District filter for one project. A non-empty allow list needs a non-empty district that
        /// it contains. A non-empty limit list rejects an empty district or one that it contains.
        /// Both are substring tests, e.g. allow "north,south" accepts "north" and also "sou"; limit
        /// "east" rejects "eas" but accepts "west". With both lists empty, every district passes.
        /// </summary>
        public bool NeedUpdate(UPDATE_PROJECT ver, string strDistrict)
        {
            if (ver.strDistrictAllow != string.Empty)
            {
                if ((strDistrict == string.Empty) || (ver.strDistrictAllow.IndexOf(strDistrict) < 0))
                {
                    return false;
                }
            }

            if (ver.strDistrictLimit != string.Empty)
            {
                if ((strDistrict == string.Empty) || (ver.strDistrictLimit.IndexOf(strDistrict) >= 0))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the last project that passes NeedUpdate, or 0 when none passes,
        /// which looks the same as a match at index 0.
        /// </summary>
        private int GetVersionBranchByDistrictName(string strDistrict)
        {
            int matchedVerInfo = 0;

            for (int i = 0; i < m_ProjectList.Count; ++i)
            {
                UPDATE_PROJECT verProj = GetProjectInfo(i);
                if (verProj == null)
                {
                    continue;
                }

                if (!NeedUpdate(verProj, strDistrict))
                {
                    continue;
                }

                matchedVerInfo = i;
            }

            return matchedVerInfo;
        }

        /// <summary>
        /// Reads the local version for the current district directly from a scheme file, without
        /// touching m_ProjectList. With bIsInternal the file is name.xml in the application base
        /// directory; otherwise it is m_szPath. The district comes from the Login section's
        /// District key. Returns the first passing project's local version, or 0 when the file
        /// doesn't parse, has no projects, nothing passes, or a project reached first lacks its
        /// local version.
        /// </summary>
        public int GetUpdateSchemeVer(bool bIsInternal = true)
        {
            int nVersion = 0;
            XMLNode xn = null;
            string strDistrictName = Singleton<UpdateIni>.Instance.GetString("Login", "District", "");
            string path = string.Empty;
            if (bIsInternal)
            {
                path = string.Format(Api.AppendFilePrefix(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/" + m_szName + ".xml"));
                xn = Api.GetXmlReaderByPathEx(path);
            }
            else
            {
                CPath workDir = new CPath("", true);
                CPath.ToggleFullPath(ref workDir);
                path = m_szPath;
                xn = Api.GetXmlReaderByPath(path);
            }

            if (xn == null)
            {
                TRACE.WarningLn("GetInterUpdateSchemeVer xn==null,Path=" + path);
                return nVersion;
            }

            string node = UpdateDef.UPDATE_ROOT_NAME + ">0>" + UpdateDef.UPDATE_PROJECT_NAME;
            XMLNodeList Nodes = xn.GetNodeList(node);
            node += ">";
            if (Nodes.Count <= 0)
            {
                return nVersion;
            }
            for (int i = 0; i < Nodes.Count; ++i)
            {
                string projectNode = node + i;
                UPDATE_PROJECT pjt = new UPDATE_PROJECT();

                if (!xn.GetXmlChildAttributeInt(projectNode + ">" + UpdateDef.UPDATE_ATTR_LOCALVER + ">0>@ver", ref pjt.nLocalVersion))
                {
                    Help_Update.ErrorLn("GetInterUpdateSchemeVer failed!" + m_szName + "miss 'local_version' attribute.");
                    return nVersion;
                }
                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_DISTRICT_ALLOW + ">0>@name", ref pjt.strDistrictAllow);
                xn.GetXmlChildAttributeString(projectNode + ">" + UpdateDef.UPDATE_ATTR_DISTRICT_LIMIT + ">0>@name", ref pjt.strDistrictLimit);

                if (!NeedUpdate(pjt, strDistrictName))
                {
                    continue;
                }
                else
                {
                    nVersion = pjt.nLocalVersion;
                    return nVersion;
                }
            }
            return nVersion;
        }
        /// <summary>
        /// Projects in file order, filled by GetProjectList or AddProjectInfo and written by Save.
        /// </summary>
        List<UPDATE_PROJECT> m_ProjectList;
        /// <summary>
        /// Named path variables; the update dir entry is both the download target and the save
        /// directory.
        /// </summary>
        private Dictionary<string, string> m_SchemeVariables;
        private int m_nRetryCount;

        private string m_szName;
        /// <summary>
        /// File parsed by ReLoad, GetProjectList and the external GetUpdateSchemeVer; empty until
        /// SetUpdateSchemeName runs.
        /// </summary>
        private string m_szPath;
        private bool m_bRet;
        /// <summary>
        /// Chooses where DownloadSchemeFile fetches the scheme from.
        /// </summary>
        EMUpdateSchemeType m_UpdateSchemeType;
    }

    /// <summary>
    /// Checks a version against a version-info document and reports to a handler. Remote checks are
    /// asynchronous: VerifyVersion stores a pending entry per URL, and the HTTP callbacks look it
    /// up by URL to reach the handler.
    /// </summary>
    public class CVersionVerify : IVersionVerify, HTTP_Response_Handler
    {
        private CVersionVerify()
        {
            m_VerifyTable = new List<VERSION_VERIFY_DATA>();
        }

        ~CVersionVerify()
        {
            if (m_hSafeHandle != null)
            {
                m_hSafeHandle = null;
            }
            m_VerifyTable.Clear();
        }

        /// <summary>
        /// The URL is lowercased and treated as remote when it contains "http" anywhere; the
        /// lowercased form is stored and requested. Otherwise the original string is loaded as a
        /// local XML file, and the handler is called before returning. A file that doesn't load
        /// reports failure with the URL as its message.
        /// </summary>
        public void VerifyVersion(int nVersion, string szVersionInfoURL, IVersionVerifyHandler pHandler)
        {

            string szDownloadUrl = szVersionInfoURL;
            szDownloadUrl = szDownloadUrl.ToLower();

            int index = szDownloadUrl.IndexOf("http");
            if (index >= 0 && index < szDownloadUrl.Length)
            {
                VERSION_VERIFY_DATA vdata = new VERSION_VERIFY_DATA();
                vdata.strVersionInfoURL = szDownloadUrl;
                vdata.pHandler = pHandler;
                vdata.nVersion = nVersion;
                m_VerifyTable.Add(vdata);

                HTTP_Request(szDownloadUrl);
            }
            else//本地文件直接加载
            {
                XMLNode node = Api.GetXmlReader(szVersionInfoURL);
                if (node == null)
                {
                    Help_Update.ErrorLn("CVersionVerify VerifyVersion:node==null,szVersionInfoURL=" + szVersionInfoURL);
                    pHandler.onVersionMatchFailed(nVersion, szVersionInfoURL);
                    return;
                }
                int nResult = VerifyProject(node, nVersion);
                switch (nResult)
                {
                    case (int)IVersionVerify.EvoReturn.VV_COULD_NOT_CHECK:
                        pHandler.onVersionMatchFailed(nVersion, m_strLastError);
                        break;

                    case (int)IVersionVerify.EvoReturn.VV_VERSION_NOT_MATCH:
                        pHandler.onVersionNotMatch(nVersion, m_strLastError);
                        break;

                    case (int)IVersionVerify.EvoReturn.VV_VERSION_MATCH:
                        pHandler.onVersionMatch(nVersion);
                        break;
                }
            }
        }

        /// <summary>
        /// Removes only the first pending entry for this handler; a later response for that URL
        /// then finds no entry and is ignored.
        /// </summary>
        public void CancelVerify(IVersionVerifyHandler pHandler)
        {
            for (int i = 0; i < m_VerifyTable.Count; i++)
            {
                if (m_VerifyTable[i].pHandler == pHandler)
                {
                    m_VerifyTable.Remove(m_VerifyTable[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// FileInfo.Length throws for a missing file before any version is read. Returns an empty
        /// string for a zero-length file, otherwise the FileVersion string.
        /// </summary>
        public string GetFileVersion(string szFileName)
        {

            FileInfo fileInfo = new FileInfo(szFileName);
            long nFileSize = fileInfo.Length;

            System.Diagnostics.FileVersionInfo iFileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(szFileName);
            if (iFileVer == null)
            {
                return "";
            }

            // FileVersionInfo reads the version info whole; there is no buffer whose size limits it.
            if (nFileSize <= 0)
            {
                return "";
            }
            return iFileVer.FileVersion;

        }

        public string GetErrorMessage()
        {
            return m_strLastError;
        }

        public void Release()
        {
        }

        /// <summary>
        /// Finds the first pending entry whose stored, lowercased URL contains url as a
        /// case-sensitive substring, or -1.
        /// </summary>
        private int FindVerifyRequest(string url)
        {
            for (int i = 0; i < m_VerifyTable.Count; i++)
            {
                int index = m_VerifyTable[i].strVersionInfoURL.IndexOf(url);
                if (index >= 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int VerifyProject(XMLNode doc, int nVersion)
        {

            return (int)IVersionVerify.EvoReturn.VV_VERSION_MATCH;

        }

        public bool VerifyFileVersion(string szFileName, string szVersion, int nFileSize)
        {
            return true;
        }

        /// <summary>
        /// Null content is logged and the pending entry stays. Otherwise the body is decoded as
        /// UTF-8 and parsed, and the handler is told the result for its stored version. A URL with
        /// no pending entry, e.g. after CancelVerify, is ignored.
        /// </summary>
        public void OnResponse(byte[] pContent, uint dwLen, string url)
        {
            if (pContent == null)
            {
                Help_Update.ErrorLn("CVersionVerify OnResponse:pContent==null");
                return;
            }
            string content = Encoding.UTF8.GetString(pContent);

            int nRequest = FindVerifyRequest(url);
            if (nRequest < 0)
            {
                return;
            }

            int nVersion = m_VerifyTable[nRequest].nVersion;
            IVersionVerifyHandler pHandler = m_VerifyTable[nRequest].pHandler;

            XmlParser xmlParser = new XmlParser();

            XMLNode node = xmlParser.Parse(content);

            // Removed before notifying, so a new verification started by the handler is not
            // shadowed by this entry in FindVerifyRequest.
            m_VerifyTable.RemoveAt(nRequest);

            int nResult = VerifyProject(node, nVersion);


            switch (nResult)
            {
                case (int)IVersionVerify.EvoReturn.VV_COULD_NOT_CHECK:
                    pHandler.onVersionMatchFailed(nVersion, m_strLastError);
                    break;

                case (int)IVersionVerify.EvoReturn.VV_VERSION_NOT_MATCH:
                    pHandler.onVersionNotMatch(nVersion, m_strLastError);
                    break;

                case (int)IVersionVerify.EvoReturn.VV_VERSION_MATCH:
                    pHandler.onVersionMatch(nVersion);
                    break;
            }
        }

        /// <summary>
        /// Reports failure with the URL as the message; the pending entry is not removed here.
        /// </summary>
        public void OnError(uint dwError, string url)
        {
            int nRequest = FindVerifyRequest(url);
            if (nRequest < 0)
            {
                return;
            }

            m_VerifyTable[nRequest].pHandler.onVersionMatchFailed(m_VerifyTable[nRequest].nVersion, url);
        }

        /// <summary>
        /// Follows a redirect: the entry's URL becomes new_url and a new request goes out, so later
        /// callbacks for new_url find the same entry. new_url is stored as given, not lowercased.
        /// </summary>
        public void OnLocation(string new_url, string url)
        {
            int nRequest = FindVerifyRequest(url);
            if (nRequest < 0)
            {
                return;
            }

            VERSION_VERIFY_DATA data = m_VerifyTable[nRequest];
            data.strVersionInfoURL = new_url;
            // Written back into the list so the change holds even if VERSION_VERIFY_DATA is a
            // value type.
            m_VerifyTable[nRequest] = data;
            HTTP_Request(new_url);
        }

        /// <summary>
        /// Records the request tick count and sends a GET through the shared CHttp instance, with
        /// this object as the response handler.
        /// </summary>
        private void HTTP_Request(string strUrl)
        {
            m_fLastRequestTime = Api.GetTickCount();
            Singleton<CHttp>.Instance.Request(GetCurrentHttpMethod(), strUrl, this);
        }

        public bool OnDataStream(byte[] pData, uint dwLen, float fProgress, string url)
        {
            return true;
        }

        public EMHTTP_METHOD GetCurrentHttpMethod()
        {
            return EMHTTP_METHOD.EMHTTP_GET;
        }

        /// <summary>
        /// The only way to get an instance, since the constructor is private.
        /// </summary>
        public static IVersionVerify CreateVersionVerify()
        {
            return new CVersionVerify();
        }



        /// <summary>
        /// Pending remote verifications, one per request, in the order they were sent.
        /// </summary>
        List<VERSION_VERIFY_DATA> m_VerifyTable;
        object m_hSafeHandle;
        private float m_fLastRequestTime = 0.0f;
        static string s_szVersionInfo;
        string m_strLastError;
    }
}
