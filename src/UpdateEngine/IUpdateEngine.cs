/*
 * Declares the update engine interface, the update scheme and install type enums, and the two
 * error codes passed to OutputErrorMsg.
 */
namespace calrivio.UpdateEngine
{
    /// <summary>
    /// 更新引擎（CUpdateEngine），宿主通过Api.SetUpdateEngine登记
    /// </summary>
    public interface IUpdateEngine
    {
    }

    /// <summary>
    /// 更新方案的来源：Updater读发布方案，BlockDownload读分块下载方案
    /// </summary>
    public enum EMUpdateSchemeType
    {
        enOther,
        enRelease,                                  ///< 本地没有时从GameIni的AndroidUpdateScheme下载
        enPatch,                                    ///< 本地没有时从GetBlockinfo()+名字+".xml"下载
        /// <summary>
        /// Updater and BlockDownload are aliases with the same values as enRelease and enPatch, so
        /// either name compares equal to its pair.
        /// </summary>
        Updater = enRelease,
        BlockDownload = enPatch,
    }

    /// <summary>
    /// 版本的安装类型（设置Update/SetupType，REMOTE_VERSION.nUpdateType）
    /// </summary>
    public enum EMUpdateType
    {
        UT_INSTALLPACK = 0,                         ///< 全量
        UT_MINIPACK = 1,                            ///< 增量
        UT_BOTH = 3,                                ///< 跟随入口
    }

    public static class C_ERROR_CODE
    {
        public const int _NO_ERROR = 0;
        public const int _DEFAULT_ERROR = 1;
    }
}
