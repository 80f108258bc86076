/*
 * Holds the state of one download: the file's total size, the byte ranges already completed and
 * still undownloaded, and the file hash, each read and written through a get/set pair. Completion
 * is judged only from the undownloaded ranges.
 */
using calrivio.Common;
namespace calrivio.DownloadEngine
{
    public class DownloadTaskSetting : IDataManager
    {
        private ulong m_nTotalSize;
        private range_queue m_CompeleteRanges;
        private range_queue m_UnDownloadRanges;
        private string m_strFileHash;

        public DownloadTaskSetting()
        {
            // The range queues and hash stay null until set, so IsAllCompleted is false on a new
            // instance.
            m_nTotalSize = 0;
        }

        public DownloadTaskSetting(DownloadTaskSetting setting)
        {
            // Each field is assigned from the source as it stands; no new range queue is built
            // here.
            m_nTotalSize = setting.m_nTotalSize;
            m_CompeleteRanges = setting.m_CompeleteRanges;
            m_UnDownloadRanges = setting.m_UnDownloadRanges;
            m_strFileHash = setting.m_strFileHash;
        }

        public bool Load(string file)
        {
            return false;
        }

        public bool Save(string file)
        {
            return false;
        }

        public range_queue GetCompeletedRanges()
        {
            return m_CompeleteRanges;
        }

        public void SetCompeletedRanges(range_queue CompleteRanges)
        {
            m_CompeleteRanges = CompleteRanges;
        }

        /// <summary>
        /// True once no byte is left undownloaded.
        /// </summary>
        public bool IsAllCompleted()
        {
            // A null queue counts as not finished; true needs a queue that was set and whose
            // all_range_length reports 0.
            return m_UnDownloadRanges != null && m_UnDownloadRanges.all_range_length() == 0;
        }

        public range_queue GetUndownloadRanges()
        {
            return m_UnDownloadRanges;
        }

        public void SetUndownloadRanges(range_queue UnDownloadRanges)
        {
            m_UnDownloadRanges = UnDownloadRanges;
        }

        public ulong GetTotalSize()
        {
            return m_nTotalSize;
        }

        public void SetTotalSize(ulong nTotalSize)
        {
            // The size is stored as given and is not checked against the ranges.
            m_nTotalSize = nTotalSize;
        }

        public string GetFileHash()
        {
            return m_strFileHash;
        }

        public void SetFileHash(string szFileHash)
        {
            m_strFileHash = szFileHash;
        }
        
    }
}
