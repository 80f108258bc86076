/*
 * Hashes a file's full contents with CRC-32 from System.IO.Hashing, reading it in as a stream.
 */
using System.IO;
using System.IO.Hashing;

namespace calrivio
{
    public static class HashHelper
    {
        /// <summary>
        /// 文件的CRC32，8位小写十六进制；文件不存在时返回""
        /// </summary>
        public static string ComputeCRC32(string szFilePath)
        {
            if (!File.Exists(szFilePath))
            {
                return "";
            }
            Crc32 crc = new Crc32();
            // FileShare.ReadWrite lets this open succeed while another handle is writing the file.
            using (FileStream fs = new FileStream(szFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                crc.Append(fs);
            }
            return crc.GetCurrentHashAsUInt32().ToString("x8");
        }
    }
}
