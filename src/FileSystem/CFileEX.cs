/*
 * Opens a FileStream from a small set of bit flags that choose access, sharing and open mode; when
 * File.Open fails it logs the error and returns null instead of throwing.
 */
using System;
using calrivio.Common;
using System.IO;

namespace calrivio.FileSystem
{
    public class CFileEX
    {
        /// <summary>
        /// Flag bits accepted by Open: READ and WRITE combine into one access value, while the
        /// share bits and the mode bits are each tested on their own.
        /// </summary>
        internal const UInt32 FILEF_READ = 0x01;
        internal const UInt32 FILEF_WRITE = 0x02;
        internal const UInt32 FILEF_SHAREREAD = 0x10;
        internal const UInt32 FILEF_SHAREWRITE = 0x20;
        internal const UInt32 FILEF_OPENONLY = 0x100;
        internal const UInt32 FILEF_CREATEONLY = 0x200;

        /// <summary>
        /// By default the file is read-write, opened or created, with no sharing; CREATEONLY empties
        /// an existing file. Setting both share flags leaves only Write, because the second flag
        /// replaces the first.
        /// </summary>
        public static FileStream Open(string path, UInt32 flags)
        {
            // Examples: READ alone gives Read, WRITE alone gives Write, READ|WRITE gives
            // ReadWrite, and no access bit keeps ReadWrite.
            FileAccess access = FileAccess.ReadWrite;
            FileMode mode = FileMode.OpenOrCreate;
            FileShare share= FileShare.None;
            if ((flags & FILEF_READ) == FILEF_READ)
                access = FileAccess.Read;
            if ((flags & FILEF_WRITE) == FILEF_WRITE)
            {
                if (access == FileAccess.Read)
                {
                    access = FileAccess.ReadWrite;
                }
                else
                {
                    access = FileAccess.Write;
                }
            }
            if ((flags & FILEF_SHAREREAD) == FILEF_SHAREREAD)
                share = FileShare.Read;
            if ((flags & FILEF_SHAREWRITE) == FILEF_SHAREWRITE)
                share = FileShare.Write;

            // OPENONLY is tested first, so with both mode bits set the file must already exist and
            // is not emptied.
            if ((flags & FILEF_OPENONLY) == FILEF_OPENONLY)
                mode = FileMode.Open;
            else if ((flags & FILEF_CREATEONLY) == FILEF_CREATEONLY)
                mode = FileMode.Create;


            FileStream fileStream = null;
            try
            {
                fileStream = File.Open(path, mode,access, share);
            }
            catch (Exception ex)
            {
                
                Help_Update.ErrorLn("CreateFile '" + path + "' failed, error id=" +ex.ToString()+ ", mode=" + mode.ToString() + ", access="+access.ToString() +"share ="+share.ToString());                
                return null;                
            }
            return fileStream;
        }
    };
}
