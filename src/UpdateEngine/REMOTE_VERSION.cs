/*
 * Plain data holders for the update flow: one remote version entry, one download address, and one
 * project of the update scheme.
 */
using System.Collections.Generic;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// 远程版本列表中的一个版本（UpdateFlow_GetLast填写）
    /// </summary>
    public class REMOTE_VERSION
    {
        public int nVersion;
        public int nChangeToVer;                    ///< 安装后记录的本地版本，0为nVersion
        public int nUpdateType;                     ///< EMUpdateType
        /// <summary>
        /// ReadVersionList parses this with long.TryParse, so a missing or non-numeric file size
        /// leaves 0.
        /// </summary>
        public long nFileSize;                      ///< 更新包大小
        public bool bPartnerJump;                   ///< 渠道不允许：跳过下载和命令
        /// <summary>
        /// String and list fields start as empty values instead of null, so code can append to them
        /// or iterate them right after construction.
        /// </summary>
        public string strName = string.Empty;
        public string strBanner = string.Empty;
        public string strVersionInfo = string.Empty;
        public string strTorrentFile = string.Empty;
        public string strFileHash = string.Empty;   ///< 更新包的CRC32（HashHelper.ComputeCRC32）
        public string strBlockHash = string.Empty;
        public string strDistrictAllow = string.Empty;
        public string strDistrictNotAllow = string.Empty;
        public List<string> strHttpResources = new List<string>();    ///< 更新包的下载地址，[0]为主地址
        public List<string> strExecuteList = new List<string>();      ///< 下载后执行的命令
        public List<int> nAllowPartners = new List<int>();
        public List<int> nLimitPartners = new List<int>();
    }

    public class REMOTE_DOWNLOAD
    {
        /// <summary>
        /// ReadVersionList sets this only when the list root carries the download URL attribute.
        /// </summary>
        public string szUrl = string.Empty;
    }

    /// <summary>
    /// 更新方案中的一个工程。UpdateScheme按ref读写这些字段
    /// </summary>
    public class UPDATE_PROJECT
    {
        public string strName = string.Empty;
        public string strAlias = string.Empty;
        public string strShowName = string.Empty;
        public string strRemoteUrl = string.Empty;  ///< 远程版本列表
        public string strBackupUrl = string.Empty;  ///< 远程版本列表的备用地址
        public string strTorrentFile = string.Empty;
        public string strTempDir = string.Empty;    ///< 下载目录（相对GetRootDir()）
        public string strBannerUrl = string.Empty;
        public string strVersionInfo = string.Empty;
        public string strDistrictAllow = string.Empty;
        public string strDistrictLimit = string.Empty;
        public int nLocalVersion;
        public int nVerifiedVersion;
        public int nNeedCheckVersion;
        public List<string> strExecuteList = new List<string>();      ///< 更新完成后执行的回调命令
    }
}
