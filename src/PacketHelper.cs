/*
 * Hands out reusable scratch byte arrays, one per size, from a static dictionary guarded by a
 * lock.
 */
using System.Collections.Generic;

namespace calrivio
{
    public static class PacketHelper
    {
        private static Dictionary<int, byte[]> m_dicTempBytes = new Dictionary<int, byte[]>();

        /// <summary>
        /// 返回长度正好为nSize的共享临时缓冲，下次同样长度的调用会返回同一个数组
        /// </summary>
        public static byte[] GetTempBytes(int nSize)
        {
            lock (m_dicTempBytes)
            {
                byte[] buffer;
                if (!m_dicTempBytes.TryGetValue(nSize, out buffer))
                {
                    buffer = new byte[nSize];
                    m_dicTempBytes.Add(nSize, buffer);
                }
                // Arrays are never removed, so the dictionary keeps one buffer for every size ever
                // requested.
                return buffer;
            }
        }
    }
}
