/*
 * Each overload turns one primitive value into a byte array exactly as long as that type. It asks
 * PacketHelper.GetTempBytes for the buffer and writes the value into it from offset zero with
 * GeneratorByteConverter.Include. Those two helpers, not this class, decide the byte order and
 * whether the returned array is newly allocated.
 */
namespace calrivio
{
    /// <summary>
    /// 코드 줄이기 위해서 사용함.
    /// </summary>
	public class ByteConverterHelper
	{
        /// <summary>
        /// Example: sizeof(short) is 2, so the requested buffer is two bytes long.
        /// </summary>
        public static byte[] GetTempBytes(short value)
        {
            int size = sizeof(short);
            var buffer = PacketHelper.GetTempBytes(size);
            // The offset starts at zero so the value begins at the first byte, and whatever
            // Include leaves in it afterwards is discarded.
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        public static byte[] GetTempBytes(ushort value)
        {
            int size = sizeof(ushort);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        public static byte[] GetTempBytes(int value)
        {
            int size = sizeof(int);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        public static byte[] GetTempBytes(uint value)
        {
            int size = sizeof(uint);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        /// <summary>
        /// sizeof(float) is 4, so the buffer has the same length as the int overload's.
        /// </summary>
        public static byte[] GetTempBytes(float value)
        {
            int size = sizeof(float);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        public static byte[] GetTempBytes(double value)
        {
            int size = sizeof(double);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        public static byte[] GetTempBytes(long value)
        {
            int size = sizeof(long);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }

        /// <summary>
        /// sizeof(ulong) is 8, the same length as the long and double overloads produce.
        /// </summary>
        public static byte[] GetTempBytes(ulong value)
        {
            int size = sizeof(ulong);
            var buffer = PacketHelper.GetTempBytes(size);
            int nOffset = 0;
            GeneratorByteConverter.Include(value, buffer, ref nOffset);
            return buffer;
        }
    }
}
