/*
 * Sends trace messages over TCP to the address given at construction, one framed packet per
 * message. onTrace queues a message only while the socket is connected. StartSend then takes one
 * message from the queue and begins an asynchronous send, and that send's completion callback
 * clears the sending flag and starts the next, so a single send is in flight at a time. The queue
 * is guarded by its own lock and the sending flag by a Mutex.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;

using System.Collections.Generic;
using System.Threading;

namespace calrivio
{
    public class SocketTraceListener : TraceListener
    {
        /// <summary>
        /// Defaults that the constructor replaces with its arguments.
        /// </summary>
        private string m_strIp = "203.0.113.17";
        private ushort m_nPort = 9012;

        private Socket m_clientSocket = null;

        public SocketTraceListener(string IP, ushort port)
        {
            m_strIp = IP;
            m_nPort = port;
            m_sendQuene = new Queue<LogInfo>();

            m_sendFlagLock = new Mutex();
        }

        Queue<LogInfo> m_sendQuene = null;
        Boolean m_bIsSending = false;
        Mutex m_sendFlagLock = null;


        public struct LogInfo
        {
            public EMTraceLevel level;
            public string text;
        }

        public Boolean create(EMTraceLevel nLevel)
        {
            m_nLevel = nLevel;
            m_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // The connect is synchronous. A failure is swallowed and create returns true anyway,
            // leaving an unconnected socket, so onTrace drops every message.
            try
            {
                IPAddress ip = IPAddress.Parse(m_strIp);
                m_clientSocket.Connect(new IPEndPoint(ip, m_nPort));
            }
            catch
            {

            }
            return true;
        }
        public override void Close()
        {
            // With the field set to null, onTrace, StartSend and SendLogMsg return early from then
            // on.
            if (m_clientSocket != null)
            {
                m_clientSocket.Close();
                m_clientSocket = null;
            }
        }

        public override void onTrace(DateTime time, string msg, EMTraceLevel level)
        {
            // Messages whose numeric level is below m_nLevel are dropped.
            if (level < m_nLevel)
                return;

            // Messages that arrive while the socket is not connected, or after Close, are dropped,
            // not queued.
            if (m_clientSocket == null || !m_clientSocket.Connected)
                return;

            // The text carries only time and message, for example 09:41.07 followed by the
            // message; the level travels as a separate byte in the packet.
            string content = time.ToString("HH:mm.ss") + " " + msg;

            LogInfo info;
            info.level = level;
            info.text = content;

            MsgEnqueue(info);
            StartSend();
        }
        private void StartSend()
        {
            if (m_clientSocket == null || !m_clientSocket.Connected)
                return;

            // Only one BeginSend runs at a time; the completion callback starts the next one, so
            // packets go out in queue order. The checks, the dequeue and setting the flag hold the
            // queue lock together, so a second caller cannot take the same message.
            LogInfo info;
            lock (m_sendQuene)
            {
                if (IsSendingMsg()) return;

                if (GetMsgEnqueueCount() == 0) return;

                info = MsgDequene();
                SetSendFlag(true);
            }

            byte[] buf = Encoding.UTF8.GetBytes(info.text);
            SendLogMsg(buf, buf.Length, info.level);
        }

        private void SendLogMsg(byte[] data, int length, EMTraceLevel level)
        {
            if (m_clientSocket == null || !m_clientSocket.Connected)
            {
                return;
            }

            // Packet layout: a two-byte length from BitConverter in the machine's byte order, one
            // level byte, then the UTF-8 text. The length counts the level byte plus the text, so
            // 11 text bytes give length 12 and a 14-byte packet.
            MemoryStream mem = new MemoryStream();

            // The cast keeps only the low 16 bits, so a text of 65535 bytes or more cannot be
            // described by the header.
            UInt16 packetLen = (UInt16)length;
            packetLen += 1; //消息头的字节数
            byte[] temp = BitConverter.GetBytes(packetLen);

            mem.SetLength(0);
            mem.Seek(0, SeekOrigin.Begin);
            mem.Write(temp, 0, temp.Length);           //写入网络消息包的头信息
            mem.WriteByte((byte)level);                 //写入trace类型

            mem.Write(data, 0, length);        //写入网络消息包,data字节数组为字符串

            SetSendFlag(true);
            try
            {
                byte[] sendData = mem.ToArray();
                // The socket is passed as state, so the callback ends the send on the same socket
                // even if m_clientSocket has since been set to null.
                m_clientSocket.BeginSend(sendData, 0, sendData.Length, SocketFlags.None,
                    new AsyncCallback(OnSendDataFinish), m_clientSocket);
            }
            catch (Exception)
            {

            }
        }

        private void OnSendDataFinish(IAsyncResult iar)
        {
            try
            {
                Socket socket = (Socket)iar.AsyncState;
                int send = socket.EndSend(iar);

                // Clearing the flag before StartSend lets that call take the next queued message;
                // a concurrent StartSend from onTrace is held off by the queue lock.
                SetSendFlag(false);
                StartSend();
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void MsgEnqueue(LogInfo logInfo)
        {
            lock (m_sendQuene)
            {
                m_sendQuene.Enqueue(logInfo);
            }
        }

        private LogInfo MsgDequene()
        {
            LogInfo info;
            // This default comes back only when the queue is empty, which StartSend rules out by
            // checking the count under the same lock; that lock is re-entered here, which C# lock
            // allows.
            info.level = EMTraceLevel.Info;
            info.text = null;

            lock (m_sendQuene)
            {
                if (m_sendQuene.Count > 0)
                    info = m_sendQuene.Dequeue();
            }

            return info;
        }

        private Int32 GetMsgEnqueueCount()
        {
            Int32 count = 0;
            lock (m_sendQuene)
            {
                count = m_sendQuene.Count;
            }
            return count;
        }

        /// <summary>
        /// A Mutex must be released by the thread that acquired it, which holds here because each
        /// wait and release pair runs within one call.
        /// </summary>
        private void SetSendFlag(Boolean flag)
        {
            m_sendFlagLock.WaitOne();
            {
                m_bIsSending = flag;
                m_sendFlagLock.ReleaseMutex();
            }
        }

        private Boolean IsSendingMsg()
        {
            Boolean flg = false;
            m_sendFlagLock.WaitOne();
            {
                flg = m_bIsSending;
                m_sendFlagLock.ReleaseMutex();
            }
            return flg;
        }
    };
}
