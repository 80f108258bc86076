/*
 * Singleton that reports free disk space for the drive holding the working directory, using the
 * Windows GetDiskFreeSpaceEx call. The memory and iOS version queries return the fixed values
 * false and 0.
 */
using System.Runtime.InteropServices;

namespace calrivio
{
    public class Dependence : Singleton<Dependence>
    {
        private const int LOWMEMORY = 629145600;

        [DllImport("kernel32")]
        public static extern bool GetDiskFreeSpaceEx(string Path, out long bytesAvail, out long bytesOnDisk, out long freeBytesOnDisk);

        public long GetDiskFreeSpace()
        {
            long availableBytes = -1;
            long bytesOnDisk;
            long freeBytesOnDisk;
            CPath workPath = new CPath(Api.GetWorkDir(), true, 0, 0);
            CPath.ToggleFullPath(ref workPath);
            string path = workPath.str;
            int pos = path.IndexOf("/");
            if (pos < 0)
            {
                return 0;
            }
            else
            {
                // Keeps the text before the first slash as the drive root, so "D:/work/app"
                // queries "D:". A path with no slash returns 0 without calling the API.
                path = path.Substring(0, pos);
                GetDiskFreeSpaceEx(path, out availableBytes, out bytesOnDisk, out freeBytesOnDisk);
                return availableBytes;
            }
        }

        public bool GetMemoryStatus()
        {
            return false;
        }

        public float GetiOSVersion()
        {
            return 0;
        }
    }
}
