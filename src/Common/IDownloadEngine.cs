/*
 * Declares the download engine contract: create a task for a url, start it, poll its
 * CDownloadInfo, add further sources and delete it when done. Every task is named by the id that
 * CreateHttpDownloadTask returned.
 */
namespace calrivio.Common
{
    /// <summary>
    /// 下载源的类型
    /// </summary>
    public enum EMSourceType
    {
        /// <summary>
        /// HTTP is the only source type, and it is the only one CDownloadEngine.AddSourceToTask
        /// accepts.
        /// </summary>
        enSourceTypeHTTP,
    }

    /// <summary>
    /// 下载任务的状态。第一个值是CDownloadInfo.nState的默认值，不是结束状态
    /// </summary>
    public enum DownloadTaskState
    {
        enCreated,
        enStarted,
        enFinished,
        enFailed,
    }

    /// <summary>
    /// 下载引擎：任务由一个id表示，uint.MaxValue表示失败。所有调用都在驱动定时器的线程上进行
    /// </summary>
    public interface IDownloadEngine
    {
        /// <summary>
        /// 创建一个HTTP下载任务，url是它的第一个下载源。saveName为空时取url最后一个'/'之后的部分，
        /// 相对的saveDir以工作目录为起点。bResume是续传的请求：一次普通的GET总是从头取整个文件，
        /// 所以它不改变下载的做法
        /// </summary>
        uint CreateHttpDownloadTask(string szUrl, string szSaveName, string szSaveDir, bool bResume = false);

        /// <summary>
        /// 建立目录、打开文件并开始连接下载源。失败时返回false，GetDownloadInfo给出szErrorMsg
        /// </summary>
        bool StartDownloadTask(uint dwTaskID);

        /// <summary>
        /// 任务当前状态的一份拷贝；只有未知的id返回null
        /// </summary>
        CDownloadInfo GetDownloadInfo(uint dwTaskID);

        /// <summary>
        /// 给任务再加一个下载源。未知的任务、不支持的类型、无效的url或已有的同一个源返回false
        /// </summary>
        bool AddSourceToTask(uint dwTaskID, EMSourceType type, string szUrl, string szExtra, ushort wPort, uint dwFlags);

        /// <summary>
        /// 停止并删除任务，关闭它的文件。可重复调用，未知的id不做任何事
        /// </summary>
        void DeleteDownloadTask(uint dwTaskID);
    }
}
