/*
 * Frames outgoing packets like LZOPacker but encodes each payload instead of compressing it. Every
 * byte is replaced through the 256-entry encode_buf table and then XORed with one byte of a 32-bit
 * key. After each packet the key state is updated from that packet's length, so packets must be
 * encoded in exactly the order they are sent. Incoming data is still split by the inherited
 * LZOPacker.UnPack.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

//编码和加密网络数据

namespace calrivio
{
    public class LZOExPacker : LZOPacker
    {
        /// <summary>
        /// Key state kept between Pack calls and changed after every encoded packet.
        /// </summary>
        uint m_wSendEncryptKey = 2824;

        // 256-byte substitution table shared with the server (placeholder, supply the real table)
        static byte[] encode_buf = new byte[256];

        uint GetEncryptKey()
        {
            // With the initial state 2824 this gives 2824 + 1048576 + 11 = 1051411, which is
            // 0x00100B13.
            return m_wSendEncryptKey + 0x100 * 0x1000 + 11;
        }

        void GenerateEncryptKey(ushort seed)
        {
            // Example with seed 100 and state 2824: tmp = (65535 - 100) / 8 = 8179 and cur_seed =
            // (65535 - 2824) / 16 = 3919. Their product 32053501 mod 40960 is 22781, which becomes
            // the new state; after any update the state is below 40960.
            uint tmp = (uint)((seed < 0x800) ? ((0xFFFF - seed) / 8) : (seed + 88));
            uint cur_seed = (m_wSendEncryptKey < 0x1000)  ? ((0xFFFF - m_wSendEncryptKey) / 16) : (m_wSendEncryptKey + 64);
            Int64 newSeed = (tmp * cur_seed) % 40960;
            
            m_wSendEncryptKey = (UInt32)(newSeed);

            return;
        }

        void encode_map(byte[] src, out byte[] dst, uint key)
        {
            dst = new byte[src.Length];

            for (int i = 0; i < src.Length; ++i)
            {
                // Byte i uses key byte i mod 4, lowest first. With key 0x00100B13 the bytes are
                // XORed in turn with 0x13, 0x0B, 0x10 and 0x00.
                int key_index = (i & 3);
                byte cur_key = (byte)((key >> (key_index * 8)) & 0xff);

                dst[i] = encode_buf[src[i]];
                dst[i] = (byte)(dst[i] ^ cur_key);
            }
            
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

                // The limit is checked against the payload size, and encoding keeps that size, so
                // the written frame matches the check. The first packet that does not fit ends the
                // loop; it and all packets after it are left out of sendingPacket.
                if ((nPackLen + 2 + data.Length) > SEND_BUFF_MAX_SIZE)
                {
                    if (nPackLen == 0)
                    {
                        TRACE.ErrorLn("NetManager::Send 网络包太大，不能拷贝入发送队列 发送队列大小=" + SEND_BUFF_MAX_SIZE.ToString() + ",当前包大小=" + data.Length.ToString());
                    }
                    break;
                }

                {
                    uint nKey = GetEncryptKey();
                    byte[] data_enc;
                    encode_map(data, out data_enc, nKey);

                    UInt64 srcLen = (UInt64)data.Length;
                    UInt64 dstLen = (UInt64)data_enc.Length;

                    if (srcLen != dstLen)
                    {
                        TRACE.ErrorLn("LZOExPacker::Pack 加密前和加密后长度不一致");
                        break;
                    }

                    // 混淆标记头 (0x8000)
                    dstLen |= 0x8000;

                    byte[] arrayLen = BitConverter.GetBytes((short)dstLen);
                    sendStream.Write(arrayLen, 0, arrayLen.Length);
                    nPackLen += 2;

                    sendStream.Write(data_enc, 0, data_enc.Length);
                    nPackLen += data_enc.Length;

                    sendingPacket.Add(sendList[i]);

                    // The key changes only after a packet has been written, using its unencoded
                    // length.
                    GenerateEncryptKey((ushort)srcLen);
                }
            }

            return nPackLen;
        }
    }
}
