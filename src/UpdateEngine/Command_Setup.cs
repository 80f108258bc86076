/*
 * Two commands that hand their work to asynchronous code and report back to an UpdateFlow_Execute.
 * setup starts a SetupMPK install; updateBuiltIn rewrites one asset-list record and reloads the
 * list in a coroutine. Each Execute returns true once the work has started, not when it finishes.
 * The flow is continued later through the stored process handle.
 */
using System.Collections;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    /// brief	安装补丁包：SetupMPK把包里的文件装进目录、把其中的mpk合并进本地包，完成后继续执行流程
    public class Command_Setup : Command
    {
        UpdateFlow_Execute m_hProcess;

        public Command_Setup()
            : base("setup", Api._GT("安装补丁包"))
        {
            m_hProcess = null;
            DeclareStrParam("", "", false, "file", Api._GT("补丁包路径."));
            DeclareStrParam("", "", false, "dir", Api._GT("安装目录."));
            DeclareIntParam("", 1, true, "overwrite", Api._GT("是否覆盖已有文件"));
        }

        /// <summary>
        /// Clone does not copy m_hProcess, so SetProcessHandle must be called on the clone itself,
        /// before Execute, for the flow to be continued.
        /// </summary>
        public override ICommand Clone()
        {
            return new Command_Setup();
        }

        public void SetProcessHandle(UpdateFlow_Execute Handle)
        {
            m_hProcess = Handle;
        }

        public object GetProcessHandle()
        {
            return m_hProcess;
        }

        /// <summary>
        /// 安装在协程池里进行，这里只启动它。成功时SetupMPK调用流程的OnEvent，失败时输出错误
        /// </summary>
        public override bool Execute()
        {
            string szFile = string.Empty;
            string szDir = string.Empty;
            // Overwrite defaults to 1. Only the value 1 counts as overwrite; 0, 2 or any other
            // number passes false as the overwrite flag.
            int iOverwrite = 1;

            if (!GetStrParam("unnamed0", ref szFile))
            {
                Help_Update.ErrorLn("Command_Setup unnamed0 Error");
                return false;
            }
            GetStrParam("unnamed1", ref szDir);
            GetIntParam("unnamed2", ref iOverwrite);

            FilloutPath(ref szFile);
            // The install directory is only filled out. It does not go through ToggleFullPath like
            // the package path.
            FilloutPath(ref szDir);

            // 相对路径以工作目录为起点，和下载目录一致
            CPath Path = new CPath(szFile);
            CPath.ToggleFullPath(ref Path);

            SetupMPK pSetup = new SetupMPK();
            pSetup.SetProcessHandle(m_hProcess);
            pSetup.StartSetupThread(Path.str, szDir, iOverwrite == 1);

            return true;
        }
    }

    /// brief	更新内置资源：把资源列表中的一条记录改成当前工程的本地版本，重新读入列表后继续执行流程
    public class Command_UpdateBuiltInAsset : Command
    {
        UpdateFlow_Execute m_hProcess;

        public Command_UpdateBuiltInAsset()
            : base("updateBuiltIn", Api._GT("更新内置资源"))
        {
            m_hProcess = null;
            DeclareIntParam("", 0, false, "asset", Api._GT("资源编号."));
        }

        public override ICommand Clone()
        {
            return new Command_UpdateBuiltInAsset();
        }

        public void SetProcessHandle(UpdateFlow_Execute Handle)
        {
            m_hProcess = Handle;
        }

        public object GetProcessHandle()
        {
            return m_hProcess;
        }

        public override bool Execute()
        {
            int nAsset = 0;
            if (!GetIntParam("unnamed0", ref nAsset))
            {
                Help_Update.ErrorLn("Command_UpdateBuiltInAsset unnamed0 Error");
                return false;
            }

            // A missing record is created with this asset number. An existing record keeps its
            // other fields, such as szMain and nSetupType; only nVer, nExternal and nLocal change.
            AssetBundleListInfo info = Singleton<ResourceConfigManager>.Instance.GetAssetBundleListData(nAsset);
            if (info == null)
            {
                info = new AssetBundleListInfo();
                info.szName = nAsset;
            }
            info.nVer = Help_Update.GetUpdateEngine().GetLocalVersion(Help_Update.GetUpdateEngine().GetCurrentProject());
            info.nExternal = 1;
            info.nLocal = 1;
            // The record is stored and the whole list is written to disk before the reload,
            // because Reload reads the list back from that file.
            Singleton<ResourceConfigManager>.Instance.AddAssetBundleListData(info);
            Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();

            CoroutineManager.Instance.Start(Reload());
            return true;
        }

        private IEnumerator Reload()
        {
            yield return new WaitForIEnumerator(Singleton<ResourceConfigManager>.Instance.ReloadAssetBundleInfo());
            // On a failed reload OnEvent is not called, so the flow is not continued from here.
            if (!Singleton<ResourceConfigManager>.Instance.GetReloadSucc())
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(UpdateDef.UPDATE_MSG_VALIDITY_ERROR, C_ERROR_CODE._DEFAULT_ERROR);
                yield break;
            }

            if (m_hProcess != null)
            {
                m_hProcess.OnEvent(null);
            }
        }
    }
}
