/*
 * Schedules connection attempts for download resources that are grouped by task, and caps how many
 * resources may be waiting on an opening connection at once. Resources join and leave the per-task
 * lists through AddResource and RemoveResource, and Start registers three timers that drive the
 * rest through OnTimer. On each connect tick, resources whose pipes have nothing left opening are
 * released and pruned from m_PendingList. Then new pipes are opened in task-map order until the
 * pending count reaches m_nMaxPending. The retry tick reopens closed pipes of tasks whose data is
 * not all completed, under the same cap.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.DownloadEngine
{
    public class CConnectDispatcher : Singleton<CConnectDispatcher>, ITimerHandler
    {
        /// <summary>
        /// Timer ids and their intervals share one enum, and OnTimer casts the incoming id back to
        /// this type, so only the three *_Timer members are matched there; the retry interval works
        /// out to 5*60*1000 = 300000.
        /// </summary>
        public enum EMTimerInfo
        {
            Connect_Timer = 1,
            Connect_Interval = 1000,

            Retry_Timer = 2,
            Retry_Interval = 5 * 60 * 1000,

            Abandon_Timer = 3,
            Abandon_Interval = 10 * 1000,
        }

        //任务队列
        Dictionary<IDispatchableTask, List<IDataResource>> m_TaskMap;

        //处于连接状态的队列
        List<IDataResource> m_PendingList;

        //最大连接数量，在Connect_Timer中用作"允许存在最大半连接数"
        uint m_nMaxPending;

        //处于连接状态的队列[检测连接开启情况的序号临时表]
        List<int> m_PendingListTemp;
                
        public CConnectDispatcher()
        {
            m_PendingList = new List<IDataResource>();
            m_TaskMap = new Dictionary<IDispatchableTask, List<IDataResource>>();
            // Default cap of 8 pending entries; SetHalfConnLimit can replace it at any time, and
            // the next connect or retry pass uses the new value.
            m_nMaxPending = 8;
            m_PendingListTemp = new List<int>();
        }

        public bool Start()
        {
            // Each timer is identified by this instance plus its id, which is how Stop removes the
            // same three again.
            Help_Update.GetTimerAxis().AddTimer( this, (int)EMTimerInfo.Connect_Timer, (int)EMTimerInfo.Connect_Interval, "CConnectDispatcher Connect_Timer" );
            Help_Update.GetTimerAxis().AddTimer( this, (int)EMTimerInfo.Retry_Timer, (int)EMTimerInfo.Retry_Interval, "CConnectDispatcher Retry_Timer" );
            Help_Update.GetTimerAxis().AddTimer( this, (int)EMTimerInfo.Abandon_Timer, (int)EMTimerInfo.Abandon_Interval, "CConnectDispatcher Abandon_Timer" );
            return true;
        }

        public void Stop()
        {
            Help_Update.GetTimerAxis().RemoveTimer( this, (int)EMTimerInfo.Connect_Timer );
            Help_Update.GetTimerAxis().RemoveTimer( this, (int)EMTimerInfo.Retry_Timer );
            Help_Update.GetTimerAxis().RemoveTimer( this, (int)EMTimerInfo.Abandon_Timer );
        }

        /// <summary>
        /// Within one connect tick the pending check runs before connecting, so slots freed by
        /// finished attempts can be refilled in the same tick.
        /// </summary>
        public void OnTimer( TimerInfo ti )
        {
            switch( (EMTimerInfo)ti.timerId )
            {
                case EMTimerInfo.Connect_Timer:
                    {
                        //检测队列，移除那些没有完成连接的资源的连接队列
                        CheckPendingConnect();

                        //为开启连接队列里开启
                        ConnectNewResource();
                    }
                    break;
                case EMTimerInfo.Retry_Timer:
                    {
                        //重试遭到断开的资源
                        RetryDisconnectedResource();
                    }
                    break;
                case EMTimerInfo.Abandon_Timer:
                    {
                        AbandonResource();
                    }
                    break;
            }
        }

        /// <summary>
        /// There is no duplicate check, so a resource added twice for a task appears twice in its
        /// list and is visited twice per pass.
        /// </summary>
        public void AddResource( IDispatchableTask task, IDataResource resource )
        {
            List<IDataResource> resourceList = null;
            if( m_TaskMap.TryGetValue( task, out resourceList ) )
            {
                resourceList.Add( resource );
            }
            else
            {
                resourceList = new List<IDataResource>();
                resourceList.Add( resource );
                m_TaskMap.Add( task, resourceList );
            }
        }

        /// <summary>
        /// The task entry is dropped once its list empties, so later passes don't iterate empty
        /// tasks; the pending removal runs even when the task was not found.
        /// </summary>
        public void RemoveResource( IDispatchableTask task, IDataResource resource )
        {
            List<IDataResource> resourceList;
            if( m_TaskMap.TryGetValue( task, out resourceList ) )
            {
                resourceList.Remove( resource );
                if( resourceList.Count <= 0 )
                {
                    m_TaskMap.Remove( task );
                }
            }

            // List.Remove drops only the first occurrence, so a resource pending twice keeps one
            // entry until CheckPendingConnect prunes it.
            m_PendingList.Remove( resource );
        }

        public void SetHalfConnLimit( uint value )
        {
            m_nMaxPending = value;
        }

        /// <summary>
        /// Tasks are walked in dictionary order and the method returns outright when the cap is
        /// hit, so resources later in the walk wait for a later tick; with the cap at 8 and 8
        /// already pending, nothing is opened.
        /// </summary>
        private void ConnectNewResource()
        {
            foreach( KeyValuePair<IDispatchableTask, List<IDataResource>> kvp in m_TaskMap )
            {
                List<IDataResource> resourceList = kvp.Value;
                for( int i = 0; i < resourceList.Count; ++i )
                {
                    IDataResource resource = resourceList[i];
                    if( m_PendingList.Count >= m_nMaxPending )
                    {
                        //如果正在开启的任务已经超过了限制，那么就直接退出，总体的优先级来自于队列的次序
                        return;
                    }

                    uint fakePipeIndex = 0;
                    // Every resource is queried with index 0 here.
                    if( resource.IsAbandon( fakePipeIndex ) )
                    {
                        continue;
                    }

                    // Resources already holding their allowed number of pipes are skipped rather
                    // than given another.
                    if( resource.GetPipeCount() >= resource.GetMaxPipeAllow() )
                    {
                        continue;
                    }

                    IDataPipe pipe = resource.CreatePipe();
                    if( pipe != null )
                    {
                        pipe.Open();
                        // The resource is added once per pipe opened, so one resource can take
                        // more than one pending slot.
                        m_PendingList.Add( resource );
                    }

                    string resourceID = resource.GetID();
                    resourceID = resourceID.ToUpper();
                    // IDs whose upper-cased form contains "HTTP" get a second pipe, flagged with
                    // SET_PREFERENTIAL_CONNECTION set to 1. The cap is not checked again between
                    // the two pipes: with a cap of 8 and 7 pending, such a resource brings the
                    // count to 9.
                    if( resourceID.Contains( "HTTP" ) )
                    {
                        IDataPipe httpPipe = resource.CreatePipe();
                        if( httpPipe != null )
                        {
                            httpPipe.OnMessage( (uint)EMPIPE_MSG.SET_PREFERENTIAL_CONNECTION, 1 );
                            httpPipe.Open();
                            m_PendingList.Add( resource );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A pending entry stays only while at least one of its pipes reports PIPE_STATE_OPENING
        /// for the download direction. Every other entry has Release called on it and its index
        /// recorded for removal.
        /// </summary>
        private void CheckPendingConnect()
        {
            //清空TEMP表，开始检测
            m_PendingListTemp.Clear();

            for( int i = 0; i < m_PendingList.Count; ++i )
            {
                IDataResource resource = m_PendingList[i];
                bool opening = false;
                for( uint j = 0; j < resource.GetPipeCount(); ++j )
                {
                    IDataPipe pipe = resource.GetPipePtr( j );
                    if( pipe.GetPipeState( EMPIPE_DIR.PIPE_DIR_DOWNLOAD ) == EMPIPE_STATE.PIPE_STATE_OPENING )
                    {
                        opening = true;
                        break;
                    }
                }

                if( !opening )
                {
                    resource.Release(); //分配被挂起的任务
                    // Indices are recorded in ascending order because i only grows.
                    m_PendingListTemp.Add( i );
                }
            }

            //直接从大到小删除对应元素
            for( int i = m_PendingListTemp.Count - 1; i >= 0; --i )
            {
                // Removing from the highest index down keeps the lower indices valid. With
                // recorded indices [1,3], removing 3 and then 1 deletes the right entries, whereas
                // removing 1 first would shift the old index 3 to 2.
                m_PendingList.RemoveAt( m_PendingListTemp[i] );
            }
        }

        private void RetryDisconnectedResource()
        {
            foreach( KeyValuePair<IDispatchableTask, List<IDataResource>> kvp in m_TaskMap )
            {
                IDispatchableTask task = kvp.Key;
                // A null task or a null data manager is not skipped, so its resources are still
                // retried.
                if( task != null && task.GetDataManagerPtr() != null )
                {
                    if( task.GetDataManagerPtr().IsAllCompleted() )
                    {
                        continue;
                    }
                }

                List<IDataResource> resourceList = kvp.Value;
                for( int i = 0; i < resourceList.Count; ++i )
                {
                    // Reaching the cap ends the whole pass, not just the current task.
                    if( m_PendingList.Count >= m_nMaxPending )
                    {
                        return;
                    }

                    IDataResource resource = resourceList[i];
                    for( uint j = 0; j < resource.GetPipeCount(); ++j )
                    {
                        IDataPipe pipe = resource.GetPipePtr( j );
                        // Only the first closed pipe of each resource is reopened per pass, and
                        // the resource takes one pending slot for it.
                        if( pipe.GetPipeState( EMPIPE_DIR.PIPE_DIR_DOWNLOAD ) == EMPIPE_STATE.PIPE_STATE_CLOSED )
                        {
                            pipe.Open();
                            m_PendingList.Add( resource );
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes and deletes each pipe whose download side is in PIPE_STATE_ERROR, unless its
        /// upload side is still transferring, and abandons a resource left with no pipes.
        /// </summary>
        private void DispatchPieceToDownload()
        {
            foreach( KeyValuePair<IDispatchableTask, List<IDataResource>> kvp in m_TaskMap )
            {
                List<IDataResource> resourceList = kvp.Value;
                for( int i = 0; i < resourceList.Count; ++i )
                {
                    IDataResource resource = resourceList[i];
                    // Resources that start the pass with no pipes are skipped here, so this method
                    // never abandons them.
                    if( resource.GetPipeCount() == 0 )
                    {
                        continue;
                    }

                    for( uint j = 0; j < resource.GetPipeCount(); ++j )
                    {
                        IDataPipe pipe = resource.GetPipePtr( j );
                        if( pipe.GetPipeState( EMPIPE_DIR.PIPE_DIR_DOWNLOAD ) == EMPIPE_STATE.PIPE_STATE_ERROR )
                        {
                            if( pipe.GetPipeState( EMPIPE_DIR.PIPE_DIR_UPLOAD ) != EMPIPE_STATE.PIPE_STATE_TRANSFERING )
                            {
                                pipe.Close();
                                resource.DeletePipe( pipe ); //这样就可以留给连接调度器重连
                            }
                        }
                    }

                    // Only a resource that lost its last pipe during this pass reaches this check
                    // with a count of zero.
                    if( resource.GetPipeCount() == 0 )
                    {
                        resource.Abandon( 1 );
                    }
                }
            }
        }

        private void AbandonResource()
        {

        }
    }
}
