/* Stand-in for the one Windows kernel32 call the code makes (GetDiskFreeSpaceEx), built by the
 * build as libkernel32.so beside the assembly. It answers from statvfs; an empty path, which is
 * what the code passes on Linux, means the root. */
#include <sys/statvfs.h>

int GetDiskFreeSpaceEx(const char *path, long long *bytesAvail, long long *bytesOnDisk, long long *freeBytesOnDisk)
{
    struct statvfs st;
    if (statvfs(path && path[0] ? path : "/", &st) != 0)
        return 0;
    *bytesAvail = (long long)st.f_bavail * st.f_frsize;
    *bytesOnDisk = (long long)st.f_blocks * st.f_frsize;
    *freeBytesOnDisk = (long long)st.f_bfree * st.f_frsize;
    return 1;
}
