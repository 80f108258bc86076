/*
 * Holds the bytes of a received network packet, which are set through Init.
 */
namespace calrivio
{
    /// <summary>
    /// 收到的网络包：保存包的字节
    /// </summary>
    public class CPacketRecv
    {
        private byte[] m_data = null;

        public void Init(byte[] data)
        {
            m_data = data;
        }
    }
}
