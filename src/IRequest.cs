/*
 * HTTP request and response-handler contracts: Request starts fetching one URL with a method kind,
 * and the handler receives data chunks with progress, completion, errors or redirects, each tagged
 * with the URL.
 */
namespace calrivio
{
    /// <summary>
    /// 一次HTTP请求，由CHttp创建
    /// </summary>
    public interface IRequest
    {
        bool Request(EMHTTP_METHOD RequestType, string strFileUrl, HTTP_Response_Handler handler);
        void Release();
    }

    /// <summary>
    /// HTTP请求结果的接收者
    /// </summary>
    public interface HTTP_Response_Handler
    {
        // 收到一段数据，pData只在本次调用中有效
        bool OnDataStream(byte[] pData, uint dwLen, float fProgress, string url);

        // 请求完成
        void OnResponse(byte[] pContent, uint dwLen, string url);

        // 请求失败
        void OnError(uint dwError, string url);

        // 重定向
        void OnLocation(string new_url, string url);
    }
}
