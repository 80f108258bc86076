/*
 * Frames network packets with a 2-byte length prefix. UnPack walks whole frames in the receive
 * buffer, hands a copy of each payload to infoList, then moves the unfinished tail to the front
 * and keeps its size in m_nDataCurLen for the next call. Pack appends framed packets from sendList
 * to sendStream up to a size limit and lists what it wrote in sendingPacket, leaving sendList
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace calrivio
{
    /// <summary>
    /// 简单拆包粘包：每个包前是2字节小端长度（低14位），不压缩
    /// </summary>
    public class SimplePacker
    {
        public const int MAX_NET_BUFFER = 65536;        // 接收缓存的大小
        public const int SEND_BUFF_MAX_SIZE = 16384;    // 一次打包的最大字节数

        protected int m_nDataCurLen;                    // 上次接收后留下未成包的字节数
        protected byte[] m_LengthData;                  // 包头长度
        protected byte[] m_CopyData;                    // 拆包用的拷贝缓存

        public SimplePacker()
        {
            m_nDataCurLen = 0;
            m_LengthData = new byte[2];
            m_CopyData = new byte[MAX_NET_BUFFER];
        }

        protected void PushRecvData(byte[] data, CNetInfoList list)
        {
            list.PushRecvData(data);
        }

        // 拆包：recvData开头是上次留下的字节，后面是新收到的recvLen个字节；返回留下未成包的字节数
        public virtual int UnPack(ref byte[] recvData, int recvLen, CNetInfoList infoList)
        {
            int nCurLen = m_nDataCurLen + recvLen;

            // Over 65536 bytes in total: everything buffered is discarded and 0 is returned.
            if (nCurLen > MAX_NET_BUFFER)
            {
                m_nDataCurLen = 0;
                return m_nDataCurLen;
            }

            int nOffset = 0;
            while (nCurLen - nOffset >= 2)
            {
                // Only the low 14 bits count, so payloads are at most 16383 bytes; e.g. a prefix
                // value of 0x4005 gives 5.
                int nLen = BitConverter.ToUInt16(recvData, nOffset) & 0x3FFF;
                if (nCurLen - nOffset < nLen + 2)
                {
                    break;
                }

                // With a null infoList, frames are still consumed but their payloads are dropped.
                if (infoList != null)
                {
                    byte[] packbyte = new byte[nLen];
                    Array.Copy(recvData, nOffset + 2, packbyte, 0, nLen);
                    PushRecvData(packbyte, infoList);
                }

                nOffset += nLen + 2;
            }

            m_nDataCurLen = nCurLen - nOffset;
            // e.g. 10 bytes holding one frame with a 3-byte payload: nOffset ends at 5 and the
            // other 5 bytes shift to index 0.
            Array.Copy(recvData, nOffset, recvData, 0, m_nDataCurLen);
            return m_nDataCurLen;
        }

        // 打包：把sendList中的包依次写入sendStream，总长不超过SEND_BUFF_MAX_SIZE；返回写入的字节数
        public virtual int Pack(ref List<CPacketSend> sendList, ref MemoryStream sendStream, ref List<CPacketSend> sendingPacket)
        {
            int nPackLen = 0;

            for (int i = 0; i < sendList.Count; i++)
            {
                if (sendList[i] == null)
                {
                    continue;
                }

                byte[] data = sendList[i].GetByte();

                if (data == null)
                    continue;

                // The first packet that would push the total past 16384 ends the loop, so the
                // packets after it wait even if they are smaller.
                if ((nPackLen + 2 + data.Length) > SEND_BUFF_MAX_SIZE)
                {
                    break;
                }

                byte[] arrayLen = BitConverter.GetBytes((short)data.Length);
                sendStream.Write(arrayLen, 0, arrayLen.Length);
                sendStream.Write(data, 0, data.Length);
                nPackLen += 2 + data.Length;

                sendingPacket.Add(sendList[i]);
            }

            return nPackLen;
        }
    }
}
