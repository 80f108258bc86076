/*
 * Packs primitive values into a byte array in little-endian order at a caller-held offset. Each
 * overload writes through BinaryPrimitives into the span starting at nOffset and then adds the
 * value's byte size, so back-to-back calls lay values out contiguously. If the span is too short,
 * or nOffset lies beyond the array, the call throws before nOffset moves.
 */
using System;
using System.Buffers.Binary;

namespace calrivio
{
    /// <summary>
    /// 把数值按小端写入buffer的nOffset处，并把nOffset移到写入的字节之后
    /// </summary>
    public static class GeneratorByteConverter
    {
        public static void Include(short value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(short);
        }

        public static void Include(ushort value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(ushort);
        }

        public static void Include(int value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(nOffset), value);
            // e.g. writing 1 at offset 0 stores bytes 01 00 00 00 and leaves nOffset at 4; a short
            // written next lands at 4 and leaves 6.
            nOffset += sizeof(int);
        }

        public static void Include(uint value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(uint);
        }

        public static void Include(float value, byte[] buffer, ref int nOffset)
        {
            // Stores the float's 4-byte IEEE 754 bit pattern.
            BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(float);
        }

        public static void Include(double value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(double);
        }

        public static void Include(long value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(long);
        }

        public static void Include(ulong value, byte[] buffer, ref int nOffset)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(nOffset), value);
            nOffset += sizeof(ulong);
        }
    }
}
