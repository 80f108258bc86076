/*
 * Contracts between the engine and its download sources. A resource, known by its ID, creates and
 * owns up to GetMaxPipeAllow() pipes. Each pipe is one connection that reports its state and
 * throughput for each direction, the ranges it is waiting for, and the ranges its source holds.
 */
namespace calrivio.DownloadEngine
{
    public enum EMPIPE_MSG
    {
        SET_PREFERENTIAL_CONNECTION,
    }

    public enum EMPIPE_DIR
    {
        PIPE_DIR_DOWNLOAD,
        PIPE_DIR_UPLOAD,
    }

    /// <summary>
    /// CHttpPipe moves from CLOSED to OPENING on Open, to TRANSFERING on its first data, and to
    /// ERROR on failure; Close or the end of a GET puts it back to CLOSED.
    /// </summary>
    public enum EMPIPE_STATE
    {
        PIPE_STATE_CLOSED,
        PIPE_STATE_OPENING,
        PIPE_STATE_TRANSFERING,
        PIPE_STATE_ERROR,
    }

    /// <summary>
    /// 与一个下载源之间的一条连接
    /// </summary>
    public interface IDataPipe
    {
        /// <summary>
        /// 开始连接；结果在之后的状态里看到，不会在调用中回到调度器
        /// </summary>
        bool Open();

        void Close();

        void OnMessage( uint msg, uint param );

        EMPIPE_STATE GetPipeState( EMPIPE_DIR dir );

        /// <summary>
        /// 吞吐量，字节/秒
        /// </summary>
        uint GetPipeThroughput( EMPIPE_DIR dir );

        /// <summary>
        /// 交出管道自己的待收区间队列（不是拷贝）：调度器往里面加的区间就是分给这个管道的
        /// </summary>
        void GetWaitRecvDataRanges( ref range_queue ranges );

        /// <summary>
        /// 把下载源拥有的区间写进ranges
        /// </summary>
        void GetRemoteDataRanges( ref range_queue ranges );
    }

    /// <summary>
    /// 一个下载源，以GetID()区分，管理自己的管道
    /// </summary>
    public interface IDataResource
    {
        string GetID();

        ushort GetPort();

        /// <summary>
        /// 持有者放开这个源：资源管理器删除它时，以及连接调度器把它移出半连接队列时
        /// </summary>
        void Release();

        bool IsAbandon( uint pipeIndex );

        void Abandon( uint reason );

        uint GetPipeCount();

        uint GetMaxPipeAllow();

        /// <summary>
        /// 新建一个管道并放进源的管道列表；已达GetMaxPipeAllow()时返回null
        /// </summary>
        IDataPipe CreatePipe();

        IDataPipe GetPipePtr( uint index );

        void DeletePipe( IDataPipe pipe );
    }
}
