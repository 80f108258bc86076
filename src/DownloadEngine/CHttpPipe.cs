using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.DownloadEngine
{
    /// <summary>
    /// One GET of an HTTP resource through Singleton&lt;CHttp&gt;. A plain GET always brings the whole
    /// file from byte 0, so the bytes arrive in order whatever ranges the dispatcher hands the pipe;
    /// received bytes leave its wait queue.
    /// The HTTP callbacks come on pool threads: the request's receiver only keeps them, and Update,
    /// called on the engine's thread, takes them. There the pipe changes state, joins or leaves
    /// CDownloadDispatcher and reports through CHttpDownloadEventCenter.
    /// </summary>
    public class CHttpPipe : IDataPipe
    {
        // 吞吐量取最近5个1秒采样
        private const uint SPEED_CYCLE = 5;
        private const uint SPEED_UNIT = 1000;

        /// <summary>
        /// Keeps one request's callbacks until the pipe takes them. Anything after the end or the
        /// first error is dropped, and a receiver the pipe has let go of is never read again.
        /// </summary>
        private class CReceiver : HTTP_Response_Handler
        {
            private object m_Lock = new object();
            private List<byte[]> m_DataList = new List<byte[]>();
            private bool m_bEnd = false;
            private bool m_bError = false;
            private uint m_dwError = 0;
            // 最近一段数据到达时的进度（已收字节/响应长度），长度未知时为0
            private float m_fProgress = 0.0f;

            public bool OnDataStream(byte[] pData, uint dwLen, float fProgress, string url)
            {
                // pData只在本次调用中有效，先拷贝
                byte[] data = new byte[dwLen];
                Buffer.BlockCopy(pData, 0, data, 0, (int)dwLen);
                lock (m_Lock)
                {
                    if (!m_bEnd && !m_bError)
                    {
                        m_DataList.Add(data);
                        m_fProgress = fProgress;
                    }
                }
                return true;
            }

            public void OnResponse(byte[] pContent, uint dwLen, string url)
            {
                // 数据已经从OnDataStream全部到达
                lock (m_Lock)
                {
                    if (!m_bError)
                    {
                        m_bEnd = true;
                    }
                }
            }

            public void OnError(uint dwError, string url)
            {
                lock (m_Lock)
                {
                    if (!m_bEnd && !m_bError)
                    {
                        m_bError = true;
                        m_dwError = dwError;
                    }
                }
            }

            public void OnLocation(string new_url, string url)
            {
                // HttpWebRequest自己跟随重定向
            }

            /// <summary>
            /// Hands over the data kept so far, the progress after it, and tells whether the request
            /// has ended or failed.
            /// </summary>
            public List<byte[]> Take(out bool bEnd, out bool bError, out uint dwError, out float fProgress)
            {
                lock (m_Lock)
                {
                    List<byte[]> dataList = m_DataList;
                    m_DataList = new List<byte[]>();
                    bEnd = m_bEnd;
                    bError = m_bError;
                    dwError = m_dwError;
                    fProgress = m_fProgress;
                    return dataList;
                }
            }
        }

        private IDispatchableTask m_Task;
        private string m_strUrl;
        private EMPIPE_STATE m_State;
        // 当前请求的接收者，管道关闭或出错后为null
        private CReceiver m_Receiver;
        private bool m_bInDispatcher;
        // 下一个收到的字节在文件中的位置
        private ulong m_nRecvPos;
        private range_queue m_WaitRecvRanges;
        private CSpeedCalculator m_Speed;

        public CHttpPipe(IDispatchableTask task, string strUrl)
        {
            m_Task = task;
            m_strUrl = strUrl;
            m_State = EMPIPE_STATE.PIPE_STATE_CLOSED;
            m_Receiver = null;
            m_bInDispatcher = false;
            m_nRecvPos = 0;
            m_WaitRecvRanges = new range_queue();
            m_Speed = new CSpeedCalculator(SPEED_CYCLE, SPEED_UNIT);
        }

        /// <summary>
        /// Starts a new GET from byte 0. A request that cannot be started is reported, like any
        /// other failure, on the next Update, never from inside the connect pass that opens the pipe.
        /// </summary>
        public bool Open()
        {
            m_Receiver = new CReceiver();
            m_State = EMPIPE_STATE.PIPE_STATE_OPENING;
            m_nRecvPos = 0;
            m_WaitRecvRanges.clear();
            m_Speed.Clear();
            if (!Singleton<CHttp>.Instance.Request(EMHTTP_METHOD.EMHTTP_GET, m_strUrl, m_Receiver))
            {
                m_Receiver.OnError(0, m_strUrl);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lets go of the running request (its later callbacks are dropped) and leaves the dispatcher.
        /// </summary>
        public void Close()
        {
            m_Receiver = null;
            m_State = EMPIPE_STATE.PIPE_STATE_CLOSED;
            LeaveDispatcher();
        }

        /// <summary>
        /// An HTTP resource has one pipe (CHttpResource.GetMaxPipeAllow), so there is no other
        /// connection to be preferred over.
        /// </summary>
        public void OnMessage(uint msg, uint param)
        {
        }

        /// <summary>
        /// HTTP only downloads: the upload side is always closed.
        /// </summary>
        public EMPIPE_STATE GetPipeState(EMPIPE_DIR dir)
        {
            if (dir == EMPIPE_DIR.PIPE_DIR_DOWNLOAD)
            {
                return m_State;
            }

            return EMPIPE_STATE.PIPE_STATE_CLOSED;
        }

        public uint GetPipeThroughput(EMPIPE_DIR dir)
        {
            if (dir == EMPIPE_DIR.PIPE_DIR_DOWNLOAD)
            {
                return (uint)Math.Min(m_Speed.SpeedValue(), uint.MaxValue);
            }

            return 0;
        }

        public void GetWaitRecvDataRanges(ref range_queue ranges)
        {
            ranges = m_WaitRecvRanges;
        }

        /// <summary>
        /// The server has the whole file, [0, size). The size is known once the response gives its
        /// length or a GET has ended, so until then nothing is offered to the dispatcher.
        /// </summary>
        public void GetRemoteDataRanges(ref range_queue ranges)
        {
            ranges.clear();
            ulong nTotalSize = m_Task.GetDataManagerPtr().GetTotalSize();
            if (nTotalSize > 0)
            {
                ranges.Add(new range(0, nTotalSize));
            }
        }

        /// <summary>
        /// Takes what the request has brought since the last call, on the engine's thread.
        /// </summary>
        public void Update()
        {
            CReceiver receiver = m_Receiver;
            if (receiver == null)
            {
                return;
            }

            m_Speed.Update((uint)Api.GetTickCount());
            bool bEnd;
            bool bError;
            uint dwError;
            float fProgress;
            List<byte[]> dataList = receiver.Take(out bEnd, out bError, out dwError, out fProgress);
            for (int i = 0; i < dataList.Count; ++i)
            {
                byte[] data = dataList[i];
                if (m_State == EMPIPE_STATE.PIPE_STATE_OPENING)
                {
                    m_State = EMPIPE_STATE.PIPE_STATE_TRANSFERING;
                    Singleton<CDownloadDispatcher>.Instance.AddPipe(m_Task, this);
                    m_bInDispatcher = true;
                }

                ulong offset = m_nRecvPos;
                m_nRecvPos += (ulong)data.Length;
                m_WaitRecvRanges.Subtract(new range(offset, (ulong)data.Length));
                m_Speed.AddBytes((uint)data.Length);
                Singleton<CHttpDownloadEventCenter>.Instance.OnRecvData(m_Task, m_strUrl, offset, data, (uint)data.Length);
                if (m_Receiver != receiver)
                {
                    // 任务在处理数据时关闭了管道
                    return;
                }
            }

            if (fProgress > 0 && m_Task.GetDataManagerPtr().GetTotalSize() == 0)
            {
                // 响应给出了长度：已收字节除以进度就是文件大小，结束时再按收到的字节数定准
                Singleton<CHttpDownloadEventCenter>.Instance.OnGetFileSize(m_Task, (ulong)Math.Round(m_nRecvPos / (double)fProgress));
            }

            if (bError)
            {
                m_Receiver = null;
                m_State = EMPIPE_STATE.PIPE_STATE_ERROR;
                LeaveDispatcher();
                string szError = dwError == 6 ? "timed out" : "failed";
                Singleton<CHttpDownloadEventCenter>.Instance.OnDownloadError(m_Task, (int)dwError,
                    string.Format("HTTP download {0} (error {1}): {2}", szError, dwError, m_strUrl));
            }
            else if (bEnd)
            {
                Close();
                Singleton<CHttpDownloadEventCenter>.Instance.OnGetFileSize(m_Task, m_nRecvPos);
                Singleton<CHttpDownloadEventCenter>.Instance.OnFileOK(m_Task);
            }
        }

        private void LeaveDispatcher()
        {
            if (m_bInDispatcher)
            {
                // RemovePipe gives the ranges still waiting back to the task's undownloaded ranges
                Singleton<CDownloadDispatcher>.Instance.RemovePipe(m_Task, this);
                m_bInDispatcher = false;
            }

            m_WaitRecvRanges.clear();
        }
    }
}
