/*
 * Five trace levels with consecutive values from Trace (0) to Info (4).
 */
namespace calrivio
{
    /// <summary>
    /// 调试信息等级，值0-4同时是HtmlTraceListener颜色表的下标
    /// </summary>
    public enum EMTraceLevel
    {
        Trace = 0,
        Emphasis = 1,
        Warning = 2,
        Error = 3,
        Info = 4,
    }
}
