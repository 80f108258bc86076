/*
 * Builds a fixed 5×256 table of 32-bit values once and uses it for keyed string hashes and for a
 * keyed XOR transform of byte buffers. hashString picks a table row by type and folds each byte,
 * mapped through gLower, into two running seeds. makeMap reads the same table, copied into
 * s_TempBuff as 64-bit words, to drive its keystream. hashBinary is a separate multiply-add hash
 * that needs no table.
 */
using System;

namespace calrivio.FileSystem
{
    public class StringHash
    {
        private static bool gHashBufferInited = false;

        static UInt32[] gLower = new UInt32[]
	    {
		    0x00,0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x08,0x09,0x0a,0x0b,0x0c,0x0d,0x0e,0x0f,0x10,0x11,0x12,0x13,0x14,0x15,0x16,0x17,0x18,0x19,0x1a,0x1b,0x1c,0x1d,0x1e,0x1f,0x20,0x21,0x22,0x23,0x24,0x25,0x26,0x27,0x28,0x29,0x2a,0x2b,0x2c,0x2d,0x2e,0x2f,0x30,0x31,0x32,0x33,0x34,0x35,0x36,0x37,0x38,0x39,0x3a,0x3b,0x3c,0x3d,0x3e,0x3f,
		    0x40,0x61,0x62,0x63,0x64,0x65,0x66,0x67,0x68,0x69,0x6a,0x6b,0x6c,0x6d,0x6e,0x6f,0x70,0x71,0x72,0x73,0x74,0x75,0x76,0x77,0x78,0x79,0x7a,0x5b,0x5c,0x5d,0x5e,0x5f,
		    0x60,0x61,0x62,0x63,0x64,0x65,0x66,0x67,0x68,0x69,0x6a,0x6b,0x6c,0x6d,0x6e,0x6f,0x70,0x71,0x72,0x73,0x74,0x75,0x76,0x77,0x78,0x79,0x7a,0x7b,0x7c,0x7d,0x7e,0x7f,0x80,0x81,0x82,0x83,0x84,0x85,0x86,0x87,0x88,0x89,0x8a,0x8b,0x8c,0x8d,0x8e,0x8f,
		    0x90,0x91,0x92,0x93,0x94,0x95,0x96,0x97,0x98,0x99,0x9a,0x9b,0x9c,0x9d,0x9e,0x9f,0xa0,0xa1,0xa2,0xa3,0xa4,0xa5,0xa6,0xa7,0xa8,0xa9,0xaa,0xab,0xac,0xad,0xae,0xaf,0xb0,0xb1,0xb2,0xb3,0xb4,0xb5,0xb6,0xb7,0xb8,0xb9,0xba,0xbb,0xbc,0xbd,0xbe,0xbf,
		    0xc0,0xc1,0xc2,0xc3,0xc4,0xc5,0xc6,0xc7,0xc8,0xc9,0xca,0xcb,0xcc,0xcd,0xce,0xcf,0xd0,0xd1,0xd2,0xd3,0xd4,0xd5,0xd6,0xd7,0xd8,0xd9,0xda,0xdb,0xdc,0xdd,0xde,0xdf,0xe0,0xe1,0xe2,0xe3,0xe4,0xe5,0xe6,0xe7,0xe8,0xe9,0xea,0xeb,0xec,0xed,0xee,0xef,
		    0xf0,0xf1,0xf2,0xf3,0xf4,0xf5,0xf6,0xf7,0xf8,0xf9,0xfa,0xfb,0xfc,0xfd,0xfe,0xff
	    };
        static UInt32[] gHashBuffer = new UInt32[5 * 0x100];

        /// <summary>
        /// gHashBufferInited makes the setup run only once, and every entry point that reads the
        /// table calls it first. Entry type*256+b, for type 0–4 and byte b, takes its high half
        /// from one step of the seed recurrence and its low half from the next.
        /// </summary>
        public static void initStringHashBuffer()
        {
            if (gHashBufferInited)
                return;

            UInt32 seed = 0x100001;

            gHashBuffer.Initialize();

            for (UInt32 index1 = 0; index1 < 0x100; index1++)
            {
                UInt32 index2 = index1;

                for (UInt32 i = 0; i < 5; i++, index2 += 0x100)
                {
                    UInt32 high, low;

                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    high = (seed & 0xFFFF) << 0x10;

                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    low = seed & 0xFFFF;

                    gHashBuffer[index2] = high | low;
                }
            }

            // Copies all 5120 bytes into s_TempBuff, which makeMap reads as 640 UInt64 values.
            Buffer.BlockCopy(gHashBuffer, 0, s_TempBuff, 0, gHashBuffer.Length * 4);
            gHashBufferInited = true;
        }

        public static UInt32 hashString(String str, UInt32 type)
        {
            UInt32 seed1 = 0x7FED7FED, seed2 = 0xEEEEEEEE;
            UInt32 ch;
            // Encoding.Default decides the bytes of non-ASCII text, so such strings can hash
            // differently on runtimes with another default encoding.
            byte[] arrStr = System.Text.Encoding.Default.GetBytes(str);
            initStringHashBuffer();

            for (int i = 0; i < arrStr.Length; ++i)
            {
                ch = gLower[arrStr[i]];
                // type must be below 5 so that row (type<<8) stays inside the 5×256 table.
                seed1 = gHashBuffer[(type << 8) + (int)ch] ^ (seed1 + seed2);
                seed2 = ch + seed1 + seed2 + (seed2 << 5) + 3;
            }
            return seed1;
        }

        /// <summary>
        /// 加密用的key，hash类型3
        /// </summary>
        public static UInt32 hashString(String str)
        {
            return hashString(str, 3);
        }

        /// <summary>
        /// Starts at 5381 and computes ret = ret*33 + byte over the first len bytes (len must not
        /// exceed bin.Length); for example, {1} gives 177574. UInt32 overflow wraps, and clearing
        /// the top bit keeps the result non-negative as an Int32.
        /// </summary>
        public static UInt32 hashBinary(Byte[] bin, UInt32 len)
        {
            UInt32 ret = 5381;

            for (int i = 0; i < len; i++)
            {
                ret = ret + (ret << 5) + bin[i];
            }

            // 返回值最高为不能超过 0x80000000-1
            return (ret & 0x7fffffff);
        }

        /// <summary>
        /// XORs the buffer with a keystream that depends only on key, size and the table, never on
        /// the data, so running it twice with the same key and size restores the input. buffer is
        /// replaced with a new array, and the method always returns true.
        /// </summary>
        public static Boolean makeMap(ref Byte[] buffer, UInt32 size, UInt32 key)
        {
            initStringHashBuffer();
            UInt64 i1 = 0xEEEEEEEEEEEEEEEE;
            UInt64 i2 = key ^ 0xEEEEEEEE;
            i2 <<= 32;
            i2 |= ~(key ^ 0xEEEEEEEEUL);

            UInt64[] pTemp = new UInt64[size];
            Byte[] pTempByte = new Byte[size];

            //以8字节为单位处理数据
            Buffer.BlockCopy(buffer, 0, pTemp, 0, (int)size);
            // Full 8-byte words are handled first and the remainder after; size 13 gives one word
            // and 5 leftover bytes.
            UInt32 nData = size >> 3; 
            UInt32 nRest = size & 0x7;  //余数
            UInt32 i = 0;
            while (nData-- != 0)        //分块对齐处理
            {
                // s_TempBuff index 0x200+n is UInt32 offset 0x400+2n, which lies in row 4 of the
                // table, because i2 & 0x7F keeps n below 128.
                i1 += s_TempBuff[0x200 + (i2 & 0x7F)];
                UInt64 r = pTemp[(int)i] ^ (i2 + i1);
                i2 = ((~i2 << 0x2A) + 0x1111111111111111) | (i2 >> 0x16);
                i1 = i1 + (i1 << 10) + 3;

                pTemp[(int)i++] = r;

            }
            Buffer.BlockCopy(pTemp,0,pTempByte,0,(int)size);
            //处理最后的不规则长度，按字节为单位进行处理
            i = 0;
            while (nRest-- != 0)
            {
                pTempByte[i++] ^= BitConverter.GetBytes(i2)[nRest];
            }

            buffer = pTempByte;
            return true;
        }

        private static UInt64[] s_TempBuff = new UInt64[5 * 0x100 / 2];
    }
}
