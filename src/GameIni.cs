/*
 * Keeps string settings in a dictionary that mirrors a key=value text file. Open reloads it,
 * getters read only memory, and each set rewrites the whole file; all three lock the dictionary,
 * so calls from different threads run one at a time.
 */
using System.Collections.Generic;
using System.IO;

namespace calrivio
{
    /// <summary>
    /// 游戏配置：一个以"key=value"逐行保存的文件，写入后马上存盘。
    /// 带section的写入与UpdateIni一样把section和key连成一个键。
    /// </summary>
    public class GameIni
    {
        // 应用的标识（原先由宿主程序给出）
        public static string ApplicationIdentifier = "calrivio";

        private string m_szPath;
        private Dictionary<string, string> m_dicValue = new Dictionary<string, string>();

        public GameIni() : this(Api.GetWorkDir() + "/GameIni.ini")
        {
        }

        public GameIni(string szPath)
        {
            m_szPath = szPath;
            Open();
        }

        // 重新读入文件
        public void Open()
        {
            lock (m_dicValue)
            {
                m_dicValue.Clear();
                // A missing file just leaves no settings; the first set creates it.
                if (!File.Exists(m_szPath))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(m_szPath))
                {
                    int pos = line.IndexOf('=');
                    // pos > 0 skips lines with no '=' or with an empty key; e.g. "a=b=c" gives key
                    // "a" and value "b=c", and a later line with the same key wins.
                    if (pos > 0)
                    {
                        m_dicValue[line.Substring(0, pos)] = line.Substring(pos + 1);
                    }
                }
            }
        }

        public int GetInt(string szKey, int nDefault)
        {
            int nValue;
            // A missing key yields null, which TryParse rejects, so nDefault comes back just as it
            // does for non-numeric text.
            return int.TryParse(GetString(szKey, null), out nValue) ? nValue : nDefault;
        }

        public void SetInt(string szKey, int nValue)
        {
            SetString(szKey, nValue.ToString());
        }

        public string GetString(string szKey, string szDefault)
        {
            lock (m_dicValue)
            {
                string szValue;
                return m_dicValue.TryGetValue(szKey, out szValue) ? szValue : szDefault;
            }
        }

        public void SetString(string szSection, string szKey, string szValue)
        {
            // Joined with no separator: section "A" with key "B" and section "" with key "AB"
            // store the same key.
            SetString(szSection + szKey, szValue);
        }

        public void SetString(string szKey, string szValue)
        {
            lock (m_dicValue)
            {
                m_dicValue[szKey] = szValue;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> pair in m_dicValue)
                {
                    lines.Add(pair.Key + "=" + pair.Value);
                }
                File.WriteAllLines(m_szPath, lines);
            }
        }
    }
}
