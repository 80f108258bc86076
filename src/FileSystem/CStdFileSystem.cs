/*
 * Exposes a disk folder as an IFileSystem: Open fixes the root path, and Find, Get and Request
 * each build a stream's path by appending its name to that root, so Open must run before any of
 * them.
 */
using System;
using calrivio.Common;

namespace calrivio.FileSystem
{
    /// <summary>
    /// A disk folder: names are relative to it. With the encode flag set, Request decodes 'H'
    /// files (CAsyncEncodeFileStream); otherwise it hands over the raw bytes (CAsyncFileStream).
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
        {
            // A missing file fails here with false before any stream is created, so the sink is
            // never handed to a stream.
            if (!Find(streamName))
                return false;
            if (m_isEncode)
                return new CAsyncEncodeFileStream(m_path.str + streamName).Request(sink, userdata);
            return new CAsyncFileStream(m_path.str + streamName).Request(sink, userdata);
        }
        public  bool Open(string streamSysPath)
        {
            m_path = new CPath(streamSysPath, false);
            // Appending the slash lets a bare name be concatenated straight onto the root.
            m_path.addTailSlash();
            // The path is stored even when it is not a directory, so a false result still replaces
            // the previous root.
            return CPath.IsDirectory(m_path.str);
        }
        public  bool Find(string streamName) { return CPath.IsFile(m_path.str + streamName); }
        public  CStream Get(string streamName)
        {
            // Gives null for a missing file instead of a stream.
            if (!Find(streamName))
                return null;
            return new CFileStream(m_path.str + streamName);
        }
        public  bool Close() { return true; }
        public  void Release() { }
    }
}
