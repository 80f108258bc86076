/*
 * Static shortcuts that fetch the update engine from Api and reach its download, event, coroutine
 * and timer services through it, forward log lines to TRACE, and hash files under the application
 * base directory. CDownloadInfo carries the progress figures of one download task.
 */
using calrivio.UpdateEngine;
using calrivio.Common;

namespace calrivio.Common
{
    public class Help_Update
    {
        public static CUpdateEngine GetUpdateEngine()
        {
            // The cast throws InvalidCastException if Api returns an engine object of another
            // type.
            return (CUpdateEngine)Api.GetUpdateEngine();
        }

        public static IDownloadEngine GetDownloadEngine()
        {
            return GetUpdateEngine().GetDownloadEngine();
        }

        public static IEventEngine GetEventEngine()
        {
            return GetUpdateEngine().GetEventEngine();
        }

        public static CoroutinePoolExecutor GetCoroutinePool()
        {
            return GetUpdateEngine().GetCoroutinePool();
        }

        public static CTimerManager GetTimerAxis()
        {
            return GetUpdateEngine().GetTimerAxis();
        }

        public static void TraceLn(string szFormat)
        {
            TRACE.TraceLn(szFormat);
        }

        public static void WarningLn(string szFormat)
        {
            TRACE.WarningLn(szFormat);
        }

        public static void ErrorLn(string szFormat)
        {
            TRACE.ErrorLn(szFormat);
        }

        /// <summary>
        /// Returns the CRC32 of ApplicationBase/szPath+szFilename, or an empty string when the name
        /// is empty or the file is absent. szPath needs its own trailing slash, e.g. "data/" and
        /// "a.bin" give base/data/a.bin.
        /// </summary>
        public static string CheckFileExist(string szPath, string szFilename)
        {
            string szHash = string.Empty;
            if (string.IsNullOrEmpty(szFilename))
            {
                return szHash;
            }
            string szFullPath = string.Format("{0}/{1}{2}", System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase, szPath, szFilename);
            if (CFile.Exists(szFullPath))
            {
                szHash = HashHelper.ComputeCRC32(szFullPath);
            }

            return szHash;
        }
    }

    public class CDownloadInfo
    {
        public byte[] TaskHash;
        public ulong nTotalBytes;
        public ulong nCompleteBytes;
        public int nTotalSource;
        public int nActiveSource;
        public DownloadTaskState nState;
        public string szErrorMsg;
        public uint nP2SBytes;
        public uint nP2PBytes;
    }
}
