/*
 * Checks the current project's version through an IVersionVerify object and reacts to its
 * callbacks. Run looks up the project by the id given to the constructor, then either starts a
 * check or moves straight on when no version info is set. A match records the verified version,
 * saves the scheme and moves on. A mismatch winds the local version back and saves it, so the next
 * check treats the client as out of date, while a failed check moves on without changes. Release
 * cancels any pending check before releasing the verifier.
 */
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    //----------------------------------------------------------------------------------------------------------
    /// @brief
    /// 版本验证线程
    /// 1）判断是否新版本
    /// 2）判断是否兼容资源版本
    /// @remarks
    ///     1) 启动版本检测线程
    ///     2) 释放资源
    /// 


    public class UpdateFlow_Verify : IUpdateFlow, IVersionVerifyHandler
    {
        private int m_nProject = 0;
        private IVersionVerify m_pVerify = null;

        public UpdateFlow_Verify(int project)
        {
            m_nProject = project;
            m_pVerify = null;
        }

        public bool CanExit()
        {
            return false;
        }

        public bool Run()
        {
            TRACE.TraceLn("UpdateFlow_Verify .m_nProject =" + m_nProject.ToString());
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (project == null)
            {
                Help_Update.ErrorLn("UpdateFlow_CheckNew Run: project==null ,m_nProject=" + m_nProject.ToString());
                return false;
            }
            Help_Update.GetUpdateEngine().OutputMsg(UpdateDef.UPDATE_MSG_VERIFY_VERSION_START);
            if (project.strVersionInfo != string.Empty)
            {
                if (m_pVerify == null)
                    m_pVerify = CVersionVerify.CreateVersionVerify();
                // A positive nNeedCheckVersion takes priority; otherwise the local version is
                // checked.
                int nCheckVersion = project.nNeedCheckVersion > 0 ? project.nNeedCheckVersion : project.nLocalVersion;
                m_pVerify.VerifyVersion(nCheckVersion, project.strVersionInfo, this);
            }
            else
            {
                TRACE.TraceLn("UpdateFlow_Verify .NextFlow");
                Help_Update.GetUpdateEngine().NextFlow();
            }
            return true;
        }

        public void Release()
        {
            if (m_pVerify != null)
            {
                m_pVerify.CancelVerify(this);
                m_pVerify.Release();
                // Clearing the field lets a later Run create a new verifier.
                m_pVerify = null;
            }
        }

        public void SetFlag(EMUpdateFlowFlag flag, bool bState)
        {

        }

        public bool GetFlag(EMUpdateFlowFlag flag)
        {
            return false;
        }

        //////////////////////////////////////////////////////////////////////////

        public void onVersionMatch(int nVersion)
        {
            TRACE.TraceLn("UpdateFlow_Verify Success.m_nProject =" + m_nProject.ToString());
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (project != null)
            {
                project.nVerifiedVersion = project.nNeedCheckVersion > 0 ? project.nNeedCheckVersion : project.nLocalVersion;
                Singleton<UpdateScheme>.Instance.Save();
            }
            Help_Update.GetUpdateEngine().OutputLog(UpdateDef.UPDATE_MSG_VERIFY_VERSION_SUCCESS);
            Help_Update.GetUpdateEngine().NextFlow();
        }

        public void onVersionNotMatch(int nVersion, string szErrInfo)
        {
            Help_Update.GetUpdateEngine().OutputLog(UpdateDef.UPDATE_MSG_VERIFY_VERSION_FAILED);
            TRACE.TraceLn("UpdateFlow_CheckNew onVersionNotMatch ,nVersion=" + nVersion.ToString());

            //强制当前版本回退一个版本，以便强制更新
            UPDATE_PROJECT project = Singleton<UpdateScheme>.Instance.GetProjectInfo(m_nProject);
            if (project != null)
            {
                // With no trusted verified version, the middle two digits are pulled back: 14500
                // gives 45, so 1500 is taken off to make 13000; 12345 gives 23, which is not above
                // 30, so 700 is taken off to make 11645.
                if (project.nLocalVersion == project.nVerifiedVersion || project.nVerifiedVersion == 0)
                {
                    project.nVerifiedVersion = 0;
                    int value = project.nLocalVersion / 100;
                    value %= 100;
                    if (value > 30)
                    {
                        project.nLocalVersion -= (value - 30) * 100;
                    }
                    else
                    {
                        project.nLocalVersion -= 7 * 100;
                    }
                }
                else
                {
                    // Otherwise the local version falls back to the last version that passed
                    // verification.
                    project.nLocalVersion = project.nVerifiedVersion;
                }

                Singleton<UpdateScheme>.Instance.Save();
            }

            Help_Update.ErrorLn(string.Format("{0}{1}", Api._NGT("版本验证失败"), m_pVerify.GetErrorMessage()));
        }

        public void onVersionMatchFailed(int nVersion, string szErrInfo)
        {
            TRACE.TraceLn("UpdateFlow_CheckNew onVersionMatchFailed ,nVersion=" + nVersion.ToString());
            // Unlike a mismatch, a failed check leaves the saved versions untouched.
            Help_Update.GetUpdateEngine().NextFlow();
        }
    }

}
