using System;
using calrivio.Common;
using System.Threading;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// Runs the project's execute list after updating and then unblocks the engine for the next
    /// flow.
    /// </summary>
    public class UpdateFlow_Callback : IUpdateFlow
    {
        private Int32 m_nProject;
        private Thread m_hWaitThread;
        private EventWaitHandle m_hWaitEvent;
        private Object m_hWaitProcess;
        private Int32 m_nCallIndex;

        public UpdateFlow_Callback(Int32 id)
        {
            m_nProject = id;
            m_hWaitThread = null;
            m_hWaitEvent = null;
            m_hWaitProcess = null;
            m_nCallIndex = 0;
        }

        void CallbackThreadProc(Object pParam)
        {
            OnExecute();
        }

        public bool CanExit()
        {
            return true;
        }

        /// <summary>
        /// Always returns true. Command failures are reported through OutputErrorMsg, and in that
        /// case NextFlow is not called, so the engine stays blocked.
        /// </summary>
        public bool Run()
        {
            TRACE.TraceLn("UpdateFlow_Callback running...");
            Help_Update.GetUpdateEngine().OutputLog(UpdateDef.UPDATE_MSG_CALLBACK_APPLICATION);
            OnExecute();

            return true;
        }

        public void OnExecute()
        {
            UPDATE_PROJECT pInfo = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (pInfo == null)
            {
                return;
            }

            // A list resumed after a Run command goes on from the command after it.
            for (Int32 i = m_nCallIndex; i < pInfo.strExecuteList.Count; ++i)
            {
                string szLine = pInfo.strExecuteList[i];
                ICommand pCommand = CommandFactory.GetCommandFactory().CreateCommand(szLine);
                // Stops at the first invalid or failing command. The commands after it are not
                // run.
                if (null == pCommand || !pCommand.Parse(szLine))
                {
                    string status = String.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("命令格式不合法!"));
                    Help_Update.GetUpdateEngine().OutputErrorMsg(status, C_ERROR_CODE._DEFAULT_ERROR);
                    return;
                }

                if (!pCommand.Execute())
                {
                    string status = String.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, pCommand.GetError());
                    Help_Update.GetUpdateEngine().OutputErrorMsg(status, C_ERROR_CODE._DEFAULT_ERROR);
                    return;
                }
                // A Run command hands the rest of the list to the wait thread, which goes on with
                // the command after it and then calls NextFlow.
                if (pCommand.GetCommandName() == UpdateDef.COMMAND_RUN)
                {
                    m_nCallIndex = i + 1;
                    m_hWaitProcess = ((Command_Run)pCommand).GetProcessHandle();
                    m_hWaitThread = new Thread(new ParameterizedThreadStart(CallbackThreadProc));
                    m_hWaitThread.Start(this);
                    return;
                }
            }

            Help_Update.GetUpdateEngine().NextFlow();
        }

        /// <summary>
        /// Drops the wait thread if one was created; it ends by itself with the list, so it is not
        /// aborted.
        /// </summary>
        public void Release()
        {
            if (m_hWaitThread != null)
            {
                m_hWaitThread = null;
            }
        }

        // IUpdateFlowFlagInterface.
        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {

        }
        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            return false;
        }
    }
}
