/*
 * Runs the first update step as a coroutine: it creates the external asset directory, initialises
 * the resource config manager, queues the fixed config file names and walks them in CopyFile,
 * where numeric names are registered as bundle entries stamped with the internal scheme version.
 * It then registers the asset file entries and inits the Mpk. After that, depending on the
 * constructor flag, it either deletes old dlls, asset files and block configs, overwrites the
 * working scheme xml and fires a restart message box, or hands off to the engine's next flow or
 * its start. m_szFileName is the shared work list: LoadConfigDatas or LoadFilesDatas fills it and
 * CopyFile consumes and clears it, so a fill must come before each CopyFile call.
 */
using System;
using System.Collections;
using calrivio.Common;
using System.Collections.Generic;
using System.IO;

namespace calrivio.UpdateEngine
{
    /// @brief
    /// 初始化线程:负责更新线程的初始化工作
    /// 1)释放AssetBundle文件到目标目录
    /// 2）降必要文件录波到目标目录，例如
    ///     a．AssetBundle配置表文件
    ///     b．进度条图片所在AssetBundle文件
    /// 
    public class UpdateFlow_Init : IUpdateFlow
    {

        // AB包根目录(外部)
        private string m_AssetBundleRootPathExternal;

        // AB包根目录(游戏内部)
        private string m_AssetBundleRootPathInternal;

        /// <summary>
        /// Work list of file names relative to the application base; CopyFile clears it at the end
        /// of each pass.
        /// </summary>
        private List<string> m_szFileName;

        /// <summary>
        /// Recorded by CopyFile from the list size at the end of a pass.
        /// </summary>
        private int m_TotalCount;

        private int m_CurCount;

        private bool m_bIsFristInstall=false; //第一次安装 做适应性处理

        public UpdateFlow_Init(bool bIsFristInstall)
        {
            m_bIsFristInstall = bIsFristInstall;
            // The list is created here because InitResources clears it before anything else
            // touches it.
            m_szFileName = new List<string>();
            InitAssetBundleRootPath();
        }

        public bool CanExit() { return true; }

        public bool Run()
        {
            TRACE.TraceLn("UpdateFlow_Init running...");
            // Returns at once; the real work continues over later frames inside the coroutine, so
            // a true result does not mean initialisation has finished.
            CoroutineManager.Instance.Start(InitResources());
            return true;
        }

        public void Release() { }

        public void SetFlag(EMUpdateFlowFlag flag, bool bState) { }

        public bool GetFlag(EMUpdateFlowFlag flag) { return false; }





        private IEnumerator InitResources()
        {
            Help_Update.GetUpdateEngine().OutputMsg(UpdateDef.UPDATE_MSG_INIT_INSTALL);

            var szExternalPath = string.Empty;

            // With an empty name the helper yields the application base followed by "/", used here
            // as the external directory.
            GetAssetBundlePath("", out szExternalPath);

            if (!Directory.Exists(szExternalPath))
            {
                Directory.CreateDirectory(szExternalPath);
            }

            // Cleared before the fixed names are queued so leftovers from an earlier pass are not
            // processed twice.
            m_szFileName.Clear();
            Singleton<ResourceConfigManager>.Instance.Init();

            // 第一帧 //
            yield return new WaitForOneFrame();

            // 做下标记
            Help_Update.GetUpdateEngine().SetInitFinish(true);

            // 加载默认的配置脚本数据
            LoadConfigDatas(); 

            // 先拷贝必须的配置文件
            yield return new WaitForIEnumerator(CopyFile(false));  //拷贝文件...............

            // Runs only after CopyFile has finished, including its reload and write of the bundle
            // list, so these entries are added on top of that state.
            InitAssetDatas();
            Singleton<ResourceConfigManager>.Instance.InitMpk();

            // Runs when the flag passed in is false (the shipped scheme is newer than the working
            // copy): stale dlls, config files and block configs are removed, the working copy is
            // replaced by the shipped scheme so the next start is an ordinary one, and the player
            // is asked to restart, so the update check below is skipped.
            if (!m_bIsFristInstall)
            {
                // Stores 0 under UpdateCheckValidity in player prefs before the cleanup starts.
                IniHelper.PlayerPrefSetInt("UpdateCheckValidity", 0);

                DeleteDll();
                DeleteConfigDatas();
                DeleteBlockConfig();
                string szShipped, szWorking;
                GetAssetBundlePath(UpdateDef.UPDATE_SCHEME_FILE + ".xml", out szShipped);
                GetAssetBundlePath(Singleton<UpdateScheme>.Instance.GetRootDir() + UpdateDef.UPDATE_SCHEME_FILE + ".xml", out szWorking);
                // The overwrite flag lets an existing working copy be replaced; File.Copy throws
                // if the shipped file is missing.
                File.Copy(szShipped, szWorking, true);
                DoReStart();
                // Ends the coroutine here, so neither NextFlow nor OnStart runs on this path.
                yield break;
            }

            TRACE.ErrorLn(" 初始化完成 开始热更新==========================");
            // The default of 1 means a missing key counts as needing the download; any value of 0
            // or less skips straight to the next flow.
            var bNeedDownLoadUpdate = Singleton<GameIni>.Instance.GetInt("NeedDownLoadUpdate", 1) > 0;
            if (!bNeedDownLoadUpdate)
            {
                Help_Update.GetUpdateEngine().NextFlow();
            }
            else
            {
                Help_Update.GetUpdateEngine().OnStart();
            }
        }






        /// <summary>
        /// 初始化AB包根目录
        /// </summary>
        private void InitAssetBundleRootPath()
        {
            m_AssetBundleRootPathExternal = AppDomain.CurrentDomain.SetupInformation.ApplicationBase; ;
            m_AssetBundleRootPathInternal = AppDomain.CurrentDomain.SetupInformation.ApplicationBase; ;
        }

        /// <summary>
        /// 获取AB包路径
        /// </summary>
        /// <param name="name">AB包文件名</param>
        /// <param name="sz_Path">AB包路径(out)</param>
        private void GetAssetBundlePath(string name, out string sz_Path)
        {
            var rootpath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // The separator is always "/" whatever the platform; for a root "R" and name
            // "cfg/a.xml" the result is "R/cfg/a.xml".
            sz_Path = string.Format("{0}/{1}", rootpath, name);
        }

        /// <summary>
        /// 拷贝配置文件
        /// </summary>
        /// <returns></returns>
        private IEnumerator CopyFile(bool bAssetbundleConfig)
        {
            // Captured once before the loop; with an empty list the loop body, and so the division
            // below, never runs.
            int nTotalCount = m_szFileName.Count;
            int nCount = 0;
            string szSrcFileName = string.Empty;
            string szDesFileName = string.Empty;
            int nInternalVer = Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(true);
            for (int i = 0; i < m_szFileName.Count; i++)
            {
                GetAssetBundlePath(m_szFileName[i], out szSrcFileName);
                // Only the source path gets the prefix from Api.AppendFilePrefix; the destination
                // keeps the plain path.
                szSrcFileName = Api.AppendFilePrefix(szSrcFileName);
                GetAssetBundlePath(m_szFileName[i], out szDesFileName);

                // Keeps everything before the last "/", e.g. "R/cfg/a.xml" gives "R/cfg"; a
                // failure to create it is only logged and the loop goes on.
                string sz_Path = szDesFileName.Substring(0, szDesFileName.LastIndexOf("/"));
                if (!Directory.Exists(sz_Path))
                {
                    try
                    {
                        Directory.CreateDirectory(sz_Path);
                    }
                    catch (Exception e)
                    {
                        Help_Update.ErrorLn(e.Message);
                    }
                }

                if (!bAssetbundleConfig)
                {
                    int nName;
                    // Only names that parse as integers are treated as bundle ids, e.g. "1203"
                    // becomes 1203; other names skip registration.
                    if (Int32.TryParse(m_szFileName[i], out nName))
                    {
                        // An existing entry is reused so its other fields survive; only name,
                        // version and the two flags are overwritten.
                        var assetBundleInfo = Singleton<ResourceConfigManager>.Instance.GetAssetBundleListData(nName);
                        if (assetBundleInfo == null)
                        {
                            assetBundleInfo = new AssetBundleListInfo();
                        }

                        assetBundleInfo.szName = nName;
                        assetBundleInfo.nVer = nInternalVer;
                        assetBundleInfo.nExternal = 1;
                        assetBundleInfo.nLocal = 1;
                        Singleton<ResourceConfigManager>.Instance.AddAssetBundleListData(assetBundleInfo);
                        // The list is written after every entry, so the file on disk matches the
                        // progress made so far.
                        Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();
                    }

                    // The fraction of files done is turned into an integer percentage for the
                    // progress bar.
                    var fProgress = (nCount * 1.0f / nTotalCount) * 1.0f;
                    Help_Update.GetUpdateEngine().SetProgress((int)(fProgress * 100));
                }

                // Yields once per file so the work is spread over frames.
                yield return new WaitForOneFrame();
            }

            m_TotalCount = m_szFileName.Count;
            m_CurCount = nCount;
            m_szFileName.Clear();

            if (!bAssetbundleConfig)
            {
                // On reload failure the pass stops before the final write and before progress
                // reaches 100.
                yield return new WaitForIEnumerator(Singleton<ResourceConfigManager>.Instance.ReloadAssetBundleInfo());
                if (!Singleton<ResourceConfigManager>.Instance.GetReloadSucc())
                {
                    Help_Update.GetUpdateEngine().OutputMsg(UpdateDef.UPDATE_MSG_VALIDITY_ERROR);
                    Help_Update.ErrorLn("UpdateFlow_Init ReloadAssetBundleInfo Fail");
                    yield break;
                }
                Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();
                Help_Update.GetUpdateEngine().SetProgress(100);
            }

            GC.Collect();
        }

        /// <summary>
        /// 填充文件名称信息
        /// </summary>
        private void LoadFilesDatas()
        {
            // Ids are stored as decimal strings so CopyFile's integer parse maps them back to the
            // same ids.
            List<int> assetBundleList = Singleton<ResourceConfigManager>.Instance.GetAssetBundleList();

            for (int i = 0; i < assetBundleList.Count; i++)
            {
                m_szFileName.Add(assetBundleList[i].ToString());
            }
        }

        private void LoadConfigDatas()
        {
            // Names are appended without removing duplicates, so calling this twice before
            // CopyFile queues each name twice.
            for (int i = 0; i < ResourceConfigManager.m_FixedFileName.Length; i++)
            {
                m_szFileName.Add(ResourceConfigManager.m_FixedFileName[i]);
            }
        }
        /// <summary>
        /// 初始化资源
        /// </summary>
        private void InitAssetDatas()
        {
            var nInternalVer = Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(true);
            // Unlike CopyFile, builds a fresh entry for each numeric name rather than reusing an
            // existing one, and writes the list only once at the end.
            for (int i = 0; i < ResourceConfigManager.m_AssetFileName.Length; i++)
            {
                int nName = 0;
                if (Int32.TryParse(ResourceConfigManager.m_AssetFileName[i], out nName))
                {
                    var assetBundleInfo = new AssetBundleListInfo();
                    assetBundleInfo.szName = nName;
                    assetBundleInfo.nVer = nInternalVer;
                    assetBundleInfo.nExternal = 1;
                    assetBundleInfo.nLocal = 1;
                    Singleton<ResourceConfigManager>.Instance.AddAssetBundleListData(assetBundleInfo);
                }
            }

            Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();
        }

        private void DeleteDll()
        {
            for (int i = 0; i < ResourceConfigManager.m_RequiredDllNames.Length; i++)
            {
                string szDataFileName = string.Empty;
                // Builds a path of the form "data/data/<application id>/files/<dll name>.dll" for
                // each required dll name.
                szDataFileName = string.Format("{0}/{1}/files/{2}.dll", "data/data", GameIni.ApplicationIdentifier, ResourceConfigManager.m_RequiredDllNames[i]);

                if (File.Exists(szDataFileName))
                {
                    File.Delete(szDataFileName);
                }
            }
        }

        private void DeleteConfigDatas()
        {
            for (int i = 0; i < ResourceConfigManager.m_AssetFileName.Length; i++)
            {
                var szFileName = string.Empty;
                GetAssetBundlePath(ResourceConfigManager.m_AssetFileName[i], out szFileName);
                // Only files that exist are deleted and unregistered; a name whose file is missing
                // keeps its list entry.
                if (File.Exists(szFileName))
                {
                    File.Delete(szFileName);
                    int nName;

                    if (Int32.TryParse(ResourceConfigManager.m_AssetFileName[i], out nName))
                    {
                        Singleton<ResourceConfigManager>.Instance.RemoveAssetBundleListData(nName);
                    }
                }
            }
        }

        private void DoReStart()
        {
            SUpdateMessage msg = new SUpdateMessage();
            msg.Type = EMMessageType.EMMessageType_MessageBox_ReStart;
            msg.szMessage = Api._GT("游戏更新完成请重新登录游戏"); //重启游戏
            TRACE.TraceLn("UpdateFlow_Init: DoReStart   EMMessageType_ReStart");
            // The restart request is passed to the event engine as a message-box update event,
            // which shows the text asking the player to log in again.
            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R,
                                    (byte)UltNetUpdateEvent.MessageUpdate, 0, msg);
        }

        private IEnumerator InitDlls()
        {
            int nInternalVer = Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(true);
            for (int i = 0; i < ResourceConfigManager.m_RequiredDllNames.Length; i++)
            {
                var szSrcFileName = string.Empty;
                var szDesFileName = string.Empty;

                // The destination is scripts/<name>.data under the application base, and the
                // source is Managed/<name>.dll.
                szDesFileName = string.Format("{0}/scripts/{1}.data", AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ResourceConfigManager.m_RequiredDllNames[i]);
                szSrcFileName = string.Format("{0}/Managed/{1}.dll", AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ResourceConfigManager.m_RequiredDllNames[i]);
                TRACE.TraceLn("InitDlls szSrcFileName=" + szSrcFileName);
                TRACE.TraceLn("InitDlls szDesFileName=" + szDesFileName);
                var path = szDesFileName.Substring(0, szDesFileName.LastIndexOf("/"));
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception e)
                    {
                        Help_Update.ErrorLn(e.Message);
                    }
                }

                yield return new WaitForOneFrame();
                var szFileName = string.Format("scripts/{0}.data", ResourceConfigManager.m_RequiredDllNames[i]);
                // Dll entries get ids from 50 upward by position, e.g. the third required dll gets
                // 52.
                var nName = 50 + i;
                var assetBundleInfo = Singleton<ResourceConfigManager>.Instance.GetAssetBundleListData(nName);
                if (assetBundleInfo == null)
                {
                    assetBundleInfo = new AssetBundleListInfo();
                }

                assetBundleInfo.szName = nName;
                assetBundleInfo.szMain = szFileName;
                assetBundleInfo.nVer = nInternalVer;
                assetBundleInfo.nExternal = 1;
                assetBundleInfo.nLocal = 1;
                Singleton<ResourceConfigManager>.Instance.AddAssetBundleListData(assetBundleInfo);
            }

            // The bundle list is written once after all dll entries are registered.
            Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();
        }

        private void DeleteBlockConfig()
        {
            var dicBk = Singleton<ResourceConfigManager>.Instance.GetBlockConfig();

            foreach (var kv in dicBk)
            {
                var szFileName = string.Empty;
                GetAssetBundlePath(kv.Key, out szFileName);
                // Each block config key maps to "<root>/<key>.xml".
                szFileName += ".xml";
                if (File.Exists(szFileName))
                {
                    File.Delete(szFileName);
                }
            }
        }
    }
}
