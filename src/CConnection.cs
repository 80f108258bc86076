/*
 * Runs one TCP client connection with asynchronous socket calls and hands its results to a single
 * event handler on the thread that polls it. Connect resolves the address and starts BeginConnect.
 * OnConnectResult, OnRecvData and OnSendData run on socket callback threads and only push entries
 * into m_InfoList. Dispatch later drains those queues into m_pEventHandler on the caller's thread.
 * Received bytes are either split into frames by m_pPack or passed on raw in chunks, and outgoing
 * packets are framed through PackData before SendData writes them. Create must be called before
 * Connect, and Release returns the slot to the CConnectionManager that owns it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.IO;


namespace calrivio
{
    internal class CConnection : IConnection
    {
        #region member

        public const int MAX_NET_PACKAGE_SIZE = 16384;

        /// <summary>
        /// Shared receive buffer. The first m_nDataCurLen bytes hold an incomplete frame left by
        /// the last UnPack, and each new BeginReceive writes after them.
        /// </summary>
        byte[] m_RecvData;
        int m_nDataCurLen;                                  //接受数据缓存的长度
        CNetInfoList m_InfoList;                            //信息队列
        Socket m_Socket;                                    //Socket

        /// <summary>
        /// Both flags are written by socket callback threads and read by Connect, SendData and
        /// Dispatch without a lock.
        /// </summary>
        bool m_bIsConnecting;                               //是否正在去连接
        bool m_bConnected;									//是否建立好连接

        IConnectionEventHandler m_pEventHandler;        //事件处理槔
        CConnectionManager m_pManager;                      //连接管理器
        /// <summary>
        /// Slot index in the manager's array, or -1 when the connection is not registered;
        /// DelConnection can change it when it moves connections between slots.
        /// </summary>
        sbyte m_nManagerID;                                 //连接管理器分配的ID

        SimplePacker m_pPack;                        //拆包粘包对象
        bool m_bPack;                                       //是否进行拆包粘包

        AsyncCallback connectCallBack;                      //去连接状态
        AsyncCallback recvCallBack;                         //接受连接状态
        AsyncCallback sendCallBack;

        #endregion

        #region construct

        public CConnection()
        {
            m_bIsConnecting = false;
            m_bConnected = false;
            m_pEventHandler = null;
            m_pManager = null;

            // Sized from SimplePacker.MAX_NET_BUFFER, which is the same limit the packer's UnPack
            // checks, so a carried-over partial frame plus a new receive stays within this array.
            m_RecvData = new byte[SimplePacker.MAX_NET_BUFFER];
            m_nDataCurLen = 0;

            m_nManagerID = -1;
            m_InfoList = new CNetInfoList();
            // Outgoing packets go through LZOExPacker.Pack, which encodes them; incoming data is
            // split by the UnPack it inherits from LZOPacker.
            m_pPack = new LZOExPacker();

            // Built once here and reused for every asynchronous call, so no new delegate is
            // allocated per send or receive.
            connectCallBack = new AsyncCallback(OnConnectResult);
            sendCallBack = new AsyncCallback(OnSendData);
            recvCallBack = new AsyncCallback(OnRecvData);
        }

        #endregion

        //-----------------------------IConnection implement----------------------------

        #region IConnection implement

        // 连接管理器ID
        public sbyte ManagerID
        {
            get
            {
                return m_nManagerID;
            }
            set
            {
                m_nManagerID = value;
            }
        }

        // 初始化连接
        public bool Create(IConnectionEventHandler pEventHandler, CConnectionManager pManager, bool bPack = true)
        {
            // Only stores its arguments and always returns true; the manager still checks the
            // result.
            m_pEventHandler = pEventHandler;
            m_pManager = pManager;
            m_bPack = bPack;	
			
            return true;
        }

        // 连接服务器       
        public bool Connect(string strIP, int nPort)
        {
            // A repeated call while an attempt is pending or after it has succeeded reports
            // success without opening a second socket.
            if (m_bIsConnecting || m_bConnected)
            {
                return true;
            }

            if (m_Socket != null)
            {
                Close();
            }

            //使用域名连接，EndPoint可走IPv6
            IPEndPoint iep = null;
            IPAddress ipAddress = null;

            // A literal IPv4 or IPv6 address is used as given. Any other string is resolved
            // through DNS, and only the first address returned is tried.
            if (IPAddress.TryParse(strIP, out ipAddress))
            {
                iep = new IPEndPoint(ipAddress, nPort);
            }
            else
            {
                try
                {
                    IPAddress[] ips = Dns.GetHostAddresses(strIP);

                    if (ips.Length > 0)
                    {
                        iep = new IPEndPoint(ips[0], nPort);
                    }
                    else
                    {
                        TRACE.ErrorLn("CConnection::Connect  解析域名失败，解析地址个数为0,strIP =" + strIP);
                    }
                }
                catch (Exception e)
                {
                    TRACE.ErrorLn("CConnection::Connect  解析域名出异常 strIP =" + strIP + ", ex=" + e.Message);
                }
            }

            if (iep == null)
            {
                return false;
            }    

            Socket pSocket = null;

            // The socket's family must match the endpoint's family, so an IPv6-only result gets an
            // IPv6 socket; any other family is refused.
            switch (iep.AddressFamily)
            {
                case AddressFamily.InterNetworkV6:
                    TRACE.TraceLn("CConnection::Connect IPV6 Socket =" + iep.ToString());
                    pSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                    break;
                case AddressFamily.InterNetwork:
                    TRACE.TraceLn("CConnection::Connect IPV4 Socket =" + iep.ToString());
                    pSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    break;
                default:
                    TRACE.ErrorLn("CConnection::Connect 解析域名失败,不是IPv4,IPv6,strIP =" + strIP + ",IPEndPoint=" + iep.ToString());
                    return false;
                    
            }

            // Set before BeginConnect so that a second Connect made while the attempt is in flight
            // returns early at the check above.
            m_bIsConnecting = true;

            try
            {
                // The new socket travels as the async state and becomes m_Socket only in
                // OnConnectResult.
                pSocket.BeginConnect(iep, connectCallBack, pSocket);
            }
            catch(Exception e)
            {
                TRACE.ErrorLn("CConnection::Connect catch a exception ex=" + e.Message);
                m_bIsConnecting = false;
                pSocket.Close();
                return false;
            }
           // True only means the attempt has started. The outcome arrives later as a Connected or
           // Error event through Dispatch.
           return true;
        }

        // 发送数据
        public bool SendData(byte[] data, ushort length)
        {
            if (!m_bConnected)
            {
                return false;
            }

            try
            {
                // The ushort length limits one call to 65535 bytes. The bytes actually sent are
                // reported later through OnSendFinish.
                m_Socket.BeginSend(data, 0, length, SocketFlags.None, sendCallBack, m_Socket);
            }
            catch (Exception e)
            {
                TRACE.ErrorLn("CConnection::SendData catch a exception ex=" + e.Message);
                return false;
            }

            return true;
        }

        // 打包
        public int PackData(ref List<CPacketSend> sendList, ref MemoryStream sendStream, ref List<CPacketSend> sendingPacket)
        {
            if (m_pPack != null)
            {
                // Returns the number of bytes the packer wrote into sendStream; the packets it
                // framed are appended to sendingPacket.
                return m_pPack.Pack(ref sendList, ref sendStream, ref sendingPacket);
            }

            return 0;
        }

        // Poll数据
        public bool Dispatch()
        {
            // Events are drained first, then send completions, then received data. A Connected
            // event therefore reaches the handler before data from the same poll, and a queued
            // Close or Error comes before received data still in the queue.
            m_InfoList.PopEvent(this, m_pEventHandler);
            m_InfoList.PopSend(this, m_pEventHandler);
            m_InfoList.PopRecv(this, m_pEventHandler);

            // False both before a connection is established and after any send or receive failure.
            if (!m_bConnected)
            {
                return false;
            }

            return true;
        }

        // 回收连接对象
        public void Release()
        {
            Close();

            // The cast turns the unregistered ID -1 into 255, which DelConnection rejects with a
            // log message.
            m_pManager.DelConnection((byte)m_nManagerID);

            m_bIsConnecting = false;
            m_pEventHandler = null;
            m_RecvData = null;
            m_nDataCurLen = 0;
            m_nManagerID = -1;
            m_pManager = null;
            m_InfoList = null;
        }
        #endregion



        //-----------------------------特殊方法-------------------------

        #region Other Public Method
        public void Close()
        {
            try
            {
                // If m_Socket is null or already closed, the call throws and the empty catch
                // swallows it, so Close can be called more than once.
                m_Socket.Shutdown(SocketShutdown.Both);
                m_Socket.Close();
            }
            catch
            {
            }

            m_Socket = null;
            m_bConnected = false;
        }

        public bool IsConnected()
        {
            return m_bConnected;
        }

        public void SetEventHandler(IConnectionEventHandler pHandler)
        {
            m_pEventHandler = pHandler;
        }

        #endregion


        //-----------------------------回调处理-----------------------

        #region CallBack

        private void OnConnectResult(IAsyncResult iar)
        {
            m_bIsConnecting = false;
            // The socket passed to BeginConnect is stored here whether or not the connect
            // succeeded.
            m_Socket = (Socket)iar.AsyncState;

            if (m_Socket == null)
            {
                TRACE.ErrorLn("OnConnectResult m_Socket == null");
                return;
            }

            try
            {
                //结束当前连接
                m_Socket.EndConnect(iar);

                // SocketOptionName.Debug has the same numeric value as NoDelay, so at the Tcp
                // level this option turns off Nagle batching of small sends.
                m_Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);

                if (m_pEventHandler != null)
                {
                    // Connected is queued before the first receive is started and before
                    // m_bConnected is set, so the handler learns of the connection before any
                    // data.
                    m_InfoList.Push(EMNetInfo_Type.EMNetInfo_Connected);
                }


                // The receive starts after any carried-over bytes and may fill only the remaining
                // space of the buffer.
                m_Socket.BeginReceive(m_RecvData, m_nDataCurLen, m_RecvData.Length - m_nDataCurLen, SocketFlags.None, recvCallBack, m_Socket);
                m_bConnected = true;
            }
            catch (SocketException e)
            {
                TRACE.ErrorLn("CConnection::OnConnectResult catch a exception " + e.Message);

                if (m_pEventHandler != null)
                {
                    m_InfoList.Push(EMNetErrorCode.NetErrorCode_ConnectError, e.Message);
                }
                else
                {
                    TRACE.ErrorLn("CConnection::OnConnectResult 未处理的异常");
                }

                m_bConnected = false;
            }
        }

        private void OnSendData(IAsyncResult iar)
        {
            try
            {
                Socket workSocket = (Socket)iar.AsyncState;
                // EndSend gives the byte count that was actually written; it is queued for
                // OnSendFinish.
                int nLen = workSocket.EndSend(iar);
                m_InfoList.PushSendFinishData(nLen);
            }
            catch (SocketException e)
            {
                TRACE.ErrorLn("CConnection::OnSendData catch a exception " + e.Message);

                if (m_pEventHandler != null)
                {
                    m_InfoList.Push(EMNetErrorCode.NetErrorCode_Send, e.Message);
                }

                // Dispatch will return false from its next call on.
                m_bConnected = false;
            }
        }

        private void OnRecvData(IAsyncResult iar)
        {
            try
            {
                Socket workSocket = (Socket)iar.AsyncState;
                int nLen = workSocket.EndReceive(iar);

                // Zero bytes means the peer closed the connection in an orderly way. A Close event
                // is queued and no further receive is started.
                if (nLen == 0)
                {
                    if (m_pEventHandler != null)
                    {
                        m_InfoList.Push(EMNetInfo_Type.EMNetInfo_Close);
                    }
                    return;
                }

                // 拆包粘包
                if (m_bPack)
                {
                    if (m_pEventHandler != null)
                    {
                        // The return value is the number of leftover bytes of an unfinished frame;
                        // it sets where the next receive writes. With no handler the frames are
                        // still consumed but none are queued.
                        m_nDataCurLen = m_pPack.UnPack(ref m_RecvData, nLen, m_InfoList);
                    }
                    else
                    {
                        m_nDataCurLen = m_pPack.UnPack(ref m_RecvData, nLen, null);
                    }
                }
                else
                {
                    // What one receive returns is handed on in pieces of at most MAX_NET_PACKAGE_SIZE.
                    for (int nOffset = 0; nOffset < nLen; nOffset += MAX_NET_PACKAGE_SIZE)
                    {
                        // For example, 20000 bytes from one receive become one piece of 16384
                        // bytes and one of 3616. m_nDataCurLen stays unchanged on this path, so
                        // every receive writes from the same offset.
                        byte[] packbyte = new byte[Math.Min(nLen - nOffset, MAX_NET_PACKAGE_SIZE)];
                        Array.Copy(m_RecvData, nOffset, packbyte, 0, packbyte.Length);
                        m_InfoList.PushRecvData(packbyte);
                    }
                }

                // The next receive is started only after the data of this one has been copied out
                // or carried over, so the shared buffer is never written by two receives at once.
                workSocket.BeginReceive(m_RecvData, m_nDataCurLen, m_RecvData.Length - m_nDataCurLen,
                    SocketFlags.None, recvCallBack, workSocket);

            }
            catch (ObjectDisposedException)
            {
                // Close or Release ended the socket while this receive was pending.
                m_bConnected = false;
            }
            catch (SocketException e)
            {
                TRACE.WarningLn("CConnection::OnRecvData catch a exception " + e.Message);

                if (m_pEventHandler != null)
                {
                    m_InfoList.Push(EMNetErrorCode.NetErrorCode_Recv, e.Message);
                }

                m_bConnected = false;
            }
        }

        #endregion

        /// <summary>
        /// Resets only this object's write offset; the packer keeps its own count of carried-over
        /// bytes.
        /// </summary>
        void ResetRecvBuff()
        {
            m_nDataCurLen = 0;
        }
    }
}
