/*
 * Defines the version-check contract. A verifier takes a version and a version-info address and
 * reports one of three outcomes to a handler. A pending check can be cancelled per handler.
 */
namespace calrivio.UpdateEngine
{
    /// <summary>
    /// 按版本信息文件（HTTP地址或本地XML）验证版本，结果交给IVersionVerifyHandler
    /// </summary>
    public interface IVersionVerify
    {
        /// <summary>
        /// The three results correspond by name to the handler's three callbacks: match, not match,
        /// and could not check.
        /// </summary>
        enum EvoReturn
        {
            VV_COULD_NOT_CHECK,
            VV_VERSION_NOT_MATCH,
            VV_VERSION_MATCH,
        }

        void VerifyVersion(int nVersion, string szVersionInfoURL, IVersionVerifyHandler pHandler);
        void CancelVerify(IVersionVerifyHandler pHandler);
        string GetErrorMessage();
        void Release();
    }

    public interface IVersionVerifyHandler
    {
        void onVersionMatch(int nVersion);
        void onVersionNotMatch(int nVersion, string szErrInfo);
        void onVersionMatchFailed(int nVersion, string szErrInfo);
    }

    /// <summary>
    /// 一个等待中的验证请求
    /// </summary>
    public struct VERSION_VERIFY_DATA
    {
        public string strVersionInfoURL;
        public IVersionVerifyHandler pHandler;
        public int nVersion;
    }
}
