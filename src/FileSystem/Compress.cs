/*
 * Provides compression and decompression through a three-entry table of routines, in the order
 * none, LZMA, BZip2 (SharpZipLib), selected by position. Each entry has a synchronous compress and
 * decompress and a coroutine-style decompress. Decompress and AsynDecompress hold this instance's
 * mutex while the chosen routine runs. AsynDecompress and the coroutine routines report their
 * outcome through m_bRet, which GetRet reads after the enumerator finishes. Decoding expects
 * outBuffer pre-sized to the decoded length and inBuffer to expose its buffer, as
 * CDecodeThread.Decompress sets them up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using calrivio.Common;
using System.IO;
using SevenZip.Compression.LZMA;

namespace calrivio.FileSystem
{
    public class Compress
    {
        /// <summary>
        /// Position in this array, not the mask field, selects the entry; callers pass 0, 1 or 2.
        /// </summary>
        CompressFunsTable[] m_compressFuncTable;
        CMutex m_mutex;
        bool m_bRet;
        /// <summary>
        /// Number of LZMA coder property bytes written ahead of the compressed data and read back
        /// before decoding.
        /// </summary>
        int LZMA_PROP_SIZE = 5;
        public Compress()
        {
            m_compressFuncTable = new CompressFunsTable[]{
                new CompressFunsTable
                {
                    mask = (UInt32)COMPRESS_TYPE.COMPRESS_TYPE_NONE,
                    compress = this.emptyCompress,
                    Asyndecompress=this.AsynemptyCompress,
                    decompress = this.emptyCompress

                },
                new CompressFunsTable
                {
                    mask = (UInt32)COMPRESS_TYPE.COMPRESS_TYPE_LZMA,
                    compress = this.compress_lzma,
                    Asyndecompress = this.Asyndecompress_lzma,
                    decompress = this.decompress_lzma

                },
                new CompressFunsTable
                {
                    mask = (UInt32)COMPRESS_TYPE.COMPRESS_TYPE_BZIP2,
                    compress = this.compress_bzip2,
                    Asyndecompress = this.Asyndecompress_bzip2,
                    decompress = this.decompress_bzip2

                },
	        };
            m_mutex = new CMutex();
        }
        public bool Docompress(MemoryStream outBuffer, MemoryStream inBuffer, uint mask)
        {            
            // Compresses the whole of inBuffer, whatever its position, into outBuffer from its
            // position on; masks of 3 or more return false.
            if ((outBuffer == null || inBuffer == null) || mask >= 3)
            {
                return false;
            }
            inBuffer.Seek(0, SeekOrigin.Begin);
            return m_compressFuncTable[mask].compress(outBuffer, inBuffer);

        }

        public bool Decompress(MemoryStream outBuffer, MemoryStream inBuffer, uint mask)
        {
            if ((outBuffer == null || inBuffer == null) || mask >= 3) return false;
            // A routine that returns false releases the mutex and gives false; an exception from
            // the routine propagates to the caller.
            COMPRESS_FUNS decompressFuns = m_compressFuncTable[mask].decompress;
            if (decompressFuns != null)
            {
                m_mutex.Lock();
                
                if (decompressFuns(outBuffer, inBuffer))
                {
                    m_mutex.Unlock();
                    return true;
                }
                m_mutex.Unlock();
            }
            return false;
        }
       
        public System.Collections.IEnumerator AsynDecompress(MemoryStream outBuffer, MemoryStream inBuffer, uint mask, Int32 nMaxTick)
        {
            if ((outBuffer == null || inBuffer == null) || mask >= 3)
            {
                m_bRet = false;
                yield break;
            }

            ASYNDECOMPRESS_FUNS decompressFuns = m_compressFuncTable[mask].Asyndecompress;
            if (decompressFuns != null)
            {
                m_mutex.Lock();
                // m_mutex stays held across the yield, so it is locked for the whole time the
                // nested enumerator runs.
                yield return new WaitForIEnumerator(decompressFuns(outBuffer, inBuffer, nMaxTick));
                m_mutex.Unlock();
                // m_bRet becomes true here once the nested enumerator ends, whatever that routine
                // stored; if the entry has no routine, m_bRet keeps its previous value.
                m_bRet = true;
            }
        }

        private bool emptyCompress(MemoryStream outBuffer, MemoryStream inBuffer)
        {
            // Copies min(input length, output length) bytes from the start of inBuffer's
            // underlying buffer to outBuffer's position. Example: 100 input bytes into an output
            // already 80 long writes 80 bytes, and into an empty output it writes none.
            uint size = (uint)(inBuffer.Length < outBuffer.Length ? inBuffer.Length : outBuffer.Length);
            byte[] Temp = new byte[size];
            Buffer.BlockCopy(inBuffer.GetBuffer(), 0, Temp, 0, (Int32)size);
            outBuffer.Write(Temp, 0, (Int32)size);
            return true;
        }

        private System.Collections.IEnumerator AsynemptyCompress(MemoryStream outBuffer, MemoryStream inBuffer, Int32 nMaxTick)
        {
            uint size = (uint)(inBuffer.Length < outBuffer.Length ? inBuffer.Length : outBuffer.Length);
            byte[] Temp = new byte[size];
            Buffer.BlockCopy(inBuffer.GetBuffer(), 0, Temp, 0, (Int32)size);
            outBuffer.Write(Temp, 0, (Int32)size);
            m_bRet = true;
            yield break;
        }

        /// <summary>
        /// Writes BZip2 with block size 9. Both streams stay open, since callers read them
        /// afterwards.
        /// </summary>
        private bool compress_bzip2(MemoryStream outBuffer, MemoryStream inBuffer)
        {            
            ICSharpCode.SharpZipLib.BZip2.BZip2.Compress(inBuffer, outBuffer, false, 9);
            return true;
        }
        private bool decompress_bzip2(MemoryStream outBuffer, MemoryStream inBuffer)
        {
            // Decoding always restarts from the beginning of the input, whatever its position.
            inBuffer.Seek(0, SeekOrigin.Begin);
            ICSharpCode.SharpZipLib.BZip2.BZip2.Decompress(inBuffer, outBuffer, false);
            return true;
        }
        private System.Collections.IEnumerator Asyndecompress_bzip2(MemoryStream outBuffer, MemoryStream inBuffer, Int32 nMaxTick)
        {
            inBuffer.Seek(0, SeekOrigin.Begin);
            ICSharpCode.SharpZipLib.BZip2.BZip2.Decompress(inBuffer, outBuffer, false);
            m_bRet = true;
            yield break;
        }

        /// <summary>
        /// The output is the coder property bytes from WriteCoderProperties followed directly by
        /// the compressed stream, with no length field between them; that is why the decoders read
        /// exactly LZMA_PROP_SIZE bytes and then decode.
        /// </summary>
        private bool compress_lzma(MemoryStream outBuffer, MemoryStream inBuffer)
        {
            SevenZip.CoderPropID[] propIDs = 
	        {
		        SevenZip.CoderPropID.DictionarySize,
		        SevenZip.CoderPropID.PosStateBits,
		        SevenZip.CoderPropID.LitContextBits,
		        SevenZip.CoderPropID.LitPosBits,
		        SevenZip.CoderPropID.Algorithm,
		        SevenZip.CoderPropID.NumFastBytes,
		        SevenZip.CoderPropID.MatchFinder,
		        SevenZip.CoderPropID.EndMarker,
	        };
            object[] properties = 
	        {
		        23, 2, 3, 2, 1, 32, "bt4", true
	        };

            if (outBuffer == null || inBuffer == null)
            {
                return false;
            }
            SevenZip.Compression.LZMA.Encoder enc = new SevenZip.Compression.LZMA.Encoder();
            enc.SetCoderProperties(propIDs, properties);
            enc.WriteCoderProperties(outBuffer);
            // Sizes of -1 leave the lengths unknown to the encoder; the EndMarker property set
            // above marks the end of the data instead.
            enc.Code(inBuffer, outBuffer, -1, -1, null);
            return true;
        }

        private System.Collections.IEnumerator Asyndecompress_lzma(MemoryStream outBuffer, MemoryStream inBuffer, Int32 nMaxTick)
        {
            if (outBuffer == null || inBuffer == null)
            {
                m_bRet = false;
                yield break;
            }
            SevenZip.Compression.LZMA.Decoder dec = new SevenZip.Compression.LZMA.Decoder();
            byte[] prop = new byte[LZMA_PROP_SIZE];
            // The properties are read from the start of the underlying buffer, so inBuffer must be
            // created with a visible buffer whose data begins at offset 0.
            Array.Copy(inBuffer.GetBuffer(), prop, LZMA_PROP_SIZE);
            dec.SetDecoderProperties(prop);

            inBuffer.Seek(LZMA_PROP_SIZE, SeekOrigin.Begin);

            yield return new WaitForIEnumerator(dec.AsynCode(inBuffer, outBuffer, inBuffer.Length, outBuffer.Length, null, nMaxTick));

            m_bRet = true;
        }

        private bool decompress_lzma(MemoryStream outBuffer, MemoryStream inBuffer)
        {
            if (outBuffer == null || inBuffer == null)
            {
                return false;
            }
            SevenZip.Compression.LZMA.Decoder dec = new SevenZip.Compression.LZMA.Decoder();
            byte[] prop = new byte[LZMA_PROP_SIZE];
            Array.Copy(inBuffer.GetBuffer(), prop, LZMA_PROP_SIZE);
            dec.SetDecoderProperties(prop);

            inBuffer.Seek(LZMA_PROP_SIZE, SeekOrigin.Begin);
            // The output size passed is outBuffer.Length, so the caller must pre-size outBuffer to
            // the decoded length; output is written from its current position.
            dec.Code(inBuffer, outBuffer, inBuffer.Length, outBuffer.Length, null);

            return true;
        }

        /// <summary>
        /// Meaningful only after an AsynDecompress enumerator has run to completion; before that it
        /// holds whatever result was stored last.
        /// </summary>
        public bool GetRet()
        {
            return m_bRet;
        }
    }
}
