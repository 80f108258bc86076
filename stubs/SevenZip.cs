// Stand-in for the LZMA coder of the LZMA SDK for C# (SevenZip.CoderPropID,
// SevenZip.Compression.LZMA.Encoder/Decoder) with the coroutine decoder the project added (AsynCode).
// A thin wrapper that hands the work to the LZMA coder of the NuGet package SharpCompress; only the
// members this code calls. The encoder takes the dictionary size, the fast bytes and the end marker;
// the other properties keep SharpCompress's defaults (lc 3, lp 0, pb 2, bt4).
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace SevenZip
{
    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        Algorithm,
        NumFastBytes,
        MatchFinder,
        EndMarker,
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        private int m_dictionarySize = 1 << 22;
        private int m_numFastBytes = 32;
        private bool m_endMarker = false;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
            {
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize: m_dictionarySize = (int)properties[i]; break;
                    case CoderPropID.NumFastBytes: m_numFastBytes = (int)properties[i]; break;
                    case CoderPropID.EndMarker: m_endMarker = (bool)properties[i]; break;
                }
            }
        }

        private SharpCompress.Compressors.LZMA.LzmaEncoderProperties Properties()
        {
            return new SharpCompress.Compressors.LZMA.LzmaEncoderProperties(m_endMarker, m_dictionarySize, m_numFastBytes);
        }

        /// <summary>
        /// Writes the 5 property bytes (lc/lp/pb byte, then the dictionary size).
        /// </summary>
        public void WriteCoderProperties(Stream outStream)
        {
            byte[] props = new SharpCompress.Compressors.LZMA.LzmaStream(Properties(), false, Stream.Null).Properties;
            outStream.Write(props, 0, props.Length);
        }

        /// <summary>
        /// Encodes inSize bytes (-1: to the end) of inStream from its position, as a raw LZMA stream
        /// without header.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, calrivio.Common.ICodeProgress progress)
        {
            long outStart = outStream.Position;
            long done = 0;
            using (var lzma = new SharpCompress.Compressors.LZMA.LzmaStream(Properties(), false, outStream))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((inSize < 0 || done < inSize) && (n = inStream.Read(buffer, 0, (int)(inSize < 0 ? buffer.Length : Math.Min(buffer.Length, inSize - done)))) > 0)
                {
                    lzma.Write(buffer, 0, n);
                    done += n;
                }
            }
            if (progress != null)
                progress.SetProgress(done, outStream.Position - outStart);
        }
    }

    public class Decoder
    {
        private byte[] m_properties;
        private readonly SharpCompress.Compressors.LZMA.Decoder m_decoder = new SharpCompress.Compressors.LZMA.Decoder();

        public void SetDecoderProperties(byte[] properties)
        {
            m_properties = (byte[])properties.Clone();
            m_decoder.SetDecoderProperties(m_properties);
        }

        /// <summary>
        /// Decodes a raw LZMA stream from inStream's position into outStream, up to outSize bytes
        /// (-1: up to the end marker).
        /// </summary>
        public void Code(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, calrivio.Common.ICodeProgress progress)
        {
            long inStart = inStream.Position;
            long outStart = outStream.Position;
            m_decoder.Code(inStream, outStream, inSize, outSize, null);
            if (progress != null)
                progress.SetProgress(inStream.Position - inStart, outStream.Position - outStart);
        }

        /// <summary>
        /// Coroutine form of Code: decodes in pieces and yields one frame each time nMaxTick
        /// milliseconds are used up. The stream ends at outSize or at its end marker, so inSize
        /// (callers pass the whole buffer, header included) is not used.
        /// </summary>
        public IEnumerator AsynCode(Stream inStream, Stream outStream, Int64 inSize, Int64 outSize, calrivio.Common.ICodeProgress progress, int nMaxTick)
        {
            long inStart = inStream.Position;
            long outStart = outStream.Position;
            var lzma = new SharpCompress.Compressors.LZMA.LzmaStream(m_properties, inStream, -1, outSize);
            byte[] buffer = new byte[65536];
            Stopwatch watch = Stopwatch.StartNew();
            int n;
            while ((n = lzma.Read(buffer, 0, buffer.Length)) > 0)
            {
                outStream.Write(buffer, 0, n);
                if (watch.ElapsedMilliseconds >= nMaxTick)
                {
                    yield return null;
                    watch.Restart();
                }
            }
            if (progress != null)
                progress.SetProgress(inStream.Position - inStart, outStream.Position - outStart);
        }
    }
}
