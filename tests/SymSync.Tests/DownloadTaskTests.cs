/*
 * Drives DownloadTask against raw local sockets and a stub source server, then checks where the
 * files land and when WaitAllDownloadingTasks returns. Each test makes a temp root and sets it as
 * the current directory, so target paths such as /good/One.cs end up under it. The finally block
 * restores the directory and deletes the root. One test pairs a download that can only time out
 * with a good one. The other sends a bare HTTP reply by hand and expects its body to replace an
 * older copy of the file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SymSync.Tests
{
    public class DownloadTaskTests
    {
        [Fact]
        public void TimedOutDownloadIsCountedOffOnce()
        {
            string root = Directory.CreateTempSubdirectory("symsync").FullName;
            string old = Directory.GetCurrentDirectory();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepts the connection but never answers, so the download stalls until its
            // one-second timeout ends it.
            _ = listener.AcceptTcpClientAsync();
            File.WriteAllText(Path.Combine(root, "One.cs"), "class One { }\n");
            Directory.SetCurrentDirectory(root);

            try
            {
                using (SourceServer server = new SourceServer(root))
                {
                    Uri silent = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/Never.cs");
                    new DownloadTask(silent, "/hang/Never.cs", TimeSpan.FromSeconds(1)).Start();
                    // This wait must return once the timeout ends the silent download. The next
                    // wait must still block until One.cs is written, or the check on good/One.cs
                    // fails.
                    DownloadTask.WaitAllDownloadingTasks();

                    new DownloadTask(new Uri(server.Url, "One.cs"), "/good/One.cs", TimeSpan.FromSeconds(30)).Start();
                    DownloadTask.WaitAllDownloadingTasks();
                }

                // The timed-out download must not have created its target folder.
                Assert.False(Directory.Exists(Path.Combine(root, "hang")));
                Assert.Equal("class One { }\n", File.ReadAllText(Path.Combine(root, "good", "One.cs")));
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
                listener.Stop();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ResponseWithoutTermsPageIsTheFile()
        {
            string root = Directory.CreateTempSubdirectory("symsync").FullName;
            string old = Directory.GetCurrentDirectory();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    // Skips the request line and headers, up to the blank line that ends them.
                    while (reader.ReadLine() != "") { }
                    // Content-Length 14 is the exact byte count of the body "class Two { }\n",
                    // newline included.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 14\r\nConnection: close\r\n\r\nclass Two { }\n");
                    stream.Write(reply, 0, reply.Length);
                }
            });
            Directory.CreateDirectory(Path.Combine(root, "plain"));
            File.WriteAllText(Path.Combine(root, "plain", "Two.cs"), "class Two { int _old; }\n");
            Directory.SetCurrentDirectory(root);

            try
            {
                Uri plain = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/Two.cs");
                new DownloadTask(plain, "/plain/Two.cs", TimeSpan.FromSeconds(30)).Start();

                // Waits on a pool thread, so a hang fails the test after 30 seconds instead of
                // stalling the run.
                Assert.True(Task.Run(DownloadTask.WaitAllDownloadingTasks).Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal("class Two { }\n", File.ReadAllText(Path.Combine(root, "plain", "Two.cs")));
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
                listener.Stop();
                Directory.Delete(root, true);
            }
        }
    }
}
