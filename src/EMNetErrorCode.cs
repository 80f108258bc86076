namespace calrivio
{
    /// <summary>
    /// 网络错误码
    /// </summary>
    public enum EMNetErrorCode
    {
        NetErrorCode_None = 0,          // 无错误
        NetErrorCode_ConnectError = 1,  // 连接失败
        NetErrorCode_Send = 2,          // 发送失败
        NetErrorCode_Recv = 3,          // 接收失败
    }
}
