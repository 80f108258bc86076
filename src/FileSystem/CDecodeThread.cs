/*
 * Runs one background worker that turns raw file bytes into usable data and hands the results back
 * to the main thread. Callers enqueue work through AddDecode or AddDecompress. AddDecode can save
 * the still-encoded bytes, then strips an 'H' header and decrypts and decompresses the payload.
 * AddDecompress decrypts and decompresses with flags, length and key given by the caller. Each
 * request copies its input, and the worker moves requests from the two request queues into two
 * result queues. CallbackDispatcher then calls HandleCallback on the main thread, which delivers
 * results to the sinks within a short time budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using calrivio.Common;
namespace calrivio.FileSystem
{
    class CDecodeThread : Singleton<CDecodeThread>, IRunnable,IDecodeManager, ICallbackWorker
    {
        //decode 消息队列
        producer_consumer_queue<DECODE_REQ> m_decodeList;
        producer_consumer_queue<DECODE_REQ> m_finishList;

        //decompress 消息队列
        producer_consumer_queue<DECOMPRESS_REQ> m_decompressList;
        producer_consumer_queue<DECOMPRESS_REQ> m_decompressedList;


        FileWriter m_FileWriter;
        string m_strDataDir;
        /// <summary>
        /// Cleared by release or the finalizer; the worker checks it only after draining both
        /// request queues, so it stops after its current pass plus at most one 100 ms wait.
        /// </summary>
        volatile bool m_bEnable = true;

        //统计数据的文件上报列表
        Dictionary<UInt32, UInt32> m_reportList;
        /// <summary>
        /// Wakes the worker early; without a signal the worker still polls every 100 ms, so a
        /// missed Set only delays work.
        /// </summary>
        System.Threading.AutoResetEvent m_event = new System.Threading.AutoResetEvent(false);

        public CDecodeThread()
        {
            m_decodeList = new producer_consumer_queue<DECODE_REQ>();
            m_finishList = new producer_consumer_queue<DECODE_REQ>();
            m_decompressList = new producer_consumer_queue<DECOMPRESS_REQ>();
            m_decompressedList = new producer_consumer_queue<DECOMPRESS_REQ>();
            m_reportList = new Dictionary<UInt32, UInt32>();
            m_FileWriter = new FileWriter();
            // 完成的结果随主线程每帧的 DispatchCallback 交出
            Singleton<CallbackDispatcher>.Instance.AddCallbackWorker(this);

            // The worker starts inside the constructor, so the queues and the writer must exist
            // before this point; as a background thread it does not keep the process alive.
            System.Threading.Thread thread = new System.Threading.Thread(run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops the worker loop and drops the event; AddDecode and AddDecompress test m_event for
        /// null before signalling it.
        /// </summary>
        ~CDecodeThread()
        {
            m_bEnable = false;
            m_event.Close();
            m_event = null;
        }

        /// <summary>
        /// 工作线程: 取请求, 解密解压, 放进完成队列, 由主线程 HandleFinished 交给接收者
        /// </summary>
        public void run()
        {
            // One holder per queue, reused across iterations; each successful pop assigns the next
            // request into it.
            DECOMPRESS_REQ dec_req = new DECOMPRESS_REQ();
            DECODE_REQ dreq = new DECODE_REQ();
            while (m_bEnable)
            {
                m_event.WaitOne(100);

                // In each pass, decompress requests are drained before decode requests. A failed
                // decompress leaves pContent null, which HandleFinished passes to the sink as a
                // null stream.
                while (m_decompressList.pop(ref dec_req))
                {
                    dec_req.pContent = Decompress(dec_req.pContent, dec_req.fLen, dec_req.flag, dec_req.seek);
                    m_decompressedList.push(dec_req);
                }

                while (m_decodeList.pop(ref dreq))
                {
                    // 原样保存 (仍是编码的), 交给接收者的是解码后的数据
                    if (dreq.bSave && m_strDataDir != null)
                    {
                        // m_strDataDir already ends with the separator added in SetDataDir, so the
                        // request name is appended directly.
                        m_FileWriter.SaveFile(m_strDataDir + dreq.name, dreq.pContent);
                    }
                    if (dreq.bDecode)
                    {
                        dreq.pContent = DecodeFile(dreq.pContent);
                    }
                    m_finishList.push(dreq);
                }
            }
        }

        /// <summary>
        /// 'H' 头的编码文件: 载荷按头里的标志解密解压; 没有这个头的数据原样返回
        /// </summary>
        private byte[] DecodeFile(byte[] data)
        {
            // Data shorter than the header cannot carry one and is returned untouched, as is data
            // whose id or version does not match.
            int hsize = Marshal.SizeOf(typeof(EncodeFileStreamHeader));
            if (data.Length < hsize)
            {
                return data;
            }
            EncodeFileStreamHeader header = (EncodeFileStreamHeader)Api.BytesToStruct(data, typeof(EncodeFileStreamHeader));
            if (header.id != 'H' || header.ver != 1)
            {
                return data;
            }
            // The payload is everything after the header; header.fsize gives the decoded length,
            // header.flags the crypt and compress bits, and the key is the hash of
            // EMPkgStruct_Def.KEY_BLOCK_BUFFER rather than a per-request value.
            byte[] payload = new byte[data.Length - hsize];
            Buffer.BlockCopy(data, hsize, payload, 0, payload.Length);
            return Decompress(payload, header.fsize, header.flags, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER));
        }

        /// <summary>
        /// 先解密 (flag 12-15 位, 密钥 key) 再解压 (flag 8-11 位) 到 fLen 字节
        /// </summary>
        private byte[] Decompress(byte[] data, UInt32 fLen, UInt32 flag, UInt32 key)
        {
            // Example, with the bit ranges above: a flag of 0x2100 gives cryptMask 2 and compMask
            // 1, so the data is decrypted by the crypt entry for bit 0x02 and then decoded by
            // Compress table entry 1.
            UInt32 cryptMask = (flag & EMPkgStruct_Def.EMPKG_CRY_MASK) >> 12;
            UInt32 compMask = (flag & EMPkgStruct_Def.EMPKG_COM_MASK) >> 8;
            if (cryptMask != 0)
            {
                // Decryption works in place on the same array, so when compMask is 0 the returned
                // array is the request's own copy, now decrypted.
                Encrypt.decrypt(ref data, (UInt32)data.Length, key, cryptMask);
            }
            if (compMask == 0)
            {
                return data;
            }
            // The output is pre-sized to fLen because the LZMA path takes outBuffer.Length as the
            // decoded size; the position stays at 0, so decoded bytes overwrite the zero fill and
            // ToArray returns at least fLen bytes.
            MemoryStream outBuffer = new MemoryStream();
            outBuffer.SetLength(fLen);
            // 坏数据: 接收者得到 null
            try
            {
                // The input stream is built with a visible buffer because the decoders read it
                // through GetBuffer.
                if (!new Compress().Decompress(outBuffer, new MemoryStream(data, 0, data.Length, false, true), compMask))
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Help_Update.WarningLn("decompress failed: " + e.Message);
                return null;
            }
            return outBuffer.ToArray();
        }
        public void release()
        {
            m_bEnable = false;
        }
        
        public void SetDataDir(string baseDir)
        {
            m_strDataDir = baseDir + "//";
        }

        /// <summary>
        /// Records each requested file by its ID, with the path length as the value; a repeated
        /// path overwrites its earlier entry.
        /// </summary>
        public void AddReportInfo(string path)
        {
            UInt32 id = Utility.GetFileID(path);
            m_reportList[id] = (UInt32)path.Length;
        }

        public Dictionary<UInt32, UInt32> GetReportInfo()
        {
            // Returns the live dictionary, not a copy, so later AddDecode calls change what the
            // caller holds.
            return m_reportList;
        }
        public void AddDecode(string path, byte[] pContent, IMicroClientSink sink, UInt32 userdata_1, UInt32 userdata_2, bool save = true, bool decompress = true)
        {
            
            DECODE_REQ request = new DECODE_REQ();
            request.name = path;
            request.sink = sink;
            // The content is copied so the caller may reuse or change its array after the call
            // returns.
            request.pContent = new byte[pContent.Length];
            request.userdata_1 = userdata_1;
            request.userdata_2 = userdata_2;
            request.bSave = save;
            request.bDecode = decompress;

            Buffer.BlockCopy(pContent, 0, request.pContent, 0, pContent.Length);
            m_decodeList.push(request);
            // The worker is woken when this request is the only one waiting.
            if (m_event != null && m_decodeList.count() == 1)
            {

                m_event.Set();
            }
            AddReportInfo(path);
        }

        public void AddDecompress(IAsyncStreamSink sink, byte[] pContent, Int32 cLen,Int32 fLen,UInt32 flag,UInt32 seek,Int32  userdata)
        {
            DECOMPRESS_REQ request = new DECOMPRESS_REQ();
            request.sink = sink;
            request.pContent = new byte[pContent.Length];
            request.fLen = (UInt32)fLen;
            request.seek = seek;
            request.flag = flag;
            request.userdata = userdata;

            Buffer.BlockCopy(pContent, 0, request.pContent, 0, pContent.Length);
            m_decompressList.push(request);
            // Unlike AddDecode, every decompress request signals the event.
            if (m_event != null)
            {
                m_event.Set();
            }
        }
        public void HandleFinished()
        {
            // Both loops share one start tick, and once more than 15 ticks have passed the rest
            // stays queued for the next call. The check follows each delivery, so each non-empty
            // queue hands out at least one result per call.
            var tick = Api.GetTickCount();
            //Decode
            DECODE_REQ dreq = new DECODE_REQ();
            while (m_finishList.pop(ref dreq))
            {                
                if (dreq.sink != null)
                {
                    dreq.sink.OnGetFileData(dreq.name, dreq.pContent, dreq.userdata_1, dreq.userdata_2);
                }
                if (dreq.pContent != null)
                {
                    dreq.pContent = null;
                }                
                if (Api.GetTickCount() - tick > 15)
                {
                    break;
                }
            }

            //Decompress 
            DECOMPRESS_REQ dec_req = new DECOMPRESS_REQ();
            while (m_decompressedList.pop(ref dec_req))
            {
                if (dec_req.sink != null)
                {
                    // A null pContent, which comes from a failed decompress, reaches the sink as a
                    // null stream.
                    CMemoryStream stream = dec_req.pContent == null ? null : new CMemoryStream(dec_req.pContent);
                    
                    dec_req.sink.OnRequest(stream, dec_req.userdata);
                }
                if (dec_req.pContent != null)
                {
                    dec_req.pContent = null;
                }
                if (Api.GetTickCount() - tick > 15)
                {
                    break;
                }
            }
        }

        public int GetHandlePriority()
        {
            return 0;
        }

        public bool HandleCallback(uint size, uint priority)
        {
            HandleFinished();
            // Returns true only when both result queues are empty, that is, when the time budget
            // left no work behind.
            return m_finishList.count() == 0 && m_decompressedList.count() == 0;
        }

        public bool DelFile(string name)
        {
            return false;
        }

        public System.Collections.IEnumerator OnExcute()
        {
            yield return null;
        }

        public void OnCanceled()
        {
        }

        public Boolean CanCancel()
        {
            return false;
        }

    }
}
