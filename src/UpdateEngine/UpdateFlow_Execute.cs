    /*
     * Applies the chosen remote version to the local project record and runs its command list. Run
     * forwards to OnEvent, which copies version info, local version and banner into the project,
     * then takes commands off the head of strExecuteList one at a time. Commands given this flow
     * as a process handle, and the exit and message commands, end OnEvent right after they start,
     * leaving the rest of the list in place. Other commands run in line, and once the list is
     * empty UpdateOK saves the update scheme and queues UpdateFlow_GetLast.
     */
    using System;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    public class UpdateFlow_Execute : IUpdateFlow
    {
        int m_nProject;
        object m_hWaitThread;
        object m_hWaitEvent;
        /// <summary>
        /// Receives the handle returned by the waiting command started last.
        /// </summary>
        object m_hWaitProcess;
        public UpdateFlow_Execute(int id)
        {
            m_nProject = id;
            m_hWaitThread = null;
            m_hWaitEvent = null;
            m_hWaitProcess = null;
        }

        public bool CanExit()
        {
            // This is the only flow among these whose CanExit returns false.
            return false;
        }
        public bool Run()
        {
            TRACE.TraceLn("UpdateFlow_Execute running...");
            Help_Update.GetUpdateEngine().OutputMsg(UpdateDef.UPDATE_MSG_EXECUTE_UPDATE);
            OnEvent(null);
            return true;
        }
        /// <summary>
        /// Each call starts again from the project record and the current head of the command list,
        /// so a later call continues where the previous one stopped.
        /// </summary>
        public void OnEvent(IAsyncResult result)
        {
            TRACE.TraceLn("UpdateFlow_Execute OnEvent");
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (null == project)
            {
                string strMsg = string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("数据丢失"));
                Help_Update.GetUpdateEngine().OutputErrorMsg(strMsg, C_ERROR_CODE._DEFAULT_ERROR);
                return;
            }
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_Execute OnEvent pRemoteVer==null");
                Help_Update.GetUpdateEngine().OutputErrorMsg(string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("数据丢失")), C_ERROR_CODE._DEFAULT_ERROR);
                return;
            }
            // A partner jump drops the version's change-to number, banner, version info and
            // commands. It also sets nNeedCheckVersion to the local version before that version is
            // overwritten below. Example: local 5 and remote 8 with a jump gives nNeedCheckVersion
            // 5 and nLocalVersion 8; without a jump both become 8.
            if (pRemoteVer.bPartnerJump)
            {
                pRemoteVer.nChangeToVer = 0;
                pRemoteVer.strBanner = string.Empty;
                pRemoteVer.strVersionInfo = string.Empty;
                pRemoteVer.strExecuteList.Clear();
                project.nNeedCheckVersion = project.nLocalVersion;
            }
            //设置版本信息
            if (!string.IsNullOrEmpty(pRemoteVer.strVersionInfo))
            {
                project.strVersionInfo = pRemoteVer.strVersionInfo;
            }
            //设置本地版本
            if (pRemoteVer.nChangeToVer > 0)
            {
                project.nLocalVersion = pRemoteVer.nChangeToVer;
            }
            else
            {
                project.nLocalVersion = pRemoteVer.nVersion;

            }
            if (!pRemoteVer.bPartnerJump)
            {
                project.nNeedCheckVersion = project.nLocalVersion;
            }
            if (pRemoteVer.strBanner != string.Empty)
            {
                project.strBannerUrl = pRemoteVer.strBanner;
            }

            //执行脚本
            TRACE.TraceLn("UpdateFlow_Execute Do Command ：Count= " + pRemoteVer.strExecuteList.Count);

            // Each pass handles the head of the list; a command that fails to parse stays in the
            // list because removal happens only after parsing succeeds.
            while (pRemoteVer.strExecuteList.Count > 0)
            {
                string szCommand = pRemoteVer.strExecuteList[0];
                if (string.IsNullOrEmpty(szCommand))
                {
                    TRACE.TraceLn("UpdateFlow_Execute Do Command ：szCommand IsNullOrEmpty");
                }
                TRACE.TraceLn("UpdateFlow_Execute Do Command:" + szCommand);
                ICommand cmd = CommandFactory.GetCommandFactory().CreateCommand(szCommand);
                // A null command from the factory, or a failed parse, stops the run with a format
                // error.
                if (cmd == null || (cmd.Parse(szCommand) == false))
                {
                    string strMsg = string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("命令格式不合法!"));
                    Help_Update.GetUpdateEngine().OutputErrorMsg(strMsg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn(strMsg + "szCommand=" + szCommand);
                    return;
                }
                pRemoteVer.strExecuteList.Remove(pRemoteVer.strExecuteList[0]);
                // These commands get this flow as their process handle and OnEvent returns right
                // after starting them, so the remaining commands wait for a later OnEvent call.
                if (cmd.GetCommandName() == "run")
                {
                    Command_Run pRun = (Command_Run)cmd;
                    pRun.SetProcessHandle(this);
                    m_hWaitProcess = pRun.GetProcessHandle();
                    pRun.Execute();
                    return;
                }
                else if (cmd.GetCommandName() == "exec")
                {
                    Command_Exec pExec = (Command_Exec)cmd;
                    pExec.SetProcessHandle(this);
                    m_hWaitProcess = pExec.GetProcessHandle();
                    pExec.Execute();
                    return;
                }
                else if (cmd.GetCommandName() == "replace")
                {
                    Command_Replace pReplace = (Command_Replace)cmd;
                    pReplace.SetProcessHandle(this);
                    m_hWaitProcess = pReplace.GetProcessHandle();
                    pReplace.Execute();
                    return;
                }
                else if (cmd.GetCommandName() == "setup")
                {
                    Command_Setup pSetup = (Command_Setup)cmd;
                    pSetup.SetProcessHandle(this);
                    m_hWaitProcess = pSetup.GetProcessHandle();
                    pSetup.Execute();
                    return;
                }
                else if (cmd.GetCommandName() == "exit")
                {
                    // The exit and message commands set progress to 100 before executing, and they
                    // also end this call.
                    Help_Update.GetUpdateEngine().SetProgress(100);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("系统重启！！"), C_ERROR_CODE._DEFAULT_ERROR);
                    cmd.Execute();
                    return;
                }
                else if (cmd.GetCommandName() == "message")
                {
                    Help_Update.GetUpdateEngine().SetProgress(100);
                    cmd.Execute();
                    return;
                }
                else if (cmd.GetCommandName() == "updateBuiltIn")
                {
                    Command_UpdateBuiltInAsset assetCmd = (Command_UpdateBuiltInAsset)cmd;
                    assetCmd.SetProcessHandle(this);
                    m_hWaitProcess = assetCmd.GetProcessHandle();
                    assetCmd.Execute();
                    return;
                }
                else if (cmd.Execute() == false)
                {
                    string strMsg = string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, cmd.GetError());
                    Help_Update.GetUpdateEngine().OutputErrorMsg(strMsg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn(strMsg + "szCommand=" + szCommand);
                    return;
                }
            }

            // Reached only after every remaining command has run in line.
            UpdateOK();
        }

        public void Release()
        {
            if (m_hWaitEvent != null)
            {
                m_hWaitEvent = null;
            }
            if (m_hWaitThread != null)
            {
                m_hWaitThread = null;
            }
        }
        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {
        }
        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            return false;
        }
        /// <summary>
        /// Saves the update scheme. On success it queues UpdateFlow_GetLast with a null second
        /// argument; on failure it only logs an error and queues nothing.
        /// </summary>
        void UpdateOK()
        {
            TRACE.TraceLn("UpdateFlow_Execute UpdateOK");
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_Execute UpdateOK pRemoteVer==null");
            }
            int nVersion = pRemoteVer.nVersion;
            // 路径存储
            if (!Singleton<UpdateScheme>.Instance.Save())
            {
                string strInfo = string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("存储配置脚本失败!"));
                Help_Update.GetUpdateEngine().OutputLog(strInfo);
            }
            else
            {
                Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_GetLast(m_nProject, null));
                Help_Update.GetUpdateEngine().NextFlow();
            }
        }
    }
}
