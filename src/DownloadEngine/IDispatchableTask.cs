/*
 * Declares what the schedulers need from a download task: its data manager, which reports the
 * file's total size, the byte ranges still undownloaded, and completion.
 */
namespace calrivio.DownloadEngine
{
    /// <summary>
    /// 任务的数据管理：文件多大，哪些字节还没有下载
    /// </summary>
    public interface IDataManager
    {
        /// <summary>
        /// 没有未下载的字节时为true
        /// </summary>
        bool IsAllCompleted();

        range_queue GetUndownloadRanges();

        ulong GetTotalSize();
    }

    /// <summary>
    /// 可由连接调度器和分块调度器调度的下载任务；调度器以它的引用为键
    /// </summary>
    public interface IDispatchableTask
    {
        IDataManager GetDataManagerPtr();
    }
}
