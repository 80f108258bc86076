/*
 * Pairs a byte array with the length a read should fill.
 */
namespace calrivio.FileSystem
{
    public class CAsyncIoBuffer
    {
        public CAsyncIoBuffer()
        {

        }

        public int len;
        public byte[] buf;
    }
}
