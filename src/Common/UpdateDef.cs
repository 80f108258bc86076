/*
 * Collects the string constants of the update engine: the scheme file name, scheme variable
 * tokens, and the element and attribute names of the update scheme and the remote version list. It
 * also holds the status and error texts shown to the player. ServerFiles writes a version list
 * with these names and reads the scheme's remote_version url through the same names.
 */
namespace calrivio.Common
{
    /// <summary>
    /// 更新引擎的常量：更新方案变量、方案和版本列表的XML名字、消息文字。
    /// 指向服务器的地址不在这里写死，由设置给出（GameIni、PlayerPref），这里的默认值为空
    /// </summary>
    public static class UpdateDef
    {
        // 更新方案文件名（不带".xml"）
        public const string UPDATE_SCHEME_FILE = "UpdateScheme";
        // 更新方案的下载地址：默认为空，由GameIni的AndroidUpdateScheme给出
        public const string ANDROID_UPDATE_SCHEME_FILE_SER = "";
        // 登录服务入口：默认为空，由PlayerPref的Loginservice_entry/Loginbackup_entry给出
        public const string INIT_URL_ANDROID_SERVICEENTRY = "";
        public const string INIT_URL_ANDROID_BACKUPENTRY = "";

        public const string COMMAND_RUN = "run";

        // 方案变量：命令和路径里的这些记号按原样替换成变量值
        public const string SCHEME_UPDATE_DIR = "%UPDATE_DIR%";
        /// <summary>
        /// These tokens appear inside commands and paths; for example, ServerFiles writes the
        /// command "setup %DOWNLOAD_DIR%2.mpk %UPDATE_DIR%game/".
        /// </summary>
        public const string SCHEME_CALLBACK_DIR = "%CALLBACK_DIR%";
        public const string SCHEME_CALLBACK_CMD = "%CALLBACK_CMD%";
        public const string SCHEME_DOWNLOAD_DIR = "%DOWNLOAD_DIR%";
        public const string SCHEME_FILE_NAME = "%FILE_NAME%";
        public const string SCHEME_MODULE_NAME = "%MODULE_NAME%";
        public const string SCHEME_WINDOW_DIR = "%WINDOW_DIR%";
        public const string SCHEME_SYSTEM_DIR = "%SYSTEM_DIR%";

        // 更新方案XML
        public const string UPDATE_ROOT_NAME = "update_scheme";
        public const string UPDATE_PROJECT_NAME = "project";
        public const string UPDATE_ATTR_NAME = "name";
        public const string UPDATE_ATTR_ALIAS = "alias";
        public const string UPDATE_ATTR_SHOWNAME = "showname";
        public const string UPDATE_ATTR_REMOTEVER = "remote_version";
        public const string UPDATE_ATTR_BACKUPURL = "backup_url";
        public const string UPDATE_ATTR_LOCALVER = "local_version";
        public const string UPDATE_ATTR_TORRENT = "torrent";
        public const string UPDATE_ATTR_VERIFIEDVER = "verified_version";
        public const string UPDATE_ATTR_TEMPDIR = "temp_dir";
        public const string UPDATE_ATTR_BANNER = "banner";
        public const string UPDATE_ATTR_VERSIONINFO = "version_info";
        public const string UPDATE_ATTR_DISTRICT_ALLOW = "district_allow";
        public const string UPDATE_ATTR_DISTRICT_LIMIT = "district_limit";
        public const string UPDATE_NODE_MINIPACK = "minipack";
        public const string UPDATE_ATTR_CALLBACK = "callback";
        public const string UPDATE_ATTR_COMMAND = "command";
        public const string UPDATE_ATTR_URL = "url";
        public const string UPDATE_ATTR_VERSION = "ver";
        public const string UPDATE_ATTR_DIR = "dir";

        // 远程版本列表XML（UpdateFlow_GetLast读取）
        public const string UPDATE_LIST_ROOT_NAME = "version_list";
        /// <summary>
        /// In the list ServerFiles writes, each version element carries ver, file_size and
        /// file_hash, the last being the package CRC32. It holds one http child with the package
        /// url and one execute child with the install command.
        /// </summary>
        public const string UPDATE_LIST_FORCE_UPDATE_VER = "force_update_ver";
        public const string UPDATE_LIST_DOWNLOAD_URL = "download_url";
        public const string UPDATE_LIST_VERSION_NAME = "version";
        public const string UPDATE_LIST_CHANGE_TO_VER = "change_to_ver";
        public const string UPDATE_LIST_UPDATE_TYPE = "update_type";
        public const string UPDATE_LIST_FILE_SIZE = "file_size";
        public const string UPDATE_LIST_FILE_HASH = "file_hash";
        public const string UPDATE_LIST_BLOCK_HASH = "block_hash";
        public const string UPDATE_LIST_DISTRICT_NOT_ALLOW = "district_not_allow";
        public const string UPDATE_LIST_FORCE = "force";
        public const string UPDATE_LIST_HTTP = "http";
        public const string UPDATE_LIST_EXECUTE = "execute";
        public const string UPDATE_LIST_ALLOW_PARTNER = "allow_partner";
        public const string UPDATE_LIST_LIMIT_PARTNER = "limit_partner";
        public const string UPDATE_LIST_ATTR_ID = "id";

        // 消息
        public const string UPDATE_MSG_READ_SCHEME_FAILED = "读取更新配置失败!";
        public const string UPDATE_MSG_GET_LAST = "正在获取版本信息...";
        /// <summary>
        /// Texts with {0} are string.Format templates that take one argument, such as error detail;
        /// the others are shown as they are.
        /// </summary>
        public const string UPDATE_MSG_GET_LAST_ERROR = "获取版本信息失败![{0}]";
        public const string UPDATE_MSG_CHECK_NEW_LIST = "正在检查新版本...";
        public const string UPDATE_MSG_NO_NEW_VERSION = "已经是最新版本";
        public const string UPDATE_MSG_DOWNLOAD_FILES = "正在下载更新文件...";
        public const string UPDATE_MSG_DOWNLOAD_ERROR = "下载更新文件失败{0}";
        public const string UPDATE_MSG_EXECUTE_UPDATE = "正在安装更新...";
        public const string UPDATE_MSG_EXECUTE_ERROR = "安装更新失败:{0}";
        public const string UPDATE_MSG_INIT_INSTALL = "正在初始化资源...";
        public const string UPDATE_MSG_VALIDITY_ERROR = "资源校验失败,请重新启动游戏!";
        public const string UPDATE_MSG_VERIFY_VERSION_START = "正在验证版本...";
        public const string UPDATE_MSG_VERIFY_VERSION_SUCCESS = "版本验证成功";
        public const string UPDATE_MSG_VERIFY_VERSION_FAILED = "版本验证失败";
        public const string UPDATE_MSG_CALLBACK_APPLICATION = "更新完成,正在启动游戏...";
        public const string UPDATE_MSG_FAILED = "更新失败!";
    }
}
