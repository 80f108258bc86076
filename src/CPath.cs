/*
 * Wraps a '/'-separated path string with helpers for its parent, title and extension, for slash
 * cleanup and for conversion to an absolute path against Api.GetWorkDir(). Static helpers test for
 * files and directories, create directory trees and walk a tree with callbacks. BrowseDirectory
 * walks in ordinal name order, with separate file and directory callbacks filtered by a mask.
 * BrowseDirectoryEx walks unsorted, with one callback and a depth limit. GetXmlFile resolves a
 * configuration name, trying the name as given before the work directory.
 */
using System;
using System.IO;

namespace calrivio
{
    public delegate bool DIRPROC(string absolutePath, string relativePath, object userdata);
    public delegate bool FILEPROC(string absolutePath, string relativePath, object userdata);

    public enum DFP_RESULT
    {
        DFP_OK,
        DFP_ABORT,
    }

    public delegate DFP_RESULT DirFileProc(bool isFile, string absolutePath, string relativePath, string name, object userdata);

    /// <summary>
    /// 路径类：str是以'/'分隔的路径
    /// </summary>
    public class CPath
    {
        [Flags]
        public enum FILE_ATTRIBUTE
        {
            FILE_ATTRIBUTE_FILE = 1,
            FILE_ATTRIBUTE_DIRECTORY = 2,
        }

        public string str = "";
        private bool m_bIsFile = true;

        public CPath()
        {
        }

        public CPath(CPath other)
        {
            str = other.str;
            m_bIsFile = other.m_bIsFile;
        }

        // 后两个参数不使用
        public CPath(string path, bool bIsFile = true, int a = 0, int b = 0)
        {
            // Backslashes become '/', so the other members only handle one separator; null becomes
            // an empty string.
            str = path == null ? "" : path.Replace('\\', '/');
            m_bIsFile = bIsFile;
        }

        public void isFile(bool bIsFile)
        {
            m_bIsFile = bIsFile;
        }

        // 上级目录，不带末尾的'/'；没有目录时返回""
        public string getParentDir()
        {
            // Trailing slashes are dropped first so a directory path yields its own parent: "a/b/"
            // gives "a", "a/b/c" gives "a/b", "/a" gives "/" and "name" gives "".
            string path = str.TrimEnd('/');
            int pos = path.LastIndexOf('/');
            if (pos < 0)
            {
                return "";
            }
            return pos == 0 ? "/" : path.Substring(0, pos);
        }

        // 不带目录和扩展名的文件名
        public string getFileTitle()
        {
            return Path.GetFileNameWithoutExtension(str);
        }

        // 不带'.'的扩展名
        public string getFileExt()
        {
            return Path.GetExtension(str).TrimStart('.');
        }

        public void addTailSlash()
        {
            if (!str.EndsWith("/"))
            {
                str += "/";
            }
        }

        public void removeTailSlash()
        {
            // Length > 1 keeps a lone root, so "a//" becomes "a" while "/" stays "/".
            while (str.Length > 1 && str.EndsWith("/"))
            {
                str = str.Substring(0, str.Length - 1);
            }
        }

        // '\'换成'/'，合并重复的'/'
        public void normalize()
        {
            str = str.Replace('\\', '/');
            // One Replace pass is not enough: "a///b" becomes "a//b" after the first pass and
            // "a/b" after the second.
            while (str.Contains("//"))
            {
                str = str.Replace("//", "/");
            }
        }

        // 相对路径转成以工作目录为起点的绝对路径
        public static void ToggleFullPath(ref CPath path)
        {
            // GetFullPath with a base resolves a relative path against the work directory and
            // keeps a rooted path on its own root; the result is switched back to '/'.
            path.str = Path.GetFullPath(path.str, Api.GetWorkDir()).Replace('\\', '/');
        }

        public static bool IsFile(string path)
        {
            return File.Exists(path);
        }

        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        public static bool IsAbsolutePath(string path)
        {
            return Path.IsPathRooted(path);
        }

        public static bool CreateDirectoryRecursive(string dir)
        {
            // An empty name has nothing to create and counts as success.
            if (string.IsNullOrEmpty(dir))
            {
                return true;
            }
            try
            {
                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception)
            {
                // Any exception from Directory.CreateDirectory is turned into false.
                return false;
            }
        }

        private static string JoinRelative(string relativeDir, string name)
        {
            // Builds the relative path handed to callbacks: "" with "x" gives "x", and "d/" with
            // "x" gives "d/x".
            return string.IsNullOrEmpty(relativeDir) ? name : relativeDir.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// 遍历目录：每个文件调用fileProc，每个子目录调用dirProc，任一返回false就停止并返回false
        /// </summary>
        public static bool BrowseDirectory(string absoluteDir, string relativeDir, DIRPROC dirProc, FILEPROC fileProc, object userdata, int attrMask, bool bRecursive)
        {
            if (!Directory.Exists(absoluteDir))
            {
                return false;
            }
            // Files come before subdirectories, and each list is sorted ordinally, so callers see
            // a stable order.
            string[] files = Directory.GetFiles(absoluteDir);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string rel = JoinRelative(relativeDir, Path.GetFileName(file));
                // The mask only filters which callbacks run; a null callback skips that kind of
                // entry.
                if ((attrMask & (int)FILE_ATTRIBUTE.FILE_ATTRIBUTE_FILE) != 0 && fileProc != null && !fileProc(file.Replace('\\', '/'), rel, userdata))
                {
                    return false;
                }
            }
            string[] dirs = Directory.GetDirectories(absoluteDir);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (string dir in dirs)
            {
                string rel = JoinRelative(relativeDir, Path.GetFileName(dir));
                if ((attrMask & (int)FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY) != 0 && dirProc != null && !dirProc(dir.Replace('\\', '/'), rel, userdata))
                {
                    return false;
                }
                // Recursion happens after dirProc for the directory and regardless of the
                // directory bit in attrMask.
                if (bRecursive && !BrowseDirectory(dir, rel, dirProc, fileProc, userdata, attrMask, bRecursive))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 遍历nDepth层目录（0不限），proc返回DFP_ABORT时停止并返回false
        /// </summary>
        public static bool BrowseDirectoryEx(string absoluteDir, string relativeDir, DirFileProc proc, object userdata, int nDepth, bool b1, bool b2)
        {
            if (!Directory.Exists(absoluteDir))
            {
                return false;
            }
            // Unlike BrowseDirectory, entries are not sorted and absolute paths are passed as the
            // file system returns them, without converting '\'.
            foreach (string file in Directory.GetFiles(absoluteDir))
            {
                string name = Path.GetFileName(file);
                if (proc(true, file, JoinRelative(relativeDir, name), name, userdata) == DFP_RESULT.DFP_ABORT)
                {
                    return false;
                }
            }
            foreach (string dir in Directory.GetDirectories(absoluteDir))
            {
                string name = Path.GetFileName(dir);
                string rel = JoinRelative(relativeDir, name);
                if (proc(false, dir, rel, name, userdata) == DFP_RESULT.DFP_ABORT)
                {
                    return false;
                }
                // nDepth 1 stops here; 0 becomes -1, -2 and so on and never reaches 1, so the walk
                // is unlimited; 2 covers this directory and its direct subdirectories.
                if (nDepth != 1 && !BrowseDirectoryEx(dir, rel, proc, userdata, nDepth - 1, b1, b2))
                {
                    return false;
                }
            }
            return true;
        }

        // 配置文件名转成文件路径：先按给出的路径找，再到工作目录下找；找不到返回""
        public static string GetXmlFile(string szName)
        {
            // A name that already points at an existing file, relative to the current directory or
            // absolute, is used as is.
            if (File.Exists(szName))
            {
                return szName;
            }
            string szPath = Path.Combine(Api.GetWorkDir(), szName);
            return File.Exists(szPath) ? szPath : "";
        }

        public static string GetXmlFileByPath(string szPathNoExt)
        {
            // Only appends the extension; nothing checks that the file exists.
            return szPathNoExt + ".xml";
        }
    }
}
