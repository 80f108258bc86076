///
/// 事件调用链关系维护
///
/// 纯粹的事件的Dispatcher引擎，在它里面可以完成事件的发布，事件的订阅与退订等动作，简答的说，本质上是维护了一个事件ID到目标函数/类的关系表。
/// 
///
using System;
using System.Collections.Generic;

namespace calrivio
{
    //事件执行对象，分投票与执行两种模式。
    internal abstract class OnEventObject
    {
        /// <summary>
        /// Runs one subscriber for one fired event. The returned bool decides whether Fire goes on
        /// to the next subscriber in the list.
        /// </summary>
        public abstract bool Start(IEventSink pSink, ushort wEventID, byte bSrcType, uint dwSrcID, object pContext);
    }

    internal class OnVoteObject : OnEventObject
    {
        public override bool Start(IEventSink pSink, ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            if( pSink==null)
                return false;
        
            // The sink is cast to IEventVoteSink, so a sink of another type throws
            // InvalidCastException. Fire catches that exception and treats it as a false vote, and
            // a false vote stops the remaining subscribers.
            return ((IEventVoteSink)pSink).OnVote(wEventID, bSrcType, dwSrcID, pContext );
        }
    }

    internal class OnExecuteObject: OnEventObject
    {
        public override bool Start(IEventSink pSink, ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            if( pSink==null)
                return false;
        
            ((IEventExecuteSink)pSink).OnExecute(wEventID, bSrcType, dwSrcID, pContext);
            // Executes always report success, so only an exception or a nesting limit stops the
            // remaining subscribers.
            return true;
        }
    }



    //    事件的键, srcID=0， 表示此事件不用于查找， 只用于通知。
    public struct SEventKey
    {
        public __EventKey _key;

        // 事件键值
        // Key = ((ulong)m_dwSrcID << 32) + ((ulong)m_wEventID << 16) + m_srcType;
        private ulong _value;

        // 初始化
        public void Init()
        {
            // Must run after the _key fields are set. GetEventKeyValue returns the value cached
            // here, so changing a field without calling Init again leaves the old key in place.
            hash_value();
        }

        void hash_value()
        {
            ulong value1 = (_key.m_dwSrcID & 0xffffffff) << 32;
            ulong value2 = (uint)((_key.m_wEventID & 0xffff) << 16);
            ulong value3 = _key.m_srcType;

            _value = value1 + value2 + value3;
        }

        // 取得结果
        public ulong GetEventKeyValue()
        {
            return _value;
        }

    }

    public class SAnalyseEvent
    {
        public float fCount;

        public float fMaxTime;

        public float fAvgTime;
    }

    // 事件订阅结构体，按EventKey存储，链表顺序反映了订阅顺序。
    public class SSubscibeInfo<T>
    {
        public T pSink;

        // 调用计数
        public int m_nCallCount;

        // 删除标志，用于在Fire时执行延迟删除操作
        // 是一种优化手段
        public bool m_bRemoveFlag;


        // 初始化！！！
        public void Init(T pPrameSink, string pDesc)
        {
            pSink = pPrameSink;

            m_nCallCount = 0;
            m_bRemoveFlag = false;
        }

        /// <summary>
        /// m_nCallCount counts calls of this subscriber that are still in progress, including
        /// nested ones from re-entrant Fire. Add caps it at 255 and Sub floors it at 0, and Fire
        /// and UnSubscibe read it to decide whether the entry can be removed now.
        /// </summary>
        public void Add()
        {
            if (m_nCallCount < 255)
            {
                m_nCallCount += 1;
            }
        }

        public void Sub()
        {
            if (m_nCallCount > 0)
            {
                m_nCallCount -= 1;
            }
        }
        
        /// <summary>
        /// Called after the entry has left its list. It drops the sink reference and resets the
        /// counters.
        /// </summary>
        public void Clean()
        {
            pSink = default(T);
            m_nCallCount = 0;
            m_bRemoveFlag = false;
        }
    }

    /// <summary>
    /// Keeps, for each packed event key, an ordered list of subscribers, and dispatches fired
    /// events to them through the OnEventObject given at construction, which chooses vote or
    /// execute behaviour. Lists may change while Fire is walking them, so removals during a fire
    /// are deferred with m_bRemoveFlag and carried out by Fire.
    /// </summary>
    internal class TEventEngine
    {
        // 事件订阅表, Key:EventID, Val:EventKey
        Dictionary<ulong, List<SSubscibeInfo<IEventSink>>> m_mapSafeSink;

        // Fire调用层数限定, 避免事件触发造成死循环
        int m_nFireLayerNum;

        /// <summary>
        /// m_fire_max_layerNum limits how deeply private Fire calls may nest, so the 20th nested
        /// call is refused. m_ref_max_layerNum makes a fire fail when it reaches a subscriber that
        /// is already inside 5 calls.
        /// </summary>
        int m_fire_max_layerNum = 20;
        int m_ref_max_layerNum = 5;

        // 事件执行对象
        OnEventObject m_fireEventObject = null;

        public TEventEngine(OnEventObject fireEventObject)
        {
            m_nFireLayerNum = 0;

            // 保存事件执行对象
            m_fireEventObject = fireEventObject;

            m_mapSafeSink = new Dictionary<ulong, List<SSubscibeInfo<IEventSink>>>();
        }


        // 订阅事件, 不允许重复订阅。
        // 1. 允许SrcType为0
        // 2. dwSrcID一定是本特定类型的ID。
        public bool Subscibe(IEventSink pSink, ushort wEventID, byte bSrcType, uint dwSrcID, string pszDesc)
        {
            if (pSink == null)
                return false;

            // Source types below ESP_ZERO are refused. The two branches differ only in whether the
            // description is logged.
            if (bSrcType < (byte)(ResEvent.EV_SRC_TYPE.ESP_ZERO))
            {
                if (pszDesc == null)
                {
                    TRACE.WarningLn("SrcType == 0, invalid parameter, event=" + wEventID);
                    return false;
                }
                else
                {
                    TRACE.WarningLn("SrcType == 0, invalid parameter, event=" + wEventID + " desc=" + pszDesc);
                    return false;
                }
            }

            SEventKey key = new SEventKey();
            key._key.m_wEventID = wEventID;
            key._key.m_srcType = bSrcType;
            key._key.m_dwSrcID = dwSrcID;
            key.Init();

            SSubscibeInfo<IEventSink> pInfo = new SSubscibeInfo<IEventSink>();
            pInfo.Init(pSink, pszDesc);

            ulong keyvalue = key.GetEventKeyValue();
            // The first subscriber for a key gets a list taken from ListPool. UnSubscibe and Fire
            // hand the list back once it becomes empty.
            if (!m_mapSafeSink.ContainsKey(keyvalue))
            {
                List<SSubscibeInfo<IEventSink>> list = ListPool<SSubscibeInfo<IEventSink>>.Get();
                list.Add(pInfo);

                m_mapSafeSink.Add(keyvalue, list);

                return true;
            }

            List<SSubscibeInfo<IEventSink>> nodelist = m_mapSafeSink[keyvalue];

            for (int i = 0; i < nodelist.Count; ++i)
            {
                SSubscibeInfo<IEventSink> subNode = nodelist[i];

                // Sinks are compared by reference. A duplicate that is still live is ignored with
                // a warning, and the call still returns true. An entry flagged for removal does
                // not count, so a fresh entry is appended behind it and the flagged one is purged
                // later.
                if (subNode.pSink == pSink)
                {
                    if (!subNode.m_bRemoveFlag)
                    {
                        if (pszDesc == null)
                        {
                            TRACE.WarningLn("Repeat Subscribe, EventID=" + wEventID
                                    + " SrcType=" + bSrcType);
                            return true;
                        }
                        else
                        {
                            TRACE.WarningLn("Repeat Subscribe, EventID=" + wEventID
                                + " Desc=" + pszDesc
                                + " m_dwSrcID=" + dwSrcID);
                            return true;
                        }
                    }
                }
            }
            // Appending keeps subscription order, which is the order in which Fire calls
            // subscribers. An entry added while Fire is walking this list is reached in that same
            // pass, because the loop rereads Count.
            nodelist.Add(pInfo);
            return true;
        }

        // 退订事件, 此功能几乎不用，除非在多线程中
        public bool UnSubscibe(IEventSink pSink, ushort wEventID, byte bSrcType, uint dwSrcID)
        {
            if (pSink == null)
                return false;

            SEventKey key = new SEventKey();
            key._key.m_wEventID = wEventID;
            key._key.m_srcType = bSrcType;
            key._key.m_dwSrcID = dwSrcID;
            key.Init();

            ulong keyvalue = key.GetEventKeyValue();
            List<SSubscibeInfo<IEventSink>> nodelist = null;
            if (m_mapSafeSink.ContainsKey(keyvalue))
            {
                nodelist = m_mapSafeSink[keyvalue];

                // Scans from the end and removes only the last matching entry. If that entry is
                // mid-call (m_nCallCount > 0), or any Fire is walking a list, it is only flagged,
                // and Fire purges it once the call unwinds or when it next reaches it. Returns true
                // even when nothing matched.
                for (int i = nodelist.Count - 1; i >= 0; --i)
                {
                    SSubscibeInfo<IEventSink> subNode = nodelist[i];

                    if (subNode.pSink == pSink)
                    {
                        if (subNode.m_nCallCount == 0 && m_nFireLayerNum == 0)
                        {
                            nodelist.RemoveAt(i);
                            subNode.Clean();
                            // An emptied list goes back to the pool and its key is dropped, so
                            // Fire's ContainsKey no longer finds it.
                            if (nodelist.Count == 0)
                            {
                                ListPool<SSubscibeInfo<IEventSink>>.Release(nodelist);
                                m_mapSafeSink.Remove(keyvalue);
                            }
                        }
                        else
                        {
                            subNode.m_bRemoveFlag = true;
                        }
                        break;
                    }
                }
            }
            return true;
        }

        // 触发事件
        public bool Fire(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            SEventKey key = new SEventKey();
            key._key.m_wEventID = wEventID;
            key._key.m_srcType = bSrcType;
            key._key.m_dwSrcID = dwSrcID;
            key.Init();

            bool bResult = false;

            // A nonzero source id fires in two passes: first the subscribers of that exact source,
            // then those registered with source id 0. For Fire(3, 2, 7), the lists for (3, 2, 7)
            // and then (3, 2, 0) run, and a false from the first pass skips the second. A zero id
            // runs only the second pass.
            if (key._key.m_dwSrcID != 0)
            {
                bResult = Fire(ref key, wEventID, bSrcType, dwSrcID, pContext);
                if (!bResult)
                {
                    return false;
                }
            }

            // Init must be called again after clearing m_dwSrcID, because the key value is cached.
            // Handlers in this pass still receive the original dwSrcID.
            key._key.m_dwSrcID = 0;
            key.Init();
            bResult = Fire(ref key, wEventID, bSrcType, dwSrcID, pContext);
            if (!bResult)
            {
                return false;
            }

            return true;
        }

        public void OutputAnalyseInfo()
        {
        }


        // 用于调试：以日志格式打印所有订阅信息
        public void OutputSubscibeEventStatInfo(bool bExecuteCenter)
        {
            Dictionary<int, int> listSubscibeStat = new Dictionary<int, int>();

            if (bExecuteCenter)
            {
                // Logs the number of keys in the table, not the number of subscribers.
                // bExecuteCenter only chooses the label.
                TRACE.WarningLn("Execute-Event pool, nodes:" + m_mapSafeSink.Count);
            }
            else
            {
                TRACE.WarningLn("Vote-Event pool, nodes:" + m_mapSafeSink.Count);
            }

            foreach (int key in listSubscibeStat.Keys)
            {
                if (bExecuteCenter)
                {
                    TRACE.TraceLn("Execute-Event, EventID:" + key + ", Size:" + listSubscibeStat[key]);
                }
                else
                {
                    TRACE.TraceLn("Vote-Event, EventID:" + key + ", Size:" + listSubscibeStat[key]);
                }
            }
        }

        private bool Fire(ref SEventKey eventkey, ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            // Every return below first undoes this increment, so m_nFireLayerNum equals the number
            // of private Fire calls still running. UnSubscibe removes entries at once only while
            // it is 0.
            m_nFireLayerNum += 1;
            if (m_nFireLayerNum >= this.m_fire_max_layerNum)
            {
                TRACE.ErrorLn("Event engine error, endless loop, EventID:" + wEventID + " SrcType:" + bSrcType);

                m_nFireLayerNum -= 1;
                return false;
            }

            ulong keyvalue = eventkey.GetEventKeyValue();


            if (m_mapSafeSink.ContainsKey(keyvalue))
            {
                List<SSubscibeInfo<IEventSink>> listsubscibe = m_mapSafeSink[keyvalue];

                // Count is reread on every pass because handlers may subscribe or unsubscribe from
                // inside their call.
                for (int i = 0; i < listsubscibe.Count; ++i)
                {
                    SSubscibeInfo<IEventSink> nodeSubscibe = listsubscibe[i];

                    // This check comes before the remove flag, so even a flagged subscriber that
                    // is already inside m_ref_max_layerNum calls makes this fire fail.
                    if (nodeSubscibe.m_nCallCount >= this.m_ref_max_layerNum)
                    {
                        TRACE.ErrorLn("Fatal error, a event is endless loop, EventID:" + wEventID);
                        m_nFireLayerNum -= 1;
                        return false;
                    }

                    if (!nodeSubscibe.m_bRemoveFlag)
                    {
                        bool bResult = false;
                        
                        int nTimeStamp = Environment.TickCount;
                        // Raising the call count around the call makes a nested UnSubscibe of this
                        // entry only flag it, instead of removing it from under this loop.
                        nodeSubscibe.Add();

                        try
                        {
                            bResult = m_fireEventObject.Start(nodeSubscibe.pSink, wEventID, bSrcType, dwSrcID, pContext);
                        }
                        catch (Exception exp)
                        {
                            // The exception is logged and leaves bResult false, so it stops the
                            // remaining subscribers just as a false vote does.
                            TRACE.ErrorLn(exp.Message);
                            TRACE.ErrorLn(exp.StackTrace);
                        }

                        nodeSubscibe.Sub();

                        // The TickCount difference is in milliseconds. A call taking 300 or more
                        // logs a warning, and one taking 30000 or more also logs an error.
                        int nTimecost = Environment.TickCount - nTimeStamp;
                        if (nTimecost >= 300)
                        {
                            TRACE.WarningLn("Low performance event call, Cost:" + nTimecost + " EventID:" + wEventID);

                            if (nTimecost >= 30000)
                                TRACE.ErrorLn("Low performance event call, Cost:" + nTimecost + " EventID:" + wEventID);
                        }

                        // An entry unsubscribed during its own call is removed once no nested call
                        // of it remains. i is stepped back so that the entry which moved into slot
                        // i is not skipped.
                        if ((nodeSubscibe.m_bRemoveFlag) && (nodeSubscibe.m_nCallCount == 0))
                        {
                            listsubscibe.Remove(nodeSubscibe);
                            nodeSubscibe.Clean();

                            if (listsubscibe.Count == 0)
                            {
                                ListPool<SSubscibeInfo<IEventSink>>.Release(listsubscibe);
                                m_mapSafeSink.Remove(keyvalue);
                                // The list is gone, so the loop ends here with this subscriber's
                                // result.
                                m_nFireLayerNum -= 1;
                                return bResult;
                            }
                            else
                            {
                                i -= 1;
                            }
                        }

                        if (!bResult)
                        {
                            m_nFireLayerNum -= 1;
                            return false;
                        }
                    }
                    else
                    {
                        // A flagged entry is not called. If it is not mid-call it is purged now;
                        // otherwise its own call removes it when it unwinds.
                        if (nodeSubscibe.m_nCallCount == 0)
                        {
                            listsubscibe.Remove(nodeSubscibe);
                            nodeSubscibe.Clean();

                            if (listsubscibe.Count == 0)
                            {
                                ListPool<SSubscibeInfo<IEventSink>>.Release(listsubscibe);
                                m_mapSafeSink.Remove(keyvalue);
                                // Unlike the removal path above, this break still reaches the
                                // final decrement and returns true.
                                break;
                            }
                            else
                            {
                                i -= 1;
                            }
                        }
                    }
                }
            }
            m_nFireLayerNum -= 1;
            return true;
        }

    }
}
