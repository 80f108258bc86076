/*
 * Frames data with a two-byte header, in machine byte order, in front of each payload. The low 14
 * bits of the header give the payload length and the top two bits give a flag; a nonzero flag
 * means the payload is MiniLZO-compressed. Pack writes one frame per packet into a send stream and
 * compresses a payload unless compression makes it empty or larger. UnPack takes the bytes of one
 * receive appended to any leftover bytes at the start of the connection's buffer. It queues each
 * complete frame, moves a trailing partial frame to the front, and returns the new leftover count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;


namespace calrivio
{
    /// <summary>
    /// 压缩拆分粘包，和一些压缩拆分粘包的统一处理
    /// </summary>
    public class LZOPacker : SimplePacker
    {
        public const int MAX_DECOMPRESS_BUFFER = 32768;

        /// <summary>
        /// Scratch output for MiniLZO.Decompress, reused for every compressed frame; each result is
        /// copied out before the next one.
        /// </summary>
        byte[] m_DecompressData;
  
        public LZOPacker() : base()
        {
             m_DecompressData = new byte[MAX_DECOMPRESS_BUFFER];       
        }

        public override int UnPack(ref byte[] recvData, int recvLen, CNetInfoList infoList)
        {
            int nCurLen = m_nDataCurLen + recvLen;  

            // Two bytes or fewer cannot yet hold a header plus a body, so they are kept for the
            // next receive.
            if (nCurLen <= 2)
            {
                m_nDataCurLen += recvLen;
                return m_nDataCurLen;
            }

            // More than fits the buffer: everything buffered is dropped and the stream restarts
            // from an empty buffer.
            if (nCurLen > MAX_NET_BUFFER)
            {
                m_nDataCurLen = 0;
                return m_nDataCurLen;                
            }

            m_LengthData[0] = recvData[0];
            m_LengthData[1] = recvData[1];
            ushort nLen = BitConverter.ToUInt16(m_LengthData, 0);

            //解包的时候要注意拆压缩
            int nComFlag		= (nLen >> 14);
            // Example: header 0x4005 gives flag 1 and length 5, so the frame needs 7 bytes in
            // total.
            nLen &= 0x3FFF;

       
            if (nCurLen < nLen + 2)
            {
                m_nDataCurLen += recvLen;
                return m_nDataCurLen;
            }

            // The common case of exactly one whole frame is handled without copying the buffer
            // into m_CopyData.
            if (nCurLen == nLen + 2)
            {
                // With a null infoList the frame is consumed and discarded.
                if (infoList != null)
                {
                    if (nComFlag == 0)
                    {
                        byte[] packbyte = new byte[nLen];
                        Array.Copy(recvData, 2, packbyte, 0, nLen);
                        PushRecvData(packbyte, infoList);
                    }
                    else
                    {
                        UInt32 nDataLen = 0;
                        MiniLZO.Decompress(recvData, 2, nLen, m_DecompressData, ref nDataLen);

                        byte[] packbyte = new byte[nDataLen];
                        Array.Copy(m_DecompressData, 0, packbyte, 0, nDataLen);
                        PushRecvData(packbyte, infoList);
                    }
                }

                m_nDataCurLen = 0;
                return m_nDataCurLen;

            }

            // From here on the bytes hold more than one frame and are walked through a copy, so
            // that the leftover tail can later be written back to the front of recvData.
            Array.Copy(recvData, m_CopyData, nCurLen);
            int nOffset = 0;

            while (true)
            {
                if (infoList != null)
                {
                    if (nComFlag == 0)
                    {
                        byte[] packbyte = new byte[nLen];
                        Array.Copy(m_CopyData, nOffset + 2, packbyte, 0, nLen);
                        PushRecvData(packbyte, infoList);
                    }
                    else
                    {
                        UInt32 nDataLen = 0;
                        MiniLZO.Decompress(m_CopyData, nOffset + 2, nLen, m_DecompressData, ref nDataLen);

                        byte[] packbyte = new byte[nDataLen];
                        Array.Copy(m_DecompressData, 0, packbyte, 0, nDataLen);
                        PushRecvData(packbyte, infoList);
                    }
                }

                nOffset = nOffset + nLen + 2;
                // Example: 20 buffered bytes hold a 7-byte frame, a 12-byte frame and 1 extra
                // byte. After the first frame, 13 bytes remain, enough for the second; after that
                // 1 remains and is moved to the front, so 1 is returned.
                m_nDataCurLen = nCurLen - nOffset;

                // Exactly two leftover bytes are not parsed here; they are carried over like a
                // partial header.
                if (m_nDataCurLen > 2)
                {
                    m_LengthData[0] = recvData[nOffset];
                    m_LengthData[1] = recvData[nOffset + 1];
                    nLen = BitConverter.ToUInt16(m_LengthData, 0);

                    nComFlag = (nLen >> 14);
                    nLen &= 0x3FFF;
               

                    if (m_nDataCurLen >= nLen + 2)
                    {
                        continue;
                    }
                }

                // Moves the unfinished frame to the start of recvData, where the connection's next
                // receive appends to it.
                Array.Copy(m_CopyData, nOffset, recvData, 0, m_nDataCurLen);
                break;
            }

            return m_nDataCurLen;
        }

        public override int Pack(ref List<CPacketSend> sendList, ref MemoryStream sendStream, ref List<CPacketSend> sendingPacket)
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

                // Checked against the uncompressed size, which is the largest the frame can
                // become, so the written bytes stay within SEND_BUFF_MAX_SIZE.
                if ((nPackLen + 2 + data.Length) > SEND_BUFF_MAX_SIZE)
                {
                    if (nPackLen == 0)
                    {
                        TRACE.ErrorLn("NetManager::Send 网络包太大，不能拷贝入发送队列 发送队列大小=" + SEND_BUFF_MAX_SIZE.ToString() + ",当前包大小=" + data.Length.ToString());
                    }

                    break;
                }

                {
                    byte[] dstMem;
                    MiniLZO.Compress(data, out dstMem);

                    UInt64 srcLen = (UInt64)data.Length;
                    UInt64 dstLen = (UInt64)dstMem.Length;

                    //压缩对于源相等和比源大都不使用

                    if (dstLen == 0 || dstLen > srcLen)
                    {
                        // An uncompressed frame's header is just the length with both flag bits
                        // clear.
                        byte[] arrayLen = BitConverter.GetBytes((short)srcLen);
                        sendStream.Write(arrayLen, 0, arrayLen.Length);
                        nPackLen += 2;
                        sendStream.Write(data, 0, data.Length);
                        nPackLen += data.Length;

                        sendingPacket.Add(sendList[i]);
                    }
                    else
                    {
                        //压缩包标记头0x4000
                        dstLen |= 0x4000;
                        byte[] arrayLen = BitConverter.GetBytes((short)dstLen);
                        sendStream.Write(arrayLen, 0, arrayLen.Length);
                        nPackLen += 2;
                        sendStream.Write(dstMem, 0, dstMem.Length);
                        nPackLen += dstMem.Length;

                        sendingPacket.Add(sendList[i]);
                    }
                }
            }

            return nPackLen;
        }
    }
}
