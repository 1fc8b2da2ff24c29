/*
 * Stand-in for the net48 build: Mono's named Mutex is not seen by other processes, so this one
 * holds an exclusive flock on a file named after the mutex in the temp folder.
 */
using System.Runtime.InteropServices;

namespace IxreTra;

sealed class Mutex : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int flock(int fd, int operation);
    [DllImport("libc")] static extern int close(int fd);
    readonly int fd;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        // O_RDWR | O_CREAT; LOCK_EX | LOCK_NB. The lock goes with the process.
        fd = open(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"), 0x42, 0x180);
        createdNew = fd >= 0 && flock(fd, 6) == 0;
    }
    public void Dispose() { if (fd >= 0) close(fd); }
}
