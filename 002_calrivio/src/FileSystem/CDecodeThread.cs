using System;
using System.Collections.Generic;
using calrivio.Common;
namespace calrivio.FileSystem
{
    class CDecodeThread : Singleton<CDecodeThread>, IRunnable,IDecodeMnanger
    {
        //decode 消息队列
        producer_consumer_queue<DECODE_REQ> m_decodeList;
        producer_consumer_queue<DECODE_REQ> m_finishList;

        //decompress 消息队列
        producer_consumer_queue<DECOMPRESS_REQ> m_decompressList;
        producer_consumer_queue<DECOMPRESS_REQ> m_decompressedList;


        FileWriter m_FileWriter;
        string m_strDataDir;
        volatile bool m_bEable = true;

        //统计数据的文件上报列表
        Dictionary<UInt32, UInt32> m_reportList;
        System.Threading.AutoResetEvent m_event = new System.Threading.AutoResetEvent(false);

        ~CDecodeThread()
        {
            m_bEable = false;
            m_event.Close();
            m_event = null;
        }
        public void run()
        {

        }
        public void release()
        {
            m_bEable = false;
        }
        
        public void SetDataDir(string baseDir)
        {
            // The "//" is appended as-is, so callers pass the directory without a trailing
            // separator.
            m_strDataDir = baseDir + "//";
        }

        public void AddReportInfo(string path)
        {
            UInt32 id = Utility.GetFileID(path);
            // Dictionary.Add throws if the same file ID is reported twice; m_reportList is never
            // assigned in this class.
            m_reportList.Add(id, (UInt32)path.Length);
        }

        public Dictionary<UInt32, UInt32> GetReportInfo()
        {
            return m_reportList;
        }
        /// <summary>
        /// Copies pContent, so the caller may reuse its buffer after this returns.
        /// </summary>
        public void AddDecode(string path, byte[] pContent, IMicroClientSink sink, UInt32 userdata_1, UInt32 userdata_2, bool save = true, bool decompress = true)
        {
            
            DECODE_REQ require = new DECODE_REQ();
            require.name = path;
            require.sink = sink;
            require.pContent = new byte[pContent.Length];
            require.userdata_1 = userdata_1;
            require.userdata_2 = userdata_2;
            require.bSave = save;
            require.bDecode = decompress;

            System.Buffer.BlockCopy(pContent, 0, require.pContent, 0, pContent.Length);
            m_decodeList.push(require);
            // count() was just raised by the push, so this test is never true here and the event
            // is not set.
            if (m_event != null && m_decodeList.count() == 0)
            {

                m_event.Set();
            }
            AddReportInfo(path);
        }

        public void AddDecompress(IAsyncStreamSink sink, byte[] pContent, Int32 cLen,Int32 fLen,UInt32 flag,UInt32 seek,Int32  userdata)
        {
            DECOMPRESS_REQ require = new DECOMPRESS_REQ();
            require.sink = sink;
            require.pContent = new byte[pContent.Length];
            require.fLen = (UInt32)fLen;
            require.seek = seek;
            require.flag = flag;
            require.userdata = userdata;

            System.Buffer.BlockCopy(pContent, 0, require.pContent, 0, pContent.Length);
            m_decompressList.push(require);
            if (m_event != null)
            {
                m_event.Set();
            }
        }
        /// <summary>
        /// Delivers finished results to their sinks on the calling thread. Each loop stops once 15
        /// ms have passed since entry, and the rest wait for the next call.
        /// </summary>
        public void HandleFinished()
        {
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
                // Unsigned tick subtraction still works when the tick counter wraps.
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
                    CMemoryStream stream = new CMemoryStream(dec_req.pContent);
                    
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
