/*
 * Writes text and raw bytes to one output file that stays open from Start to Destroy, and offers
 * static helpers to read, write, move, test and delete files and directory trees. Start stores the
 * name and directory and opens the stream; the WriteFile overloads do nothing until that succeeds,
 * and Destroy closes the file. Text and bytes share one FileStream, with the StreamWriter layered
 * on top of it.
 */
using System;
using System.Collections;
using System.IO;

namespace calrivio
{
    public class CFile
    {
        public CFile()
        {
        }

        private string m_fileName = "";
        private string m_filePath = "";
        private FileStream m_fileStream = null;
        private StreamWriter m_streamWriter = null;
        /// <summary>
        /// Only Start sets this. CloseStreamWriter does not reset it, so the writers test whether
        /// m_fileStream is non-null instead.
        /// </summary>
        private bool m_bOpened = false;

        public bool Start(string fileName, string filePath)
        {
            m_fileName = fileName;
            m_filePath = filePath;
            // A second Start while a stream is still open returns false and leaves the first file
            // open, because OpenStreamWriter opens only when m_fileStream is null.
            m_bOpened = OpenStreamWriter();
            return m_bOpened;
        }

        //写文件
        public void WriteFile(string info)
        {
            if (m_fileStream != null)
            {
                m_streamWriter.Write(info);
                // Flushed after every write so the text reaches the file at once.
                m_streamWriter.Flush();
            }
        }

        public void WriteFile(byte[] info)
        {
            if (m_fileStream != null)
            {
                // Pushes any buffered text through first, so it lands in the file before these
                // bytes and the two writers stay in call order.
                m_streamWriter.Flush();
                if (info != null)
                {
                    m_fileStream.Write(info, 0, info.Length);
                    m_fileStream.Flush();
                }
            }
        }

        //创建输出流
        public bool OpenStreamWriter()
        {
            try
            {
                if (m_fileStream == null)
                {
                    if (!Directory.Exists(m_filePath))
                    {
                        Directory.CreateDirectory(m_filePath);
                    }

                    // FileMode.Create truncates an existing file. FileShare.ReadWrite lets other
                    // readers and writers open the file while this object holds it.
                    m_fileStream = new FileStream(m_filePath + "//" + m_fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 128);
                    m_streamWriter = new StreamWriter(m_fileStream);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure to create the directory or open the file is logged and reported as
                // false.
                TRACE.ErrorLn(ex.ToString());
            }

            return false;
        }

        //关闭输出流
        public void CloseStreamWriter()
        {
            if (m_fileStream != null)
            {
                m_streamWriter.Close();
                m_streamWriter.Dispose();
                m_fileStream.Close();
                m_fileStream.Dispose();
                // Clearing the stream field marks the file as closed: later WriteFile calls do
                // nothing, and OpenStreamWriter may open a file again.
                m_fileStream = null;
            }
        }

        public void Destroy()
        {
            CloseStreamWriter();
        }

        ///装载文件
        //path：保存路径
        //name：文件名称
        private ArrayList LoadFile(string path, string name)
        {
            StreamReader sr = null;
            try
            {
                sr = File.OpenText(path + "//" + name);
            }
            catch (Exception)
            {
                return null;
            }

            string line;
            ArrayList arrlist = new ArrayList();
            // Each line becomes one string entry without its line terminator. A file that cannot
            // be opened yields null rather than an empty list.
            while ((line = sr.ReadLine()) != null)
            {
                arrlist.Add(line);
            }

            sr.Close();
            sr.Dispose();
            return arrlist;
        }

        public void DeleteFile(string path, string name)
        {
            File.Delete(path + "//" + name);
        }

        public string GetTextInfo()
        {
            return "";
        }

        public static void WriteAllBytes(string file, byte[] data, int offset = 0, int length = -1)
        {
            // A length of -1 means everything from offset to the end, so 10 bytes at offset 4
            // writes 6.
            if (length == -1)
                length = data.Length - offset;
            FileStream fileStream = null;
            BinaryWriter binaryWriter = null;
            try
            {
                // FileMode.Create replaces any existing file. Any exception is caught without a
                // trace, so callers get no sign of failure.
                fileStream = new FileStream(file, FileMode.Create);
                binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(data, offset, length);
                binaryWriter.Flush();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (binaryWriter != null)
                    binaryWriter.Close();
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        public static bool ReadAllBytes(string file, out byte[] data)
        {
            bool result = true;
            FileStream fileStream = null;
            BinaryReader binaryReader = null;
            try
            {
                FileInfo fileInfo = new FileInfo(file);
                if (!fileInfo.Exists)
                {
                    // data is null whenever false is returned, both for a missing file and for any
                    // exception while reading.
                    data = null;
                    return false;
                }
                fileStream = new FileStream(file, FileMode.Open);
                binaryReader = new BinaryReader(fileStream);
                data = binaryReader.ReadBytes((int) fileStream.Length);
            }
            catch (Exception)
            {
                data = null;
                result = false;
            }
            finally
            {
                if (binaryReader != null)
                    binaryReader.Close();
                if (fileStream != null)
                    fileStream.Close();
            }
            return result;
        }

        public static void Move(string sourceFileName, string destFileName)
        {
            if (!Exists(sourceFileName)) return;
            // An existing destination is deleted first so that File.Move, which does not
            // overwrite, can succeed. A missing source returns without doing anything.
            if (Exists(destFileName)) Delete(destFileName);
            try
            {
                File.Move(sourceFileName, destFileName);
            }
            catch (Exception)
            {
                TRACE.ErrorLn("Move Failed!");
            }
        }

        public static bool Exists(string path)
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists)
            {
                return false;
            }
            return true;
        }

        public static void Delete(string path)
        {
            File.Delete(path);
        }

        public static bool DeleteFiles(string path)
        {
            if (Directory.Exists(path) == false)
            {
                TRACE.WarningLn("Path is not Existed!");
                return false;
            }
            DirectoryInfo df = new DirectoryInfo(path);
            FileInfo[] fid = df.GetFiles();
            try
            {
                // Deletes the files at this level, then recurses into subdirectories whose names
                // contain neither "$" nor "Boot", and finally removes the directory itself. Any
                // exception is logged and returns false, including the one thrown when the
                // directory is still not empty at that last step.
                for (int i = 0; i < fid.Length; i++)
                {
                    File.Delete(fid[i].FullName);
                }
                if (df.GetDirectories().Length != 0)
                {
                    foreach (DirectoryInfo childDF in df.GetDirectories())
                    {
                        if (!childDF.ToString().Contains("$") && !childDF.ToString().Contains("Boot"))
                        {
                            DeleteFiles(childDF.FullName);
                        }
                    }
                }
                Directory.Delete(path);
                return true;
            }
            catch (Exception)
            {
                TRACE.ErrorLn("Delete Failed!");
                return false;
            }
        }
    }
}
