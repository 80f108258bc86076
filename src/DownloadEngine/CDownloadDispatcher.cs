/*
 * Hands out byte ranges to download pipes for each task, in pieces of DISPATCH_PIECE_SIZE bytes.
 * AddPipe creates a task's DISPATCH_INFO on its first pipe, seeded from the data manager's
 * undownloaded ranges and total size. RemovePipe returns a pipe's waiting ranges to the
 * undownloaded set and drops the task along with its last pipe. On the dispatch tick, Dispatch
 * refreshes each task's undownloaded ranges, clears its pending set, and tops up every pipe from
 * pieces its remote holds, recording everything requested as pending.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.DownloadEngine
{
    internal class CDownloadDispatcher : Singleton<CDownloadDispatcher>, ITimerHandler
    {
        /// <summary>
        /// 16 * 1024 = 16384 bytes per piece.
        /// </summary>
        public const uint DISPATCH_PIECE_SIZE = 16 * 1024;

        private enum EMTimerInfo
        {
            Dispatch_Timer = 0,
            Dispatch_Interval = 32,

            UpdateBitmap_Timer = 1,
            UpdateBitmap_Interval = 6 * 1000,
        }

        /// <summary>
        /// Per-task dispatch state. m_PriorityIndex key 0 holds the piece where DispatchPieceToPipe
        /// starts scanning, and m_PendingRanges collects what the task's pipes have requested
        /// during the current Dispatch pass.
        /// </summary>
        public class DISPATCH_INFO
        {
            public List<IDataPipe> m_PipeList;
            public byte[] m_PieceBitmap;
            public Dictionary<byte, uint> m_PriorityIndex;
            public uint m_PieceSize;
            public uint m_PieceNum;
            public range_queue m_UndownloadRanges;
            public range_queue m_PendingRanges;

            public DISPATCH_INFO()
            {
                m_PipeList = new List<IDataPipe>();
                // The bitmap stays null until AddPipe sizes it to one byte per piece.
                m_PieceBitmap = null;
                m_PriorityIndex = new Dictionary<byte, uint>();
                m_UndownloadRanges = new range_queue();
                m_PendingRanges = new range_queue();
            }
        }

        private Dictionary<IDispatchableTask, DISPATCH_INFO> m_TaskMap;

        public CDownloadDispatcher()
        {
            m_TaskMap = new Dictionary<IDispatchableTask, DISPATCH_INFO>();
        }

        public void OnTimer( TimerInfo ti )
        {
            switch( (EMTimerInfo)ti.timerId )
            {
                case EMTimerInfo.Dispatch_Timer:
                    {
                        DispatchAll();
                    }
                    break;
            }
        }

        public void AddPipe( IDispatchableTask task, IDataPipe pipe )
        {
            DISPATCH_INFO dispInfo = null;
            if( !m_TaskMap.TryGetValue( task, out dispInfo ) )
            {
                dispInfo = new DISPATCH_INFO();
                dispInfo.m_PipeList.Add( pipe );
                dispInfo.m_PieceSize = DISPATCH_PIECE_SIZE;

                // Only the first pipe of a task touches the data manager here, so the task must
                // already have one when AddPipe is called.
                dispInfo.m_UndownloadRanges = new range_queue( task.GetDataManagerPtr().GetUndownloadRanges() );
                // Ceiling division gives the piece count: a total of 40000 bytes gives (40000 +
                // 16383) / 16384 = 3 pieces, covering 49152 bytes.
                dispInfo.m_PieceNum = ((uint)task.GetDataManagerPtr().GetTotalSize() + DISPATCH_PIECE_SIZE - 1) / DISPATCH_PIECE_SIZE;
                dispInfo.m_PieceBitmap = new byte[dispInfo.m_PieceNum];
                // Scanning starts at piece 0.
                dispInfo.m_PriorityIndex.Add( 0, 0 );
                m_TaskMap.Add( task, dispInfo );
            }
            else
            {
                dispInfo.m_PipeList.Add( pipe );
            }
        }

        public void RemovePipe( IDispatchableTask task, IDataPipe pipe )
        {
            DISPATCH_INFO dispInfo = null;
            if( m_TaskMap.TryGetValue( task, out dispInfo ) )
            {
                range_queue ranges = new range_queue();
                // The pipe's still-waiting ranges go back into the undownloaded set before the
                // pipe is dropped, so another pipe can be given them. For a task that was never
                // added, the call does nothing.
                pipe.GetWaitRecvDataRanges( ref ranges );
                dispInfo.m_UndownloadRanges.Add( ranges );

                dispInfo.m_PipeList.Remove( pipe );
                if( dispInfo.m_PipeList.Count <= 0 )
                {
                    m_TaskMap.Remove( task );
                }
            }
        }

        public bool Start()
        {
            Help_Update.GetTimerAxis().AddTimer( this, (int)EMTimerInfo.Dispatch_Timer, (int)EMTimerInfo.Dispatch_Interval, "CDownloadDispatcher Connect_Timer" );

            Help_Update.GetTimerAxis().AddTimer( this, (int)EMTimerInfo.UpdateBitmap_Timer, (int)EMTimerInfo.UpdateBitmap_Interval, "CDownloadDispatcher Connect_Timer" );

            return true;
        }

        public void Stop()
        {
            Help_Update.GetTimerAxis().RemoveTimer( this, (int)EMTimerInfo.Dispatch_Timer );

            Help_Update.GetTimerAxis().RemoveTimer( this, (int)EMTimerInfo.UpdateBitmap_Timer );
        }

        public void DispatchAll()
        {
            foreach( KeyValuePair<IDispatchableTask, DISPATCH_INFO> kvp in m_TaskMap )
            {
                Dispatch( kvp.Key );
            }
        }

        public void Dispatch( IDispatchableTask task )
        {
            DISPATCH_INFO dispInfo = null;
            if( m_TaskMap.TryGetValue( task, out dispInfo ) )
            {
                List<IDataPipe> pipeList = dispInfo.m_PipeList;

                //如果Pending已经超过了UnDownload的总体大小
                //如果没超过，验证是否还更新
                if( dispInfo.m_UndownloadRanges.all_range_length() <= dispInfo.m_PendingRanges.all_range_length() )
                {
                    dispInfo.m_UndownloadRanges = new range_queue( task.GetDataManagerPtr().GetUndownloadRanges() );
                }
                else
                {
                    dispInfo.m_UndownloadRanges.same( task.GetDataManagerPtr().GetUndownloadRanges() );
                }

                // Pending is emptied and then refilled by the loop below, one pipe at a time, so
                // afterwards it holds what this pass saw every pipe of the task requesting.
                dispInfo.m_PendingRanges.clear();

                for( int i = 0; i < pipeList.Count; ++i )
                {
                    DispatchPieceToPipe( task, pipeList[i], false );
                }
            }
        }

        public void DispatchPieceToPipe( IDispatchableTask task, IDataPipe pipe, bool update )
        {
            DISPATCH_INFO dispInfo = null;
            if( m_TaskMap.TryGetValue( task, out dispInfo ) )
            {
                range_queue requestRanges = new range_queue();
                pipe.GetWaitRecvDataRanges( ref requestRanges );

                //获取更新数据
                if( update )
                {
                    dispInfo.m_UndownloadRanges.same( task.GetDataManagerPtr().GetUndownloadRanges() );
                }

                uint allLength = (uint)requestRanges.all_range_length();
                uint pieceSize = dispInfo.m_PieceSize;
                // The request target is four times the pipe's download throughput, rounded down to
                // whole pieces and at least two pieces. Throughput 50000 gives 200000, which
                // rounds down to 12 pieces, or 196608. Throughput 0 gives 0, which is raised to
                // 32768.
                uint maxPending = pipe.GetPipeThroughput( EMPIPE_DIR.PIPE_DIR_DOWNLOAD ) * 4;
                 maxPending = maxPending / pieceSize * pieceSize;
                if( maxPending < pieceSize * 2 )
                {
                    maxPending = pieceSize * 2;
                }

                // New pieces are added only while the pipe's queued length is below the target.
                if( allLength < maxPending )//这里，表示在小于最小块压力的情况下，所有的块来自于Dispatcher
                {
                    //取远端已有且尚未下载的范围
                    range_queue remoteRanges = new range_queue();
                    pipe.GetRemoteDataRanges( ref remoteRanges );
                    // Remote ranges are narrowed with same against the undownloaded set before
                    // pieces are taken from them.
                    remoteRanges.same( dispInfo.m_UndownloadRanges );

                    //从优先队列给出的起始块开始，逐块取数据
                    Dictionary<byte, uint> dictPriority = dispInfo.m_PriorityIndex;
                    for( uint pieceIndex = dictPriority[0]; pieceIndex < dispInfo.m_PieceNum; ++pieceIndex )
                    {
                        // The check runs before each piece, so the target can be overshot by up to
                        // one piece: 30000 queued against a target of 32768 can grow to 46384.
                        if( allLength >= maxPending )
                        {
                            break;
                        }

                        // The piece is built from the offset pieceIndex * pieceSize and pieceSize;
                        // piece 3 starts at offset 49152.
                        range r = new range( pieceIndex * pieceSize, pieceSize );

                        range_queue filter = new range_queue();
                        remoteRanges.same_to( r, filter );

                        // An empty overlap means the remote has none of the piece that is still
                        // wanted, so the scan moves on.
                        if( filter.all_range_length() == 0 )//Dispatcher并没有得到数据
                        {
                            continue;
                        }

                        requestRanges.Add( filter );
                        allLength += (uint)filter.all_range_length();

                        // Subtracting from the task-wide undownloaded set as well keeps later
                        // pipes in the same pass from being given these bytes.
                        remoteRanges.Subtract( filter );
                        dispInfo.m_UndownloadRanges.Subtract( filter );
                    }
                }

                // The pending record includes the pipe's earlier waiting ranges as well as the
                // pieces just added.
                dispInfo.m_PendingRanges.Add( requestRanges );
            }
        }
    }
}
