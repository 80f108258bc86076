/*
 * Fetches one URL with HttpWebRequest's asynchronous API and streams the body to an
 * HTTP_Response_Handler. Request creates the web request, starts a one-second Timer and begins the
 * response. OnGetResponse checks the status and starts a read chain in which ReceivedData hands
 * each filled chunk of the per-instance buffer to OnDataStream and queues the next read, until a
 * zero-length read marks the end. The timer thread and the read callbacks share m_pHandler,
 * m_strFileUrl and m_nTimeoutCount: a read that returns data resets the counter, and a counter
 * that runs past the limit reports an error. The finishing, error and timeout paths call Release,
 * which drops the handler so that callbacks arriving later report nothing further.
 */
using System;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace calrivio
{
    public class CHTTPWebRequest : IRequest
    {
        private const int BUFFER_SIZE = 128 * 1024;

        /// <summary>
        /// Both limits are in milliseconds. REQUESTTIMEOUT is given to HttpWebRequest.Timeout and
        /// is also the idle limit that CheckTimeOut enforces, by counting ticks that are
        /// REQUESTINTERVAL apart.
        /// </summary>
        private const int REQUESTTIMEOUT = 20000;
        private const int REQUESTINTERVAL = 1000;


        /// <summary>
        /// Each instance reads into its own buffer, so requests at once do not overwrite each
        /// other. Its contents stay valid only until the next BeginRead.
        /// </summary>
        private byte[] _data = new byte[BUFFER_SIZE];

        private string m_strFileUrl;
        private HTTP_Response_Handler m_pHandler;
        /// <summary>
        /// Number of timer ticks since the last chunk arrived. ReceivedData zeroes it, and
        /// CheckTimeOut increments it from the timer thread.
        /// </summary>
        private int           m_nTimeoutCount;
        // 响应的Content-Length（服务器没给时为-1）和已收到的字节数，用来算进度
        private long          m_nContentLength = -1;
        private long          m_nRecvBytes = 0;
        Timer m_Timer;
        public CHTTPWebRequest() :base()
        {
            m_pHandler = null;
            m_strFileUrl = string.Empty;
        }

        /// <summary>
        /// Returns false only when creation or BeginGetResponse fails at once. Otherwise the
        /// outcome reaches handler later, on thread-pool threads, through OnDataStream, OnResponse
        /// or OnError.
        /// </summary>
        public bool Request(EMHTTP_METHOD RequestType, string strFileUrl, HTTP_Response_Handler handler)
        {
            m_strFileUrl = strFileUrl;
            m_pHandler = handler;

            Uri httpUrl = new Uri(m_strFileUrl);
            HttpWebRequest request = null;
            if (m_strFileUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                // ServerCertificateValidationCallback is a process-wide static, so assigning it
                // here applies CheckValidationResult to every HTTPS connection in the process, not
                // only to this request.
                ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;//验证服务器证书回调
                request = WebRequest.Create(httpUrl) as HttpWebRequest;
                //使用HTTP 10 不发送chunk
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(httpUrl) as HttpWebRequest;
            }
           
            // The as-cast yields null when WebRequest.Create returns a non-HTTP request type, as
            // it does for a scheme it maps to another WebRequest class.
            if (request == null)
            {
                TRACE.ErrorLn(string.Format("CHTTPWebRequest Request Create Fail:m_strFileUrl={0}", m_strFileUrl));
                this.Release();
                return false;
            }
            request.Timeout = REQUESTTIMEOUT;
            // A null Proxy makes the request connect directly and skips proxy lookup.
            request.Proxy = null;
           
            // The timer's due time is 0, so the first tick comes at once and the rest follow every
            // REQUESTINTERVAL ms. The idle limit therefore covers the wait for the response as
            // well as each gap between reads.
            m_Timer = new Timer(CheckTimeOut, null,0, REQUESTINTERVAL);
            IAsyncResult result = request.BeginGetResponse(OnGetResponse, request);
            if (result == null)
            {
                TRACE.ErrorLn(string.Format("CHTTPWebRequest BeginGetResponse Fail:m_strFileUrl={0}", m_strFileUrl));
                this.Release();
                return false;
            }
                
            return true;
        }

        public void Release()
        {
            m_pHandler = null;
            m_strFileUrl = string.Empty;
        }

        public void OnGetResponse(IAsyncResult ar)
        {
            try
            {
                //回调函数参数里的IAsyncResult对象实际是一个异步操作的信息包，它通过AsyncState属性可以获得请求Http时的状态信息。获取响应对象
                HttpWebRequest request = (HttpWebRequest)ar.AsyncState;
                request.Timeout = REQUESTTIMEOUT;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(ar);
                if (response != null && response.StatusCode == HttpStatusCode.OK)
                {
                    // ContentLength is -1 when the server sends no length, and ReceivedData then
                    // reports progress 0.
                    m_nContentLength = response.ContentLength;
                    Stream stream = response.GetResponseStream();
                    // The stream is passed as the async state so that ReceivedData can finish this
                    // read and queue the next one on the same stream.
                    IAsyncResult iar = stream.BeginRead(_data, 0, BUFFER_SIZE, new AsyncCallback(this.ReceivedData), stream);
                }
                else if(response != null && response.StatusCode == HttpStatusCode.RequestTimeout)
                {
                    // Any status other than 200 reaches the handler as error code 0, and closing
                    // the response here releases its connection.
                    if (m_pHandler != null)
                        m_pHandler.OnError(0, m_strFileUrl);
                    response.Close();
                    m_Timer.Dispose();
                    this.Release();
                }
                else
                {
                    if (m_pHandler != null)
                        m_pHandler.OnError(0, m_strFileUrl);

                    response.Close();
                    m_Timer.Dispose();
                    this.Release();
                }
            }
            catch (WebException e)
            {
                // EndGetResponse throws WebException for connection failures and for most
                // non-success statuses, so error statuses usually end up here rather than in the
                // branches above.
                if (m_pHandler != null)
                    m_pHandler.OnError(0, m_strFileUrl);
                TRACE.ErrorLn(string.Format("CHTTPWebRequest OnGetResponse Fail:{0}, m_strFileUrl={1}",
                    e.Message, m_strFileUrl));
                m_Timer.Dispose();
                this.Release();
            }

        }

        private void ReceivedData(IAsyncResult ar)
        {
            //## 获取异步操作状态.
            Stream resStream = ar.AsyncState as Stream;
            if (resStream == null)
            {
                TRACE.ErrorLn(string.Format("CHTTPWebRequest ReceivedData resStream==null: m_strFileUrl={0}", m_strFileUrl));
                return;
            }

            int size = 0;
            //## 结束异步IO 返回接收到的字符个数.
            try { size = resStream.EndRead(ar); }
            catch (Exception) { return; }

            if (size > 0)
            {
                // Any received chunk counts as activity, so zeroing the counter restarts the idle
                // timeout.
                m_nTimeoutCount = 0;
                m_nRecvBytes += size;
                // Progress is a 0–1 fraction of the declared length. For example, 65536 of 262144
                // bytes received gives 0.25. With an unknown (-1) or zero length it stays 0.
                float fProgress = m_nContentLength > 0 ? (float)((double)m_nRecvBytes / m_nContentLength) : 0.0f;
                if (m_pHandler != null)
                {
                    try
                    {
                        //每次读取buffer长度的数据,需要处理流.这里的_data是HTTPS中的Buffer,需要每次清空
                        m_pHandler.OnDataStream(_data, (uint)size, fProgress,m_strFileUrl);
                    }
                    catch (Exception e)
                    {
                        TRACE.ErrorLn(string.Format("CHTTPWebRequest ReceivedData Fail:{0}, m_strFileUrl={1}",
                                            e.Message, m_strFileUrl));
                        this.Release();
                        return;
                    }

                }
                // The next read reuses _data, so the handler must have used or copied the bytes
                // before OnDataStream returned.
                IAsyncResult iar = resStream.BeginRead(_data, 0, BUFFER_SIZE, new AsyncCallback(this.ReceivedData), resStream);
                if (iar == null)
                {
                    TRACE.ErrorLn(string.Format("CHTTPWebRequest ReceivedData BeginRead Fail:m_strFileUrl={0}", m_strFileUrl));
                    this.Release();
                }
            }
            else
            {
                // A zero-length read marks the end of the body. The timer is disposed first so
                // that it stops ticking once the transfer is done.
                if (m_Timer != null)
                    m_Timer.Dispose();
                // Closing the stream gives the response's connection back.
                resStream.Close();
                // Completion passes length 0, because the body has already been delivered through
                // OnDataStream. The handler is read once, since the timer thread may release it.
                HTTP_Response_Handler pHandler = m_pHandler;
                if (pHandler != null)
                    pHandler.OnResponse(_data, 0, m_strFileUrl);

                this.Release();
            }
        }

        private void CheckTimeOut(object state)
        {
            m_nTimeoutCount++;
            // With a 1000 ms interval and a 20000 ms limit, this trips on the 21st tick without
            // data (21000 > 20000), about 20 seconds after the last chunk or after the start.
            if (m_nTimeoutCount * REQUESTINTERVAL > REQUESTTIMEOUT)
            {
                m_Timer.Dispose();
                // Read once: the read thread may release the handler at the same moment.
                HTTP_Response_Handler pHandler = m_pHandler;
                if (pHandler != null)
                    pHandler.OnError(6, m_strFileUrl);

                this.Release();
            }
        }

        //验证服务器证书回调函数
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None; //仅接受有效证书
        }
    }
}
