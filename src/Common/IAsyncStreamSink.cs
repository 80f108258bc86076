namespace calrivio.Common
{
    /// <summary>
    /// 异步加载的流交给接收者; 流在回调返回后即关闭, 须在回调内读完. 失败时 stream 为 null
    /// </summary>
    public interface IAsyncStreamSink
    {
        void OnRequest(CStream stream, object userdata);
        void OnDecode(CStream stream, object userdata);
    }
}
