/*
 * Turns numbers into raw bytes without allocating. NumByteArray writes into a fixed 10-byte array
 * and records in Length how many bytes are valid. Integers are written lowest byte first by
 * shifting, and float and double are copied through a pointer in machine order. TmpBitConverter
 * returns one shared static NumByteArray, so each GetBytes call overwrites the bytes returned by
 * the call before it.
 */
using System;

namespace calrivio
{
    public class NumByteArray
    {
        #region Member Area
        public int Length
        {
            get
            {
                return m_nLength;
            }
        }

        public byte[] Data
        {
            get
            {
                return m_data;
            }
        }

        /// <summary>
        /// Bytes beyond Length keep values from earlier calls, so only the first Length bytes are
        /// meaningful.
        /// </summary>
        private byte[] m_data = new byte[10];
        private int m_nLength = 0;
        #endregion

        #region Interface Function Area
        public void SetData(short value)
        {
            m_nLength = 2;

            for (int i = 0; i < m_nLength; i++)
            {
                // Example: 0x1234 gives Data[0] = 0x34 and Data[1] = 0x12.
                m_data[i] = (byte)(value >> (i * 8));
            }
        }

        public void SetData(int value)
        {
            m_nLength = 4;

            for (int i = 0; i < m_nLength; i++)
            {
                m_data[i] = (byte)(value >> (i * 8));
            }
        }

        public void SetData(long value)
        {
            m_nLength = 8;

            for (int i = 0; i < m_nLength; i++)
            {
                m_data[i] = (byte)(value >> (i * 8));
            }
        }

        public unsafe void SetData(float value)
        {
            m_nLength = 4;

            // The value's in-memory bytes are copied as they are, in the byte order of the running
            // machine.
            byte* pValue = (byte*)(&value);

            for (int i = 0; i < m_nLength; i++)
            {
                m_data[i] = pValue[i];
            }
        }

        public unsafe void SetData(double value)
        {
            m_nLength = 8;

            byte* pValue = (byte*)(&value);

            for (int i = 0; i < m_nLength; i++)
            {
                m_data[i] = pValue[i];
            }
        }

        #endregion
    }

    public static class TmpBitConverter
    {
        /// <summary>
        /// One instance shared by every caller and thread; callers must copy Data before the next
        /// GetBytes call.
        /// </summary>
        private static NumByteArray m_array = new NumByteArray();

        public static NumByteArray GetBytes(short value)
        {
            m_array.SetData(value);

            return m_array;
        }

        public static NumByteArray GetBytes(int value)
        {
            m_array.SetData(value);

            return m_array;
        }

        public static NumByteArray GetBytes(long value)
        {
            m_array.SetData(value);

            return m_array;
        }

        public static NumByteArray GetBytes(float value)
        {
            m_array.SetData(value);

            return m_array;
        }

        public static NumByteArray GetBytes(double value)
        {
            m_array.SetData(value);

            return m_array;
        }

        [CLSCompliant(false)]
        public static NumByteArray GetBytes(UInt16 value)
        {
            // The cast keeps the same bits, so an unsigned value gives the same bytes as the
            // signed value of equal width.
            return GetBytes((Int16)value);
        }

        [CLSCompliant(false)]
        public static NumByteArray GetBytes(UInt32 value)
        {
            return GetBytes((Int32)value);
        }

        [CLSCompliant(false)]
        public static NumByteArray GetBytes(UInt64 value)
        {
            return GetBytes((Int64)value);
        }
    }
}
