/*
 * Hands network results from socket callback threads over to the polling thread. There are three
 * queues, one each for events and errors, send completions and received data, and each has its own
 * lock. Push methods wrap a result in a CNetInfo stamped with the tick count at creation and
 * enqueue it. The Pop methods run on the dispatching thread and call the handler while holding
 * that queue's lock, so a push to the same queue waits until the handler returns.
 */
using System;
using System.Collections.Generic;

namespace calrivio
{
    // 事件类型
    public enum EMNetInfo_Type
    {
        EMNetInfo_Connected = 0,        // 连接成功事件
        EMNetInfo_Error = 1,        // 错误事件
        EMNetInfo_Close = 2,        // 断线事件
        EMNetInfo_RecvData = 3,     // 数据接收事件
        EMNetInfo_SendData = 4,     // 数据发送事件
    }

    internal class CNetInfo
    {
        #region member

        // 状态类型
        public EMNetInfo_Type type;

        // 数据缓存
        public byte[] data;

        /// <summary>
        /// Byte count of a finished send; not used for received data.
        /// </summary>
        public int nLen;

        // 错误类型
        public EMNetErrorCode error;
        public string strErr;

        /// <summary>
        /// Time the entry was created, passed on with received data through SetLastRecvTime.
        /// </summary>
        public int nRecvTick;

        #endregion

        #region construct

        public CNetInfo()
        {
            nRecvTick = Api.GetTickCount();
        }

        #endregion
    }

    public class CNetInfoList
    {
        #region field

        /// <summary>
        /// Upper bound on received entries delivered in a single PopRecv call.
        /// </summary>
        const byte MAX_POP_COUNT = 128;

        Queue<CNetInfo> m_recvQueue;        // 接收队列
        Queue<CNetInfo> m_eventQueue;       // 事件队列
        Queue<CNetInfo> m_sendQueue;

        object m_recvLock;
        object m_eventLock;
        object m_sendLock;

        #endregion

        #region construct

        public CNetInfoList()
        {
            m_recvQueue = new Queue<CNetInfo>();
            m_eventQueue = new Queue<CNetInfo>();
            m_sendQueue = new Queue<CNetInfo>();

            m_recvLock = new object();
            m_eventLock = new object();
            m_sendLock = new object();
        }

        #endregion

        #region
        //数据发送队列
        public void PushSendFinishData(int nLen)
        {
            CNetInfo netInfo = new CNetInfo();
            netInfo.type = EMNetInfo_Type.EMNetInfo_SendData;
            netInfo.nLen = nLen;
            netInfo.error = EMNetErrorCode.NetErrorCode_None;

            lock (m_sendLock)
            {
                m_sendQueue.Enqueue(netInfo);
            }
        }

        // 数据接收队列
        public void PushRecvData(byte[] data)
        {
            CNetInfo netInfo = new CNetInfo();
            netInfo.type = EMNetInfo_Type.EMNetInfo_RecvData;
            netInfo.data = data;
            netInfo.error = EMNetErrorCode.NetErrorCode_None;

            lock (m_recvLock)
            {
                m_recvQueue.Enqueue(netInfo);
            }
        }

        // 错误队列
        public void Push(EMNetErrorCode error, string strErr = null)
        {
            CNetInfo netInfo = new CNetInfo();
            netInfo.type = EMNetInfo_Type.EMNetInfo_Error;
            netInfo.data = null;
            netInfo.error = error;
            netInfo.strErr = strErr;

            lock (m_eventLock)
            {
                m_eventQueue.Enqueue(netInfo);
            }
        }

        // 事件队列
        public void Push(EMNetInfo_Type type)
        {
            CNetInfo netInfo = new CNetInfo();
            netInfo.type = type;
            netInfo.data = null;
            netInfo.error = EMNetErrorCode.NetErrorCode_None;

            switch (type)
            {
                case EMNetInfo_Type.EMNetInfo_RecvData:
                    lock (m_recvLock)
                    {
                        m_recvQueue.Enqueue(netInfo);
                    }
                    break;

                case EMNetInfo_Type.EMNetInfo_SendData:

                    lock (m_sendLock)
                    {
                        m_sendQueue.Enqueue(netInfo);
                    }

                    break;
                default:
                    lock (m_eventLock)
                    {
                        m_eventQueue.Enqueue(netInfo);
                    }
                    break;
            }
        }
#endregion


        #region

        // 弹出发送信息
        public void PopSend(IConnection conn, IConnectionEventHandler eventHandler)
        {
            lock (m_sendLock)
            {
                // The loop runs for the count taken at entry, so every send completion queued
                // before the call is delivered.
                int nCount = m_sendQueue.Count;

                for (int i = 0; i < nCount; i++)
                {
                    CNetInfo netInfo = m_sendQueue.Dequeue();
                    eventHandler.OnSendFinish(conn, netInfo.nLen);
                }
            }
        }

        // 弹出事件信息
        public void PopEvent(IConnection conn, IConnectionEventHandler eventHandler)
        {
            lock (m_eventLock)
            {
                int nCount = m_eventQueue.Count;

                for (int i = 0; i < nCount; i++)
                {
                    CNetInfo netInfo = m_eventQueue.Dequeue();

                    // Only Error, Close and Connected are handled here; any other type is dequeued
                    // and dropped.
                    switch (netInfo.type)
                    {
                        case EMNetInfo_Type.EMNetInfo_Error:
                            {
                                eventHandler.OnError(conn, netInfo.error, netInfo.strErr);
                                break;
                            }
                        case EMNetInfo_Type.EMNetInfo_Close:
                            {
                                eventHandler.OnClose(conn);
                                break;
                            }
                        case EMNetInfo_Type.EMNetInfo_Connected:
                            {
                                eventHandler.OnConnected(conn);
                                break;
                            }
                    }

                }
            }
        }

        // 弹出接收信息
        public void PopRecv(IConnection conn, IConnectionEventHandler eventHandler)
        {
            lock (m_recvLock)
            {
                int nCount = m_recvQueue.Count;

                if (nCount <= 0)
                {
                    return;
                }

                // At most 128 entries per call; the rest wait in the queue for the next Dispatch.
                if (nCount > MAX_POP_COUNT)
                {
                    nCount = MAX_POP_COUNT;
                }

                int nCurTime = Environment.TickCount;

                for (int i = 0; i < nCount; i++)
                {
                    CNetInfo netInfo = m_recvQueue.Dequeue();
                    eventHandler.OnRecv(conn, netInfo.data);

                    eventHandler.SetLastRecvTime(netInfo.nRecvTick);

                    // Stops once more than 20 ms have passed since the first entry, even below the
                    // count limit, so a burst of data is spread over several polls.
                    if (Environment.TickCount - nCurTime > 20)
                    {
                        return;
                    }
                }
            }
        }
#endregion
    }
}
