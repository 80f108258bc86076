/*
 * Caches formatted strings per format and value under one lock, so repeated calls with the same
 * pair return the same string object instead of formatting again.
 */
using System.Collections.Generic;

namespace calrivio
{
    /// <summary>
    /// 数字转字符串的缓存，同一个数字和格式只生成一次字符串
    /// </summary>
    public static class UIntToString
    {
        private static Dictionary<string, Dictionary<uint, string>> m_dicCache = new Dictionary<string, Dictionary<uint, string>>();

        public static string ToString(uint nValue, string szFormat)
        {
            // The lock covers both dictionaries. Entries are never removed, so the cache grows
            // with every distinct format and value pair it sees.
            lock (m_dicCache)
            {
                Dictionary<uint, string> dic;
                if (!m_dicCache.TryGetValue(szFormat, out dic))
                {
                    dic = new Dictionary<uint, string>();
                    m_dicCache.Add(szFormat, dic);
                }
                string str;
                if (!dic.TryGetValue(nValue, out str))
                {
                    str = nValue.ToString(szFormat);
                    dic.Add(nValue, str);
                }
                return str;
            }
        }
    }
}
