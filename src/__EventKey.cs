/*
 * Holds an event key's three parts: event ID, source type, source ID.
 */
namespace calrivio
{
    /// <summary>
    /// 事件键的各字段；m_dwSrcID用ulong，左移32位后才不会和事件ID重叠
    /// </summary>
    public struct __EventKey
    {
        public ushort m_wEventID;
        public byte m_srcType;
        public ulong m_dwSrcID;
    }
}
