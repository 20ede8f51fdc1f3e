/*
 * Starts a python3 child process that stays alive until Dispose kills it, and exposes the address
 * it reports.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SymSync.Tests
{
    /// <summary>
    /// Runs stubs/source_server.py on a folder for the length of a test.
    /// </summary>
    public sealed class SourceServer : IDisposable
    {
        private readonly Process _process;
        public readonly Uri Url;

        public SourceServer(string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo("python3");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "source_server.py"));
            info.ArgumentList.Add(folder);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            _process = Process.Start(info);
            // Blocks until the script prints its first line. That line must be an absolute URL, or
            // the Uri constructor throws.
            Url = new Uri(_process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
