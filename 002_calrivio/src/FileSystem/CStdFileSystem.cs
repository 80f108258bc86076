using System;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// Every member is a placeholder: lookups succeed without doing anything, Get always returns
    /// null, and the encode flag is only stored and read back.
    /// </summary>
    class CStdFileSystem : IFileSystem
    {
        private CPath m_path;
        private bool m_isEncode;
        public CStdFileSystem()
        {

         }
        public  void SetEncode(bool setting)
        {
            m_isEncode = setting;
        }
        public  bool IsEncode()
        { return m_isEncode; }

        public  bool Request(string streamName, IAsyncStreamSink sink, Object userdata, uint priority)
        { return true; }
        public  bool Open(string streamSysPath) { return true; }
        public  bool Find(string streamName) { return true; }
        public  CStream Get(string streamName) { return null; }
        public  bool Close() { return true; }
        public  void Release() { }
    }
}
