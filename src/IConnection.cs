/*
 * Contracts for TCP networking. A manager creates each connection bound to an event handler; the
 * connection connects, takes outgoing data, packs queued packets into a send stream, and delivers
 * queued network events to its handler only when Dispatch is called, on the calling thread. Errors
 * reach the handler as an EMNetErrorCode plus a text message, and closing, connecting, receiving
 * and finished sends each have their own callback.
 */
using System.Collections.Generic;
using System.IO;

namespace calrivio
{
    /// <summary>
    /// 一个TCP连接，由IConnectionManager.NewConnection创建
    /// </summary>
    public interface IConnection
    {
        // 连接管理器ID
        sbyte ManagerID { get; set; }

        // 连接服务器
        bool Connect(string strIP, int nPort);

        // 发送数据
        bool SendData(byte[] data, ushort length);

        // 打包
        int PackData(ref List<CPacketSend> sendList, ref MemoryStream sendStream, ref List<CPacketSend> sendingPacket);

        // Poll数据，把排队的网络事件交给事件处理者
        bool Dispatch();

        // 回收连接对象
        void Release();
    }

    /// <summary>
    /// 连接事件处理者：在调用Dispatch的线程上收到回调
    /// </summary>
    public interface IConnectionEventHandler
    {
        void OnSendFinish(IConnection conn, int nLen);
        void OnError(IConnection conn, EMNetErrorCode error, string strErr);
        void OnClose(IConnection conn);
        void OnConnected(IConnection conn);
        void OnRecv(IConnection conn, byte[] data);
        void SetLastRecvTime(int nTick);   // Api.GetTickCount()的值
    }

    /// <summary>
    /// 连接管理器
    /// </summary>
    public interface IConnectionManager
    {
        IConnection NewConnection(IConnectionEventHandler eventHandler, bool bPack = true);
        void DelConnection(byte nID);
        void DispatchNetwork();
    }
}
