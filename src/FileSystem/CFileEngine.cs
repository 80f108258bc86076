/*
 * Keeps an ordered list of file systems and resolves file names against it; each entry is a
 * directory, an .mpk package on disk or a package held in memory. Request, Open and IsExist walk
 * the list from index 0 and stop at the first system that has the file, so earlier entries hide
 * later ones. Open and IsExist then fall back to the local disk. AddFindPath, AddMemoryPkg,
 * RemoveFileSystem and InsertFileSystem change the list while holding m_mutex. One shared engine
 * is created lazily by GetFileEngine and torn down by Close, which releases every file system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using calrivio.Common;

namespace calrivio.FileSystem
{
    class CFileEngine
    {
        /// <summary>
        /// Search order matters: index 0 is consulted first by every lookup.
        /// </summary>
        List<IFileSystem> m_listStreamSystem = null;
        CMutex m_mutex = null;
        static CFileEngine s_fe;

        public CFileEngine() { m_listStreamSystem = new List<IFileSystem>(); m_mutex = new CMutex(); }
        

        /// <summary>
        /// Releases each file system, empties the list and drops the mutex; after this a later Add,
        /// Remove or Insert would find m_mutex null, which is why Close also forgets the shared
        /// instance.
        /// </summary>
        public void Release()
        {
            for (int i = 0; i < m_listStreamSystem.Count; i++)
            {
                IFileSystem sys = m_listStreamSystem[i];
                if (sys != null)
                {
                    sys.Release();
                    sys = null;
                }
            }
            m_listStreamSystem.Clear();
            m_mutex = null;
        }

        public IFileSystem AddFindPath(String pPath, bool isEncode = false)
        {
            IFileSystem pSystem;
            m_mutex.Lock();
            // A failed open returns null and adds nothing, so this path never puts a null into the
            // list.
            pSystem = OpenFileSystem(pPath, isEncode);
            if (pSystem != null)m_listStreamSystem.Add(pSystem);
            m_mutex.Unlock();
            return pSystem;
        }
        public IFileSystem AddMemoryPkg(byte[] data)
        {
            IFileSystem pSystem;
            m_mutex.Lock();
            pSystem = OpenFileSystemFromMemory(data);
            if (pSystem != null)
                m_listStreamSystem.Add(pSystem);
            m_mutex.Unlock();
            return pSystem;
        }

    
        /// <summary>
        /// Request内部调用了Find,如果Find到则发起异步读请求
        /// </summary>
        public bool Request(String streamName, IAsyncStreamSink sink, object userdata = null, UInt32 priority = 0)
        {
            // Stops at the first system whose Request accepts the name; false means that no system
            // accepted it.
            for (int i = 0; i < m_listStreamSystem.Count; i++)
            {
                IFileSystem sys = m_listStreamSystem[i];
                if (sys != null && sys.Request(streamName, sink, userdata, priority))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 打开文件,首先在mpk包中搜索。找到后从mpk包中打开,否则从本地文件系统打开(pFileName需包括读取路径)
        /// </summary>
        /// <param name="pFileName">相对路径+文件名</param>
        /// <returns>返回一个CStream对象</returns>
        public CStream Open(String pFileName, UInt32 flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {

            CStream stream;
            CPath pPath;
            //1，查找mpk包             
            for (int i = 0; i < m_listStreamSystem.Count; i++)
            {
                IFileSystem sys = m_listStreamSystem[i];
                if (sys != null)
                {
                    // A null from Get means this system lacks the file; a stream that exists but
                    // will not open is released, and the search moves on to the next system.
                    stream = sys.Get(pFileName);
                    if (stream == null)
                    {
                        continue;
                    }
                    if (stream.Open(flags))
                    {
                        return stream;
                    }
                    stream.Release();
                    stream = null;
                }
            }
            //2，从本地系统打开
            pPath = new CPath(pFileName, true);            
            // Only a regular file on disk is tried in the fallback; if it is missing or will not
            // open, null is returned.
            CPath.ToggleFullPath(ref pPath);
            if (CPath.IsFile(pPath.str))
            {
                CFileStream fileStream = new CFileStream();
                fileStream.SetPath(pPath.str);
                if (fileStream.Open(flags))
                {
                    return fileStream;
                }
                fileStream.Release();
                fileStream = null;
            }
            return null;
        }

        public CStream Open(IFileSystem pStreamSystem, String pFileName, UInt32 flags = (CFileEX.FILEF_READ | CFileEX.FILEF_SHAREREAD | CFileEX.FILEF_OPENONLY))
        {
            // Unlike the other Open, only the given system is searched and there is no disk
            // fallback; pStreamSystem must not be null.
            CStream stream = pStreamSystem.Get(pFileName);
            if (stream != null)
            {
                if (stream.Open(flags))
                {
                    return stream;
                }
                stream.Release();
                stream = null;
            }
            return null;
        }
        public bool IsExist(String pFileName)
        {
            for (int i = 0; i < m_listStreamSystem.Count; i++)
            {
                IFileSystem sys = m_listStreamSystem[i];
                if (sys != null && sys.Find(pFileName))
                {
                    return true;
                }
            }
            // The disk check uses the name as given, whereas Open first passes it through CPath
            // and ToggleFullPath.
            if(CPath.IsFile(pFileName))
                return true;
            return false;
        }

        public void RemoveFileSystem(IFileSystem fs)
        {
            m_mutex.Lock();
            for (int i = 0; i < m_listStreamSystem.Count; i++)
            {
                IFileSystem sys = m_listStreamSystem[i];
                // Matches by reference and removes only the first occurrence.
                if (sys == fs)
                {
                    m_listStreamSystem.Remove(fs);
                    break;
                }
            }
            m_mutex.Unlock();
        }
        public void InsertFileSystem(IFileSystem fs, Int32 index)
        {
            if(fs == null)
                return;
            m_mutex.Lock();
            // Any index outside 0 to Count-1 appends at the end. Example with 3 systems: index 1
            // puts fs second, while index 3, 5 or -1 puts it fourth.
            if (index >= 0 && index < m_listStreamSystem.Count)
            {
                m_listStreamSystem.Insert(index, fs);
            }
            else
            {
                m_listStreamSystem.Add(fs);
            }
            m_mutex.Unlock();
        }
        
        public static CFileEngine GetFileEngine()
        {            
            if (s_fe == null)
                s_fe = new CFileEngine();
            return s_fe;
        }

        /// <summary>
        /// Always returns true; with no engine it does nothing, and the next GetFileEngine call
        /// creates a fresh, empty engine.
        /// </summary>
        public static bool Close()
        {
            if(s_fe == null)
            {
                return true;
            }
            s_fe.Release();
            s_fe = null;
            return true;
        }

        public static IFileSystem OpenFileSystem(String szPath, bool isEncode = false)
        {
            if (szPath == null || szPath.Length <= 0)
                return null;
            IFileSystem pSystem = null;
            CPath pPath;

            pPath = new CPath(szPath);            
            CPath.ToggleFullPath(ref pPath);
            // A directory becomes a CStdFileSystem with the encode setting. A file is accepted
            // only when its last four characters compare equal to ".mpk", and anything else leaves
            // pSystem null.
            if (CPath.IsDirectory(pPath.str))
            {
                CStdFileSystem cfs = new CStdFileSystem();
                if (cfs != null)
                    cfs.SetEncode(isEncode);
                pSystem = cfs;
            }
            else if (CPath.IsFile(pPath.str))
            {
                    String extension = pPath.str.Substring(pPath.str.Length - 4, 4);
                    if (String.Compare(extension, ".mpk") == 0)
                    {
                        pSystem = new CPkgFileSystem();
                    }
            }
            // Any failure, including an unknown path type, is logged and yields null, after
            // releasing a system that was built but failed to open.
            if ((pSystem == null) || !pSystem.Open(pPath.str))
            {
                if (pSystem != null)
                    pSystem.Release();
                pSystem = null;
                Help_Update.ErrorLn("OpenFileSystem failed: " + pPath.str);
            }
            return pSystem;
        }

        public static IFileSystem OpenFileSystemFromMemory(byte[] data)
        {
            // Data too short to hold a PkgHeader is rejected before any package object is created.
            if (data == null || data.Length < Api.Size(typeof(PkgHeader)))
                return null;

            CPkgFileSystem pSystem = new CPkgFileSystem();
            if (pSystem == null)
                return null;

            if (!pSystem.Open(data))
            {
                pSystem.Release();
                pSystem = null;
                return null;
            }

            return pSystem;
        }

        /// <summary>
        /// Reads the whole file through the engine (packages first, then disk), optionally followed
        /// by a terminating zero, positioned at the start. A missing file gives an empty stream.
        /// </summary>
        public static MemoryStream ReadTextFileToMemoryStream(string filename,Boolean add_terminating_char= false)
        {
            MemoryStream ms = new MemoryStream();
            CStream stream = GetFileEngine().Open(filename);
            if (stream == null)
                return ms;

            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            stream.Release();
            ms.Write(data, 0, data.Length);
            if (add_terminating_char)
                ms.WriteByte(0);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }
    }
}
