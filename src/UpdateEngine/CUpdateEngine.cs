/*
 * Runs the client update as a queue of update flows worked off one at a time. Create builds the
 * event engine, timer manager, HTTP manager and download engine, and adds a timer whose OnTimer
 * calls OnUpdate. It then either queues an init flow or loads resource config and calls OnStart.
 * OnStart reads the update scheme asynchronously, and ReadCallback queues one GetLast flow per
 * project that needs updating. OnUpdate starts the next flow only when m_bChocked is false; flows
 * clear it through NextFlow. Flows report progress byte counts, messages, the last error and
 * assorted strings back through the setters here for the UI to read.
 */
using System;
using calrivio.Common;
using calrivio.FileSystem;
using calrivio.DownloadEngine;
using System.Collections;
using System.Collections.Generic;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// Implements ITimerHandler so the timer added in Create can drive OnUpdate through OnTimer.
    /// </summary>
    public class CUpdateEngine : IUpdateEngine, ITimerHandler
    {
        #region private variable : //

        // 阶段性任务列表.
        private List<IUpdateFlow> m_TaskSchedule = null;
        // 通讯方式获取的远程最新版本
        private REMOTE_VERSION m_RemoteVersion = null;
        // 通讯方式获取的远程最新版本列表(多个工程的情况下).
        private Dictionary<Int32, REMOTE_VERSION> m_RemoteVersionList = null;
        // 升级消息池
        private CSwappingList<string> m_MsgPool = null;

        /// <summary>
        /// The flow OnUpdate last took off the schedule. It is released when OnUpdate next
        /// advances, when its Run fails, or by StopBlockDownload.
        /// </summary>
        private IUpdateFlow m_pCurrentFlow = null;

        // 进度.(0 - 100).
        private Int32 m_nProgress = 0;

        private String m_strBanner;
        private String m_strProjectName;

        private String m_strErrorMsg;

        private String m_strVersionBranch;
        private String m_strVersionAlias;

        /// <summary>
        /// Set true only by OnUpdate, when it is unblocked and finds the schedule empty.
        /// RequestBlockDownload resets it to false.
        /// </summary>
        private bool m_bUpdateOK = false;

        /// <summary>
        /// While true, OnUpdate does nothing. Create sets it true, so no flow starts until
        /// something calls NextFlow.
        /// </summary>
        private bool m_bChocked = false;

        private Int32 m_nLastError = 0;

        /// <summary>
        /// Total is a high-water mark raised only by TotalBytesNeedDownload. Downloaded bytes are
        /// overwritten on each set, and completed bytes are summed. GetTotalProgress and
        /// GetFinishDownloadSize add the last two together.
        /// </summary>
        private UInt64 m_totalBytesNeedDownload = 0;
        private UInt64 m_DownloadedBytes = 0;
        private UInt64 m_CompletedBytes = 0;

        /// <summary>
        /// Filled in by flows. GetNeedUpdate compares remote versions against it, and GetVer shows
        /// it.
        /// </summary>
        private UInt32 m_dwLastestVersion = 0;

        /// <summary>
        /// -1 means no project. m_nBranchProject is the project with the longest alias, chosen in
        /// ReadCallback, and GetLocalVersion prefers it over the current project.
        /// </summary>
        private Int32 m_nCurProject;
        private Int32 m_nBranchProject;
        private Int32 m_nPartnerID = 0;

        private bool m_bNeedCleanFragment = false;

        private CTraceModule m_pTrace;

        /// <summary>
        /// True when the last SetCurrentProject call passed a different index than the one already
        /// held.
        /// </summary>
        private bool m_bProjectChanger = false;

        /// <summary>
        /// Keyed by version number. A version never set reads as false in GetForceSetup.
        /// </summary>
        private Dictionary<Int32, bool> m_ForceSetup;

        private string m_szUpdateSchemeName;
        /// <summary>
        /// True for the main update run and false for a block download. StopBlockDownload refuses
        /// to act while it is true.
        /// </summary>
        private bool m_bIsUpdate;

        private int m_nTick;
        private float timeleftFps;
        private float timeleftSystemSample;

        private bool m_bNeedReStart = false;
        private bool m_InitFinish = false;
        private REMOTE_DOWNLOAD m_Downloadinfo = null;
        private string m_szBlock;
        private string m_szQQ;
        private bool m_bMinipack = false;
        private string m_szBillboard;

        private string m_szSubscribe;

        private string m_szMicroDownloadUrl;

        private bool m_biOS12Play = false;

        private int m_NeedForceUpdateVer;

        #endregion

        #region interface : //

        // CREATE & DESTROY .. ..
        public bool Create()
        {
            // Help_Update finds the engine through Api, so it is registered before anything uses it.
            Api.SetUpdateEngine(this);
            m_TaskSchedule = new List<IUpdateFlow>();
            m_RemoteVersion = new REMOTE_VERSION();
            m_RemoteVersionList = new Dictionary<Int32, REMOTE_VERSION>();
            m_MsgPool = new CSwappingList<String>();

            m_strBanner = String.Empty;
            m_strProjectName = String.Empty;
            m_strErrorMsg = String.Empty;

            m_strVersionBranch = String.Empty;
            m_strVersionAlias = String.Empty;

            m_pCurrentFlow = null;

            m_nProgress = 0;

            m_totalBytesNeedDownload = 0;
            m_DownloadedBytes = 0;
            m_CompletedBytes = 0;

            m_dwLastestVersion = 0;

            m_nCurProject = -1;
            m_nLastError = 0;
            m_nBranchProject = -1;

            m_bNeedCleanFragment = false;

            m_bUpdateOK = false;

            // The timer is added further down, before any flow is queued. Keeping OnUpdate blocked
            // means its ticks do nothing until InitEnvironment or ReadCallback calls NextFlow.
            m_bChocked = true;

            m_nPartnerID = 0;

            m_InitFinish = false;

            m_bNeedReStart = false;

            m_ForceSetup = new Dictionary<int, bool>();

            m_bProjectChanger = false;					// true if cur project has been changed.

            m_bIsUpdate = false;
            m_szBlock = string.Empty;
            m_bMinipack = false;
            m_bDownload = false;

            // Opened before InitEnvironment reads NeedDownLoadUpdate and ReadCallback reads
            // PartnerID from it.
            Singleton<GameIni>.Instance.Open();

            // Only constructed here. Its Create call, which opens the log file, happens in
            // InitEnvironment.
            m_pTrace = new CTraceModule();

            // Services are created in a fixed order, and the first failure returns false. Services
            // created before it stay assigned, and later ones stay null.
            m_eventEngine = new CEventEngine();
            if (!m_eventEngine.Create())
            {
                return false;
            }

            m_TimerAxis = new CTimerManager();
            if (!m_TimerAxis.Create())
            {
                Help_Update.ErrorLn(Api._NGT("定时器初始化失败"));
                return false;
            }

            m_CoroutinePoolExcutor = new CoroutinePoolExecutor();
            if (m_CoroutinePoolExcutor == null)
            {
                Help_Update.ErrorLn(Api._NGT("协程池初始化失败"));
                return false;
            }

            if (!Singleton<CHttp>.Instance.Create())
            {
                Help_Update.ErrorLn(Api._NGT("Http请求管理器初始化失败"));
                return false;
            }

            m_DownloadEngine = new CDownloadEngine();
            if (!m_DownloadEngine.Initialize())
            {
                Help_Update.ErrorLn(Api._NGT("下载引擎初始化失败!请查看官方网站相关说明或联系官方客服人员"));
                return false;
            }

            // Timer id 0 with interval 300. Each tick reaches OnUpdate through OnTimer, and Close
            // removes the same id. m_TimerAxis must already exist at this point, because the timer
            // manager is reached through the engine registered above.
            Help_Update.GetTimerAxis().AddTimer(this, 0, 300, "UpdateEngine Create");
            m_szUpdateSchemeName = UpdateDef.UPDATE_SCHEME_FILE;
            // The main update uses the Updater scheme type. m_bIsUpdate true keeps
            // StopBlockDownload from clearing this run's flows.
            m_bIsUpdate = true;
            Singleton<UpdateScheme>.Instance.SetUpdateSchemeName(m_szUpdateSchemeName, EMUpdateSchemeType.Updater);
            // A failure here makes Create return false, even though the timer is already added.
            if (!InitEnvironment())
                return false;


            return true;
        }

        /// <summary>
        /// Reuses the engine for another scheme file. It resets the current project, flags and
        /// progress counters, switches the scheme type to BlockDownload, and calls OnStart. It
        /// always returns true; whether the scheme was read is only known later, in ReadCallback.
        /// </summary>
        public bool RequestBlockDownload(string szFileName)
        {
            m_szUpdateSchemeName = szFileName;
            m_bUpdateOK = false;
            m_nCurProject = -1;
            m_bIsUpdate = false;
            m_bNeedReStart = false;
            m_nProgress = 0;
            m_totalBytesNeedDownload = 0;
            m_DownloadedBytes = 0;
            m_CompletedBytes = 0;
            Singleton<UpdateScheme>.Instance.SetUpdateSchemeName(m_szUpdateSchemeName, EMUpdateSchemeType.BlockDownload);
            OnStart();
            return true;
        }

        /// <summary>
        /// Returns false during the main update. Otherwise it drops the queued flows, releases the
        /// running one and zeroes progress and downloaded bytes, while completed and total bytes
        /// keep their values.
        /// </summary>
        public bool StopBlockDownload()
        {
            if (m_bIsUpdate) return false;
            m_nProgress = 0;
            m_DownloadedBytes = 0;
            m_TaskSchedule.Clear();
            if (null != m_pCurrentFlow)
            {
                m_pCurrentFlow.Release();
                m_pCurrentFlow = null;
            }
            return true;
        }

        public void Release()
        {
            Close();
        }
        public void SetIsHaveNewVer(bool flag)
        {
            IsHaveDownloadNewVer = flag;
        }
        public bool GetIsHaveNewVer()
        {
            return IsHaveDownloadNewVer;
        }
        public IUpdateFlow GetCurrentFlow()
        {
            return m_pCurrentFlow;
        }

        public REMOTE_VERSION GetRemoteVersion()
        {
            return m_RemoteVersion;
        }

        public void SetRemoteVersion(REMOTE_VERSION ver)
        {
            m_RemoteVersion = ver;
        }

        public Dictionary<Int32, REMOTE_VERSION> GetRemoteVersionList()
        {
            return m_RemoteVersionList;
        }

        /// <summary>
        /// Takes one message from the pool, and returns an empty string when Get reports nothing.
        /// </summary>
        public string GetUpdateMsg()
        {
            string msg = String.Empty;
            if (!m_MsgPool.Get(out msg))
            {
                return "";
            }

            return msg;
        }

        /// <summary>
        /// Queued messages are drained by the UI through GetUpdateMsg.
        /// </summary>
        public void OutputMsg(string msg)
        {
            m_MsgPool.Add(msg);
        }

        public void OutputLog(string msg)
        {
            TRACE.TraceLn(msg);
        }

        /// <summary>
        /// The message is both queued and kept as the last error text, and the code becomes the
        /// last error. OnUpdate also calls this with _NO_ERROR when all flows are done, which
        /// resets the last error code.
        /// </summary>
        public void OutputErrorMsg(string msg, Int32 error_code = C_ERROR_CODE._DEFAULT_ERROR)
        {
            OutputMsg(msg);

            m_nLastError = error_code;

            m_strErrorMsg = msg;
        }

        public string GetLastErrorMsg()
        {
            return m_strErrorMsg;
        }

        public Int32 GetLastError()
        {
            return m_nLastError;
        }

        public Int32 GetProgress()
        {
            return m_nProgress;
        }

        public void SetProgress(Int32 value)
        {
            m_nProgress = value;
        }

        /// <summary>
        /// Keeps only the largest value seen. For example, calls with 500 and then 300 leave 500.
        /// Only Create and RequestBlockDownload reset it to 0.
        /// </summary>
        public void TotalBytesNeedDownload(UInt64 bytes)
        {
            if (bytes > m_totalBytesNeedDownload)
                m_totalBytesNeedDownload = bytes;
        }

        public UInt64 GetTotalBytesNeedDownload()
        {
            return m_totalBytesNeedDownload;
        }

        /// <summary>
        /// The +1 keeps the divisor non-zero when the total is 0. For example, total 999,
        /// downloaded 200 and completed 300 give 500*100/1000 = 50. A result above 100 is clamped
        /// to 100.
        /// </summary>
        public Int32 GetTotalProgress()
        {
            UInt64 progress = (m_DownloadedBytes + m_CompletedBytes) * 100 / (m_totalBytesNeedDownload + 1);
            return (Int32)(progress >= 100 ? 100 : progress);
        }

        /// <summary>
        /// Replaces the previous value. AddCompletedBytes below adds to its own total instead.
        /// </summary>
        public void SetDownloadedBytes(UInt64 bytes)
        {
            m_DownloadedBytes = bytes;
        }

        public void AddCompletedBytes(UInt64 bytes)
        {
            m_CompletedBytes += bytes;
        }

        string GetBanner()
        {
            return m_strBanner;
        }

        public void SetBanner(string banner)
        {
            m_strBanner = banner;
        }

        string GetProjectName()
        {
            return m_strProjectName;
        }

        public void SetProjectName(string name)
        {
            m_strProjectName = name;
        }


        public void SetLastestVersion(UInt32 ver)
        {
            m_dwLastestVersion = ver;
        }

        public UInt32 GetLastestVersion()
        {
            return m_dwLastestVersion;
        }

        string GetVersionBranch()
        {
            return m_strVersionBranch;
        }

        string GetVersionAlias()
        {
            return m_strVersionAlias;
        }

        /// <summary>
        /// Right after Create, m_nCurProject is -1, so setting project 0 marks the project as
        /// changed. Setting 0 again clears the flag.
        /// </summary>
        public void SetCurrentProject(Int32 pj)
        {
            // cur version changed.
            if (m_nCurProject == pj)
                m_bProjectChanger = false;
            else
            {
                m_bProjectChanger = true;
            }
            m_nCurProject = pj;
        }

        public Int32 GetCurrentProject()
        {
            return m_nCurProject;
        }

        Int32 GetBranchProject()
        {
            return m_nBranchProject;
        }

        public bool NeedCleanFragment()
        {
            return m_bNeedCleanFragment;
        }

        public void SetCleanFragment(bool flag)
        {
            m_bNeedCleanFragment = flag;
        }

        public bool IsUpdateOK()
        {
            return m_bUpdateOK;
        }


        public Int32 GetPartnerID()
        {
            return m_nPartnerID;
        }

        /// <summary>
        /// Opens the trace log and sets up async IO. It writes a default district when none is
        /// saved, then decides whether to queue the init flow or start the update directly.
        /// </summary>
        private bool InitEnvironment()
        {
            if (null == m_pTrace || !m_pTrace.Create("updatelog.html"))
            {
                Help_Update.ErrorLn("InitEnvironment failed! m_pTrace.Create() == false!");
                return false;
            }
            AsynIoFrame.Initialize();

            string szDistrict = Singleton<UpdateIni>.Instance.GetString("Login", "District", "");
            if (szDistrict.Length <= 0)
            {
                szDistrict = Api._GT("内测区 龙腾");
                Singleton<UpdateIni>.Instance.SetString("Login", "District", szDistrict);
            }
            bool bReadyUpdate = false;
            // For example, with UpdateCheckValidity 0, scheme 0 or scheme 5 with backup 7 both
            // queue the init flow, while scheme 7 with backup 5 does not. With UpdateCheckValidity
            // 1, only a backup version greater than the scheme version queues it, so scheme 0 with
            // backup 0 goes straight to the update.
            int schemeVersion = Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(false);
            int bakSchemeVersion = Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(true);
            int iCheckValidity = IniHelper.PlayerPrefGetInt("UpdateCheckValidity", 0);
            if (1 == iCheckValidity)
            {
                // 强行检查
                if (bakSchemeVersion > schemeVersion)
                {
                    bReadyUpdate = true;
                }
                else
                {
                    bReadyUpdate = false;
                }
            }
            else
            {
                // 普通检查
                if (0 == schemeVersion || schemeVersion < bakSchemeVersion)// !schemeVersion initial the scheme firstly.
                {
                    bReadyUpdate = true;
                }
                else
                {
                    bReadyUpdate = false;
                }
            }

            if (bReadyUpdate)
            {
                // The flow is told whether the scheme version is 0. NextFlow only unblocks the
                // queue, so the flow starts on a later OnUpdate. OnStart is not called on this
                // path.
                AddFlow(new UpdateFlow_Init(schemeVersion == 0));
                NextFlow();
            }
            else
            {
                TRACE.ErrorLn("开始热更新==========================");

                // Defaults to 1. When it is 0, NextFlow is called while the schedule is still
                // empty, so the next OnUpdate marks the update finished without reading the
                // scheme.
                bool bNeedDownLoadUpdate = Singleton<GameIni>.Instance.GetInt("NeedDownLoadUpdate", 1) > 0;
                if (false == bNeedDownLoadUpdate)
                {
                    Help_Update.GetUpdateEngine().NextFlow();
                }
                else
                {
                    CoroutineManager.Instance.Start(DoStart());
                }
            }

            return true;
        }

        /// <summary>
        /// Loads resource config and waits one frame. It then marks initialization finished and
        /// calls OnStart, which reads the scheme.
        /// </summary>
        IEnumerator DoStart()
        {
            Singleton<ResourceConfigManager>.Instance.Init();
            Singleton<ResourceConfigManager>.Instance.InitMpk();

            yield return new WaitForOneFrame();

            m_InitFinish = true;
            OnStart();
        }
        public void OnStart()
        {
            m_MsgPool.Clear();

            // 新的对象：原来的可能是版本列表中的一项
            m_RemoteVersion = new REMOTE_VERSION();

            TRACE.TraceLn("CUpdateEngine Start.....");
            SetProgress(0);

            // The read reports back through ReadCallback. Nothing is queued before then.
            Singleton<UpdateScheme>.Instance.Read(ReadCallback);
        }

        /// <summary>
        /// On failure, or when the scheme has no projects, it returns without queuing a flow or
        /// calling NextFlow, and without registering commands.
        /// </summary>
        public void ReadCallback(bool bRet)
        {
            if (!bRet)
            {
                OutputErrorMsg(UpdateDef.UPDATE_MSG_READ_SCHEME_FAILED);
                TRACE.TraceLn(UpdateDef.UPDATE_MSG_READ_SCHEME_FAILED);
                return;
            }

            int nProjectNum = Singleton<UpdateScheme>.Instance.GetProjectNum();
            TRACE.TraceLn("nProjectNum = " + nProjectNum.ToString());

            if (nProjectNum <= 0)
                return;

            string szDistrict = Singleton<UpdateIni>.Instance.GetString("Login", "District", "");

            UPDATE_PROJECT pInfo = null;

            // Walks projects from last to first while AddFlow inserts at the front, so flows run
            // in ascending order. For example, projects 0, 1 and 2 are inserted as 2, 1, 0, giving
            // the list [0, 1, 2], and project 0 runs first.
            for (int i = nProjectNum - 1; i >= 0; --i)
            {
                pInfo = Singleton<UpdateScheme>.Instance.GetProjectInfo(i);
                if (pInfo == null)
                    continue;

                if (!Singleton<UpdateScheme>.Instance.NeedUpdate(pInfo, szDistrict))
                    continue;

                // The strictly longer alias wins. Because the walk is descending, a tie keeps the
                // higher index. Since m_strVersionAlias starts empty, a project with an empty
                // alias never becomes the branch.
                if (pInfo.strAlias.Length > m_strVersionAlias.Length)
                {
                    // Falls back to the project name when the show name is empty.
                    m_strVersionBranch = (pInfo.strShowName == string.Empty) ? pInfo.strName : pInfo.strShowName;
                    m_strVersionAlias = pInfo.strAlias;
                    m_nBranchProject = i;
                }

                AddFlow(new UpdateFlow_GetLast(i));
            }

            if (m_nBranchProject >= 0)
            {
                string strCallbackDir;
                UPDATE_PROJECT pBranch;

                pBranch = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nBranchProject);
                if (pBranch != null)
                {
                    // The callback directory is the scheme's callback directory plus the branch
                    // alias plus "//". The command set next refers to it through %CALLBACK_DIR%.
                    strCallbackDir = String.Format("{0}{1}//", Singleton<UpdateScheme>.Instance.GetCallbackDir(), pBranch.strAlias);
                    Singleton<UpdateScheme>.Instance.SetSchemeVar(UpdateDef.SCHEME_CALLBACK_DIR, strCallbackDir);
                    Singleton<UpdateScheme>.Instance.SetSchemeVar(UpdateDef.SCHEME_CALLBACK_CMD, "exec %CALLBACK_DIR%//Game.exe updateok");
                }
            }
            m_nPartnerID = Singleton<GameIni>.Instance.GetInt("PartnerID", 0);

            // This only clears the block. The first GetLast flow starts on a later OnUpdate.
            NextFlow();

            // These registrations let CommandFactory.CreateCommand build the commands that
            // UpdateFlow_Callback reads from a project's execute list.
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Run());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Exec());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_SaveScheme());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_SetCurDir());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Exit());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Mutex());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_CheckSingleton());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Message());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_MessageEx());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Message_Check_lua());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Wait());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Replace());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Remove());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_SetConfig());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_SetVar());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_CheckFile());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_SetSetupType());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_RemoveDir());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_RemoveFile());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Rename());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_AddDir());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_AddFile());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_MergeMPK());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_CleanFragment());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Setup());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_UpdateBuiltInAsset());
            CommandFactory.GetCommandFactory().RegisterCommand(new Command_Help());


            {
                string service_entry_url;
                string backup_entry;
                string serverlist_url;

                service_entry_url = string.Empty;
                backup_entry = string.Empty;
                service_entry_url = IniHelper.PlayerPrefGetString("Loginservice_entry", UpdateDef.INIT_URL_ANDROID_SERVICEENTRY);
                backup_entry = IniHelper.PlayerPrefGetString("Loginbackup_entry", UpdateDef.INIT_URL_ANDROID_BACKUPENTRY);

                serverlist_url = string.Empty;
                serverlist_url = IniHelper.PlayerPrefGetString("Loginserver_list", UpdateDef.INIT_URL_ANDROID_SERVICEENTRY);
            }
        }

        public void Close()
        {
            // The timer is removed first, so OnUpdate stops advancing flows during teardown.
            Help_Update.GetTimerAxis().RemoveTimer(this, 0);

            // Flows still queued are released and cleared, along with the remote version list and
            // the resource config.
            for (Int32 i = 0; i < m_TaskSchedule.Count; ++i)
            {
                m_TaskSchedule[i].Release();
            }
            m_TaskSchedule.Clear();
            m_RemoteVersionList.Clear();

            Singleton<ResourceConfigManager>.Instance.Release();

            m_pTrace.Release();
            m_pTrace = null;
        }

        /// <summary>
        /// Inserting at the front means the most recently added flow runs next. This lets
        /// CheckNewVersion jump ahead of anything already queued.
        /// </summary>
        public void AddFlow(IUpdateFlow pTask)
        {
            m_TaskSchedule.Insert(0, pTask);
        }

        /// <summary>
        /// Only clears the block. The next flow is taken on the next OnUpdate, and that OnUpdate
        /// first releases the current flow.
        /// </summary>
        public void NextFlow()
        {
            m_bChocked = false;
        }

        /// <summary>
        /// Each unblocked tick releases the finished flow, then either marks the update done (empty
        /// schedule) or pops and runs the front flow.
        /// </summary>
        public void OnUpdate()
        {
            if (!m_bChocked)
            {
                if (null != m_pCurrentFlow)
                {
                    m_pCurrentFlow.Release();
                    m_pCurrentFlow = null;
                }
                if (m_TaskSchedule.Count <= 0)
                {
                    m_bChocked = true;
                    m_bUpdateOK = true; // let it be finished.
                    Help_Update.GetUpdateEngine().OutputErrorMsg(UpdateDef.UPDATE_MSG_CALLBACK_APPLICATION, C_ERROR_CODE._NO_ERROR);
                }
                else
                {
                    m_pCurrentFlow = m_TaskSchedule[0];
                    m_TaskSchedule.RemoveAt(0);
                    // Blocks again before Run. A flow that calls NextFlow from inside Run, as
                    // UpdateFlow_Callback does, therefore still unblocks the queue afterwards.
                    m_bChocked = true;
                    if (!m_pCurrentFlow.Run())
                    {
                        // The generic failure message is only set if the flow left no error code
                        // of its own. After a failed Run the queue stays blocked until something
                        // calls NextFlow.
                        if (GetLastError() == C_ERROR_CODE._NO_ERROR)
                            OutputErrorMsg(UpdateDef.UPDATE_MSG_FAILED, C_ERROR_CODE._DEFAULT_ERROR);
                        m_pCurrentFlow.Release();
                        m_pCurrentFlow = null;
                    }
                }
            }
        }

        /// <summary>
        /// With -1, it uses the branch project when one exists, otherwise the current project. An
        /// index the scheme does not know returns 0.
        /// </summary>
        public Int32 GetLocalVersion(Int32 nProject = -1)
        {
            if (nProject < 0)
            {
                if (m_nBranchProject >= 0)
                {
                    nProject = GetBranchProject();
                }
                else
                {
                    nProject = GetCurrentProject();
                }
            }

            UPDATE_PROJECT pInfo = Singleton<UpdateScheme>.Instance.GetProjectInfo(nProject);
            if (null != pInfo)
                return pInfo.nLocalVersion;

            return 0;
        }

        /// <summary>
        /// For example, 3221225472 bytes is above 1024^3 and gives "3.00GB", and 5242880 bytes is
        /// above 1024^2 and gives "5.00MB". Any exception during formatting returns a single space.
        /// </summary>
        public String FormatByteValue(UInt64 nByte)
        {
            try
            {
                float value = 0;
                if (nByte > 1024UL * 1024 * 1024)
                {
                    value = (float)nByte / (1024 * 1024 * 1024);
                    return string.Format("{0:f2}GB", value);
                }
                else if (nByte > 1024UL * 1024)
                {
                    value = (float)nByte / (1024 * 1024);
                    return string.Format("{0:f2}MB", value);
                }
                else if (nByte > 1024)
                {
                    value = (float)nByte / (1024 * 1024);
                    return string.Format("{0:f2}MB", value);
                }
                else
                {
                    value = (float)nByte / (1024 * 1024 * 1024);
                    return string.Format("{0:f2}MB", value);
                }
            }
            catch (Exception)
            {
                return " ";
            }
        }

        /// <summary>
        /// Passing m_nCurProject while it is still -1 makes GetLocalVersion fall back to the branch
        /// project. The result is empty when either version is 0.
        /// </summary>
        public String GetVer()
        {
            Int32 ver = GetLocalVersion(m_nCurProject);

            if (ver == 0 || m_dwLastestVersion == 0)
                return "";
            return String.Format(Api._GT("版本号:{0} / {1}"), ver, m_dwLastestVersion);
        }

        public bool GetProjectChanger()
        {
            return m_bProjectChanger;
        }

        public void DoRestart()
        {
            TRACE.WarningLn("CUpdateEngine DoRestart");
            PCReStart();
        }

        void PCReStart()
        {
        }
        #endregion

        // ITimerHandler override.
        public void OnTimer(TimerInfo ti)
        {
            OnUpdate();
        }

        public void SetForceSetup(Int32 nVersion, bool bForceSetup)
        {
            m_ForceSetup[nVersion] = bForceSetup;
        }

        /// <summary>
        /// A version never passed to SetForceSetup returns false.
        /// </summary>
        public bool GetForceSetup(Int32 nVersion)
        {
            bool bSetup;
            if (m_ForceSetup.TryGetValue(nVersion, out bSetup))
            {
                return bSetup;
            }
            return false;
        }

        //需要下载大小
        public String GetNeedDownloadSize()
        {
            return FormatByteValue(GetTotalBytesNeedDownload());
        }

        //已经下载大小
        public String GetFinishDownloadSize()
        {
            // Returns an empty string until some bytes are counted, rather than a formatted zero.
            UInt64 finishSize = m_CompletedBytes + m_DownloadedBytes;
            String valueText = String.Empty;
            if (finishSize != 0)
            {
                valueText = FormatByteValue(m_CompletedBytes + m_DownloadedBytes);
            }
            return valueText;
        }

        // 获取事件引擎.
        public IEventEngine GetEventEngine()
        {
            return m_eventEngine;
        }

        // 获取定时器管理器.
        public CTimerManager GetTimerAxis()
        {
            return m_TimerAxis;
        }

        // 获取线程池
        public CoroutinePoolExecutor GetCoroutinePool()
        {
            return m_CoroutinePoolExcutor;
        }

        // 获取下载引擎.
        public IDownloadEngine GetDownloadEngine()
        {
            return m_DownloadEngine;
        }

        /// <summary>
        /// Timers added to m_TimerAxis, including the one driving OnUpdate, fire from this
        /// dispatch.
        /// </summary>
        public void FixedUpdate()
        {
            m_TimerAxis.Dispatch(0);
        }
        #region FPS刷新
        private float accum = 0.0f;
        private int frames = 0;
        private float lastFps = 0.0f;
        private float updateFpsInterval = 0.5f;
        #endregion
        private void updateFPS()
        {
            lastFps = accum / frames;  //accum为每一帧花费的时间,frames为上一次记录帧数到现在的帧数
            accum = 0.0f;   //更新的计算FPS后重置
            frames = 0; //更新的计算FPS后重置
        }

        public float GetFps()
        {
            return lastFps;
        }

        public void SetNeedReStart(bool bNeedReStart)
        {
            m_bNeedReStart = bNeedReStart;
        }
        public bool GetNeedReStart()
        {
            return m_bNeedReStart;
        }

        public bool GetInitFinish()
        {
            return m_InitFinish;
        }

        public void SetInitFinish(bool bInitFinish)
        {
            m_InitFinish = bInitFinish;
        }

        /// <summary>
        /// A null value is logged and ignored, so the earlier download info stays in place.
        /// </summary>
        public void SetDownloadinfo(REMOTE_DOWNLOAD DownLoadInfo)
        {
            if (null == DownLoadInfo)
            {
                Help_Update.ErrorLn("CUpdateEngine SetDownloadinfo:DownLoadInfo==null");
                return;
            }
            m_Downloadinfo = DownLoadInfo;
        }

        public void SetBlockinfo(String szBlock)
        {
            m_szBlock = szBlock;
        }

        public String GetBlockinfo()
        {
            return m_szBlock;
        }
        public void SetQQinfo(String szQQ)
        {
            m_szQQ = szQQ;
        }
        public String GetQQinfo()
        {
            return m_szQQ;
        }

        public void SetiOS12Play(bool bPlay)
        {
            m_biOS12Play = bPlay;
        }

        public bool GetiOS12Play()
        {
            return m_biOS12Play;
        }

        public void SetProgressBarShow(int nVisible)
        {
        }

        public void SetProgressBarClientVer(int nVisible)
        {
        }

        public void SetNeedForceUpdateVer(int nVer)
        { 
          m_NeedForceUpdateVer = nVer;
        }

        public int GetNeedForceUpdateVer()
        {
            return m_NeedForceUpdateVer;
        }
        public void SetBillboardinfo(string szBillboard)
        {
            m_szBillboard = szBillboard;
        }
        public string GetBillboardinfo()
        {
            return m_szBillboard;
        }
        public void SetSubscribeinfo(string szSubscribe)
        {
            m_szSubscribe = szSubscribe;
        }
        public string GetSubscribeinfo()
        {
            return m_szSubscribe;
        }

        /// <summary>
        /// Stores the URL and logs it with a millisecond timestamp.
        /// </summary>
        public void SetMicroDownloadInfo(string szDownloadUrl)
        {
            m_szMicroDownloadUrl = szDownloadUrl;

            TRACE.TraceLn("[UpdateEngine]>>>> 设置微端下载使用的资源地址： " + szDownloadUrl +
                                                        " Date: " + DateTime.Now.ToString("yyyy--MM--dd HH:mm:ss:fff"));
        }

        public string GetMicroDownloadInfo()
        {
            return m_szMicroDownloadUrl;
        }

        public void SetMinipackinfo(bool bMinipack)
        {
            m_bMinipack = bMinipack;
        }
        public bool GetMinipackinfo()
        {
            return m_bMinipack;
        }
        /// <summary>
        /// Returns an empty string and logs an error if SetDownloadinfo has not stored any info
        /// yet.
        /// </summary>
        public String GetDownloadUrl()
        {
            if (null == m_Downloadinfo)
            {
                Help_Update.ErrorLn("CUpdateEngine GetDownloadUrl:m_Downloadinfo==null ");
                return String.Empty;
            }
            return m_Downloadinfo.szUrl;
        }

        public string GetChannelDownloadUrl()
        {
            return "";
        }


        /// <summary>
        /// Fires an OK/Cancel error message event with no URL and bQuit set. The UI side decides
        /// what happens next.
        /// </summary>
        public void PopMessage(String errorMsg)
        {
            SUpdateMessage msg;
            msg = new SUpdateMessage();
            msg.Type = EMMessageType.OK_CANCEL;
            msg.szMessage = errorMsg;
            msg.szUrl = string.Empty;
            msg.bQuit = true;
            msg.bLoc = true;
            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UpdateMessageType.SHOW_CONFIRM_ERROR_MESSAGE, 0, msg);
        }



        public bool RequestEntry(string strServerlistUrl, string strServerlistBakUrl)
        {
            return Singleton<ServiceEntry>.Instance.RequestEntry(strServerlistUrl, strServerlistBakUrl);
        }

        /// <summary>
        /// True only while the running flow is an UpdateFlow_CheckConfirm.
        /// </summary>
        private bool IsCheckConfirm()
        {
            IUpdateFlow pCurFlow = GetCurrentFlow();
            if (pCurFlow == null || !(pCurFlow is UpdateFlow_CheckConfirm))
            {
                return false;
            }
            return true;
        }
        //在版本更新的不弹出窗口的设置
        public void SetCheckConfirmFlag()
        {
            // Only an UpdateFlow_CheckConfirm flow is told its wait is over (it acts on
            // EM_FLOW_TIMEOUT). Any other current flow is left unchanged.
            if (!IsCheckConfirm())
                return;
            IUpdateFlow pCurFlow = GetCurrentFlow();
            if (pCurFlow == null)
            {
                return;
            }
            pCurFlow.SetFlag(EMUpdateFlowFlag.EM_FLOW_TIMEOUT, true);
        }

        /// <summary>
        /// Queues a GetLast flow for the current project with CheckConfirm off and unblocks the
        /// queue. The callback is passed to the flow. If another flow is running, the next OnUpdate
        /// releases it and runs this one.
        /// </summary>
        public void CheckNewVersion(Action CallBack = null)
        {
            UpdateFlow_GetLast pGetLast = new UpdateFlow_GetLast(m_nCurProject, CallBack);
            pGetLast.SetFlag(EMUpdateFlowFlag.CheckConfirm, false);
            AddFlow(pGetLast);
            NextFlow();
        }
        /// <summary>
        /// True as soon as any remote version passes the district and setup-type checks and is
        /// newer than GetLastestVersion. Only that version is logged.
        /// </summary>
        public bool GetNeedUpdate()
        {
            string szDistrict = Singleton<UpdateIni>.Instance.GetString("Login", "District", "");

            Dictionary<int, REMOTE_VERSION>.Enumerator it = m_RemoteVersionList.GetEnumerator();
            while (it.MoveNext())
            {
                REMOTE_VERSION remoteVer = it.Current.Value;

                if (!NeedUpdate(remoteVer, szDistrict))
                {
                    continue;
                }

                if (remoteVer.nVersion > GetLastestVersion())//比较版本高低
                {
                    TRACE.ErrorLn(String.Format("CUpdateEngine GetNeedUpdate: remoteVer.nVersion={0},GetLastestVersion()={1}", remoteVer.nVersion, GetLastestVersion()));
                    return true;
                }
            }

            return false;
        }
        //获取区域更新

        private bool NeedUpdate(REMOTE_VERSION ver, string strDistrict)
        {
            if (ver.strDistrictAllow != string.Empty)
            {
                // IndexOf is a substring match. For example, allow list "A,B" with district "B"
                // passes, and district "A" would also match "AB". A non-empty list with an empty
                // district fails.
                if (strDistrict == string.Empty || ver.strDistrictAllow.IndexOf(strDistrict) < 0)
                {
                    return false;
                }
            }

            if (ver.strDistrictNotAllow != string.Empty)
            {
                // A district found anywhere in the not-allowed list, or an empty district, rejects
                // the version.
                if (strDistrict == string.Empty || ver.strDistrictNotAllow.IndexOf(strDistrict) >= 0)
                {
                    return false;
                }
            }

            return GetNeedUpdateBySetupType(ver);
        }
        //获取更新设置
        private bool GetNeedUpdateBySetupType(REMOTE_VERSION ver)
        {
            // UT_BOTH is the default and resolves by the minipack flag. For example, with
            // GetMinipackinfo false, only versions of type UT_INSTALLPACK count.
            int setup_type = Singleton<UpdateIni>.Instance.GetInt("Update", "SetupType", (int)EMUpdateType.UT_BOTH);

            if (setup_type == (int)EMUpdateType.UT_BOTH)       // 跟随入口
            {
                if (false == Help_Update.GetUpdateEngine().GetMinipackinfo())
                    setup_type = (int)EMUpdateType.UT_INSTALLPACK;      // 全量
                else
                    setup_type = (int)EMUpdateType.UT_MINIPACK;      // 增量
            }

            return ver.nUpdateType == setup_type;
        }

        //切换版本更新地址
        public void SwitchVersionUrl()
        {
            // Toggles "/Buff" in the current project's remote URL and saves the scheme. For
            // example, "a/b/c" becomes "a/b/Buff/c", and that becomes "a/b/c" again.
            UPDATE_PROJECT pProj = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nCurProject);
            if (pProj == null)
            {
                return;
            }

            string buff = "/Buff";
            string url = pProj.strRemoteUrl;

            if (String.IsNullOrEmpty(url))
            {
                return;
            }

            // A match at index 0 is not counted, so that URL falls to the insert branch. Replace
            // removes every occurrence.
            if (url.IndexOf(buff) > 0)
            {
                url = url.Replace(buff, "");
            }
            else
            {
                // A URL with no "/" past its first character is left unchanged and the scheme is
                // not saved.
                int pos_index = url.LastIndexOf("/");
                if (pos_index < 1)
                {
                    return;
                }

                url = url.Insert(pos_index, buff);
            }

            pProj.strRemoteUrl = url;
            Singleton<UpdateScheme>.Instance.Save();
        }

        public bool GetIsDownload()
        {
            return m_bDownload;
        }

        public void SetIsDownload(bool bDownload)
        {
            m_bDownload = bDownload;
        }
        #region property : //
        private CTimerManager m_TimerAxis = null; ///< 定时器管理器
        private IEventEngine m_eventEngine = null; ///< 事件引擎
        private CDownloadEngine m_DownloadEngine = null;///< 下载引擎
        private CoroutinePoolExecutor m_CoroutinePoolExcutor = null; ///< 协程池
        #endregion

        private bool m_bDownload = false;//是否使用下载速度优化接口

        /// <summary>
        /// Set and read only through SetIsHaveNewVer and GetIsHaveNewVer.
        /// </summary>
        private bool IsHaveDownloadNewVer = false;
    }
}
