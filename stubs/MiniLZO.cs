// Stand-in for MiniLZO, the C# port of the LZO1X-1 compressor the client shipped. A thin wrapper
// over Debian's LZO library (package liblzo2-2, liblzo2.so.2) with only the members this code calls.
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class MiniLZO
{
    private const string LIB = "liblzo2.so.2";

    [DllImport(LIB)]
    private static extern unsafe int lzo1x_1_compress(byte* src, nuint src_len, byte* dst, ref nuint dst_len, byte* wrkmem);

    [DllImport(LIB)]
    private static extern unsafe int lzo1x_decompress_safe(byte* src, nuint src_len, byte* dst, ref nuint dst_len, byte* wrkmem);

    // LZO1X_1_MEM_COMPRESS: 16384 dictionary entries of one pointer each
    [ThreadStatic]
    private static byte[] s_wrkmem;

    /// <summary>
    /// Compresses all of src; dst gets exactly the compressed bytes.
    /// </summary>
    public static unsafe void Compress(byte[] src, out byte[] dst)
    {
        if (s_wrkmem == null)
        {
            s_wrkmem = new byte[16384 * IntPtr.Size];
        }
        byte[] buf = new byte[src.Length + src.Length / 16 + 64 + 3];
        nuint len = (nuint)buf.Length;
        int r;
        fixed (byte* pSrc = src, pDst = buf, pWrk = s_wrkmem)
        {
            r = lzo1x_1_compress(pSrc, (nuint)src.Length, pDst, ref len, pWrk);
        }
        if (r != 0)
        {
            throw new InvalidOperationException("lzo1x_1_compress failed: " + r);
        }
        dst = new byte[(int)len];
        Array.Copy(buf, dst, dst.Length);
    }

    /// <summary>
    /// Decompresses srcLen bytes of src from srcOffset into dst (at most dst.Length bytes);
    /// dstLen gets the decompressed size. Bad data throws InvalidDataException.
    /// </summary>
    public static unsafe void Decompress(byte[] src, int srcOffset, int srcLen, byte[] dst, ref uint dstLen)
    {
        if (srcOffset < 0 || srcLen < 0 || srcOffset + srcLen > src.Length)
        {
            throw new ArgumentOutOfRangeException("srcLen");
        }
        nuint len = (nuint)dst.Length;
        int r;
        fixed (byte* pSrc = src, pDst = dst)
        {
            r = lzo1x_decompress_safe(pSrc + srcOffset, (nuint)srcLen, pDst, ref len, null);
        }
        if (r != 0)
        {
            throw new InvalidDataException("lzo1x_decompress_safe failed: " + r);
        }
        dstLen = (uint)len;
    }
}
