/*
 * Holds the bytes of a packet to send; GetByte returns the same array that was given to the
 * constructor.
 */
namespace calrivio
{
    /// <summary>
    /// 要发送的网络包：保存包的字节
    /// </summary>
    public class CPacketSend
    {
        private byte[] m_data = null;

        public CPacketSend(byte[] data)
        {
            m_data = data;
        }

        public byte[] GetByte()
        {
            return m_data;
        }
    }
}
