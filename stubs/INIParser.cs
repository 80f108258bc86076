// Stand-in for the INI file reader script the client program shipped (INIParser). A small working
// replacement with only the members this code calls: "[section]" headers, "key=value" lines,
// ';' and '#' comments.
using System.Collections.Generic;
using System.IO;

namespace calrivio
{
    public class INIParser
    {
        private Dictionary<string, string> m_values = new Dictionary<string, string>();

        /// <summary>
        /// Reads the file; a missing file leaves every value at its default.
        /// </summary>
        public void Open(string path, bool isResource)
        {
            m_values.Clear();
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int pos = line.IndexOf('=');
                if (pos > 0)
                {
                    m_values[section + "\n" + line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }
        }

        public string ReadValue(string section, string key, string defaultValue)
        {
            string value;
            return m_values.TryGetValue(section + "\n" + key, out value) ? value : defaultValue;
        }
    }
}
