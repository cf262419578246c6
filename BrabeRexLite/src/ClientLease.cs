using System;
using System.Diagnostics;
using System.IO;

namespace BrabeRex.Lite
{
    /// <summary>
    /// Holds an exclusive lock on a file in a client's store, so only one operation changes that
    /// client at a time. FileStream.Lock holds across processes on Windows and under Mono, where
    /// FileShare.None and named mutexes hold only inside one process.
    /// </summary>
    public sealed class ClientLease : IDisposable
    {
        private readonly FileStream lease;

        /// <summary>
        /// Throws while the game or the main launcher runs.
        /// </summary>
        public static void CheckProcesses()
        {
            foreach (var name in new[] { "Wow", "brabeRex Launcher" })
            {
                var running = Process.GetProcessesByName(name);
                foreach (var process in running)
                {
                    process.Dispose();
                }
                if (running.Length != 0)
                {
                    throw new IOException(UiText.Get("Закройте игру и основной лаунчер, включая значок в трее."));
                }
            }
        }

        public ClientLease(string store)
        {
            CheckProcesses();
            Directory.CreateDirectory(store);
            lease = new FileStream(FileInspection.Resolve(store, "lease.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                lease.Lock(0, 1);
            }
            catch (IOException)
            {
                lease.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            lease.Dispose();
        }
    }
}
