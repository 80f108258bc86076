/*
 * Decides how a pending update continues once the engine signals a timeout. If the partner rules
 * exclude this client, it goes straight to UpdateFlow_Execute with bPartnerJump set. A version
 * with no torrent goes to UpdateFlow_Download, and any other version fails. Run makes no decision
 * itself: it may queue a fresh copy of this flow and then advances, so the real work happens in
 * SetFlag.
 */
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    public class UpdateFlow_CheckConfirm : IUpdateFlow
    {
        int m_nProject;
        bool m_bIsForce;

        public UpdateFlow_CheckConfirm(int project, bool bIsForce = false)
        {
            m_nProject = project;
            m_bIsForce = bIsForce;
        }

        public bool CanExit()
        {
            return true;
        }
        public bool Run()
        {
            // When GetProjectChanger returns true or the force flag is set, a new instance with
            // the same project and force setting is queued before moving on.
            if (Help_Update.GetUpdateEngine().GetProjectChanger() || m_bIsForce)
            {
                Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_CheckConfirm(m_nProject, m_bIsForce));
            }
            Help_Update.GetUpdateEngine().NextFlow();
            return true;
        }
        public void Release()
        {
        }
        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {
            // Every flag other than EM_FLOW_TIMEOUT is ignored, and bState is never read.
            if (flag != EMUpdateFlowFlag.EM_FLOW_TIMEOUT)
                return;
            REMOTE_VERSION pRemoteVer = Help_Update.GetUpdateEngine().GetRemoteVersion();
            if (null == pRemoteVer)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckConfirm :OnTimer pRemoteVer==null");
                Help_Update.GetUpdateEngine().OutputErrorMsg(UpdateDef.UPDATE_MSG_FAILED, C_ERROR_CODE._DEFAULT_ERROR);
                return;
            }
            // When the partner rules exclude this client, the download is skipped: progress is
            // forced to 100 and UpdateFlow_Execute applies the version as a partner jump.
            if (!CheckPartnerInfo(pRemoteVer))
            {
                pRemoteVer.bPartnerJump = true;
                Help_Update.GetUpdateEngine().SetProgress(100);
                Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Execute(m_nProject));
                Help_Update.GetUpdateEngine().NextFlow();
                return;
            }
            //如果没有种子文件，就使用http下载
            if (pRemoteVer.strTorrentFile == string.Empty)
            {
                Help_Update.GetUpdateEngine().SetProgress(100);
                Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_Download(m_nProject));
                Help_Update.GetUpdateEngine().NextFlow();
                return;
            }
            // A torrent cannot be downloaded here: the update fails instead of waiting.
            Help_Update.GetUpdateEngine().OutputErrorMsg(UpdateDef.UPDATE_MSG_FAILED, C_ERROR_CODE._DEFAULT_ERROR);
        }
        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            return true;
        }

        bool CheckPartnerInfo(REMOTE_VERSION remoteVer)
        {
            // The allow list is checked first, so a partner found in both lists passes. For
            // partner ID 7, allow [7] with limit [7] gives true, and allow [3] with limit [7]
            // gives false.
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
    }
}
