// Stand-in for the bsdiff port the project used (BinaryPatchUtility: Create, Apply, and the project's
// AsynApply and m_szMessage). A small working replacement of the BSDIFF40 format: "BSDIFF40", then
// three 64-bit lengths (control block, diff block, new file size; sign and magnitude, little-endian),
// then the three blocks, each BZip2-compressed (SharpZipLib). Create finds matches with a simple
// 8-byte hash matcher; Apply reads any valid patch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace calrivio.FileSystem
{
    public class BinaryPatchUtility
    {
        /// <summary>
        /// The error of the last Apply/AsynApply, empty when it succeeded.
        /// </summary>
        public static string m_szMessage = "";

        private const int c_headerSize = 32;
        private const int c_minMatch = 8;
        private const int c_yieldBytes = 1 << 20;

        /// <summary>
        /// Writes a patch that turns oldData into newData.
        /// </summary>
        public static void Create(byte[] oldData, byte[] newData, Stream output)
        {
            MemoryStream ctrl = new MemoryStream();
            MemoryStream diff = new MemoryStream();
            MemoryStream extra = new MemoryStream();

            // 8-byte sequences of the old file -> their first position
            Dictionary<ulong, int> index = new Dictionary<ulong, int>();
            for (int i = 0; i + c_minMatch <= oldData.Length; i++)
            {
                index.TryAdd(BitConverter.ToUInt64(oldData, i), i);
            }

            // Each control entry: copy matchLen bytes of old (as a diff) from matchOld, then
            // newPos - litStart extra bytes, then move the old position to the next match.
            int matchOld = 0, matchNew = 0, matchLen = 0;
            int pos = 0, litStart = 0;
            while (pos < newData.Length)
            {
                int found;
                if (pos + c_minMatch <= newData.Length && index.TryGetValue(BitConverter.ToUInt64(newData, pos), out found))
                {
                    int len = c_minMatch;
                    while (pos + len < newData.Length && found + len < oldData.Length && newData[pos + len] == oldData[found + len])
                    {
                        len++;
                    }
                    WriteEntry(ctrl, diff, extra, oldData, newData, matchOld, matchNew, matchLen, litStart, pos - litStart, found - (matchOld + matchLen));
                    matchOld = found;
                    matchNew = pos;
                    matchLen = len;
                    pos += len;
                    litStart = pos;
                }
                else
                {
                    pos++;
                }
            }
            WriteEntry(ctrl, diff, extra, oldData, newData, matchOld, matchNew, matchLen, litStart, newData.Length - litStart, 0);

            byte[] ctrlBlock = BZip(ctrl);
            byte[] diffBlock = BZip(diff);
            byte[] extraBlock = BZip(extra);

            byte[] header = new byte[c_headerSize];
            System.Text.Encoding.ASCII.GetBytes("BSDIFF40").CopyTo(header, 0);
            WriteInt64(ctrlBlock.Length, header, 8);
            WriteInt64(diffBlock.Length, header, 16);
            WriteInt64(newData.Length, header, 24);
            output.Write(header, 0, header.Length);
            output.Write(ctrlBlock, 0, ctrlBlock.Length);
            output.Write(diffBlock, 0, diffBlock.Length);
            output.Write(extraBlock, 0, extraBlock.Length);
        }

        /// <summary>
        /// Applies the patch that openPatchStream opens to input and writes the new file to output.
        /// Errors are reported in m_szMessage.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            IEnumerator e = AsynApply(input, openPatchStream, output);
            while (e.MoveNext())
            {
            }
        }

        /// <summary>
        /// Coroutine form of Apply: yields one frame after each MiB written.
        /// </summary>
        public static IEnumerator AsynApply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            m_szMessage = "";
            byte[] oldData, ctrl, diff, extra;
            long newSize;
            try
            {
                byte[] patch;
                // The patch stream is opened once and read whole into memory here, and the old
                // input is also read whole below. The common C# bsdiff port's Apply does
                // otherwise: it opens the patch stream once for the header and once more for each
                // of the three blocks, and it seeks within the old input, which must be seekable.
                using (Stream patchStream = openPatchStream())
                {
                    patch = ReadAll(patchStream);
                }
                if (patch.Length < c_headerSize || System.Text.Encoding.ASCII.GetString(patch, 0, 8) != "BSDIFF40")
                {
                    m_szMessage = "Corrupt patch: bad header";
                    yield break;
                }
                long ctrlLen = ReadInt64(patch, 8);
                long diffLen = ReadInt64(patch, 16);
                newSize = ReadInt64(patch, 24);
                if (ctrlLen < 0 || diffLen < 0 || newSize < 0 || c_headerSize + ctrlLen + diffLen > patch.Length)
                {
                    m_szMessage = "Corrupt patch: bad lengths";
                    yield break;
                }
                ctrl = UnBZip(patch, c_headerSize, (int)ctrlLen);
                diff = UnBZip(patch, c_headerSize + (int)ctrlLen, (int)diffLen);
                extra = UnBZip(patch, c_headerSize + (int)(ctrlLen + diffLen), patch.Length - c_headerSize - (int)(ctrlLen + diffLen));
                oldData = ReadAll(input);
            }
            catch (Exception e)
            {
                m_szMessage = "Corrupt patch: " + e.Message;
                yield break;
            }

            long newPos = 0, oldPos = 0;
            int ctrlPos = 0, diffPos = 0, extraPos = 0, sinceYield = 0;
            while (newPos < newSize)
            {
                if (ctrlPos + 24 > ctrl.Length)
                {
                    m_szMessage = "Corrupt patch: control block ends early";
                    yield break;
                }
                long x = ReadInt64(ctrl, ctrlPos);
                long y = ReadInt64(ctrl, ctrlPos + 8);
                long z = ReadInt64(ctrl, ctrlPos + 16);
                ctrlPos += 24;
                if (x < 0 || y < 0 || newPos + x + y > newSize || diffPos + x > diff.Length || extraPos + y > extra.Length)
                {
                    m_szMessage = "Corrupt patch: bad control entry";
                    yield break;
                }

                // diff bytes are added to the old bytes; old bytes out of range count as 0
                byte[] buffer = new byte[x];
                for (long i = 0; i < x; i++)
                {
                    long o = oldPos + i;
                    buffer[i] = (byte)(diff[diffPos + i] + ((o >= 0 && o < oldData.Length) ? oldData[o] : 0));
                }
                output.Write(buffer, 0, (int)x);
                output.Write(extra, extraPos, (int)y);
                diffPos += (int)x;
                extraPos += (int)y;
                newPos += x + y;
                oldPos += x + z;

                sinceYield += (int)(x + y);
                if (sinceYield >= c_yieldBytes)
                {
                    sinceYield = 0;
                    yield return null;
                }
            }
            output.Flush();
        }

        private static void WriteEntry(MemoryStream ctrl, MemoryStream diff, MemoryStream extra, byte[] oldData, byte[] newData,
                                       int matchOld, int matchNew, int matchLen, int litStart, int litLen, long seek)
        {
            byte[] entry = new byte[24];
            WriteInt64(matchLen, entry, 0);
            WriteInt64(litLen, entry, 8);
            WriteInt64(seek, entry, 16);
            ctrl.Write(entry, 0, entry.Length);
            for (int i = 0; i < matchLen; i++)
            {
                diff.WriteByte((byte)(newData[matchNew + i] - oldData[matchOld + i]));
            }
            extra.Write(newData, litStart, litLen);
        }

        private static byte[] BZip(MemoryStream data)
        {
            data.Position = 0;
            MemoryStream compressed = new MemoryStream();
            BZip2.Compress(data, compressed, false, 9);
            return compressed.ToArray();
        }

        private static byte[] UnBZip(byte[] data, int offset, int count)
        {
            MemoryStream plain = new MemoryStream();
            BZip2.Decompress(new MemoryStream(data, offset, count), plain, false);
            return plain.ToArray();
        }

        private static byte[] ReadAll(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private static void WriteInt64(long value, byte[] buf, int offset)
        {
            ulong magnitude = (ulong)(value < 0 ? -value : value);
            for (int i = 0; i < 8; i++)
            {
                buf[offset + i] = (byte)(magnitude >> (8 * i));
            }
            if (value < 0)
            {
                buf[offset + 7] |= 0x80;
            }
        }

        private static long ReadInt64(byte[] buf, int offset)
        {
            long value = (long)(BitConverter.ToUInt64(buf, offset) & 0x7FFFFFFFFFFFFFFFUL);
            return (buf[offset + 7] & 0x80) != 0 ? -value : value;
        }
    }
}
