/*
 * Tests the installer download against a local HTTP listener, and the progress reporter against an
 * injected clock. FreePort takes a port the system has just handed out and released. That port is
 * used once to serve a 3 MB body in timed chunks, and once with no listener to force a failed
 * connection. The progress test calls Update directly with chosen byte counts and times, so
 * throttling and the 5 to 45 percent scale are checked without a network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PrilaVia.Tests
{
    public class DownloadTests
    {
        static int FreePort()
        {
            // Port 0 lets the system choose a free port, and stopping the listener releases it for
            // the test to use.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void DownloadWritesTheInstallerAndReportsUpToTheEnd()
        {
            // Bytes cycle through i*7 truncated to a byte, so a misplaced or repeated chunk
            // changes the file.
            byte[] body = Enumerable.Range(0, 3 * 1024 * 1024).Select(i => (byte)(i * 7)).ToArray();
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                Thread serve = new Thread(() =>
                {
                    try
                    {
                        HttpListenerContext c = server.GetContext();
                        // Declaring the length lets the downloader know the total and report a
                        // percentage.
                        c.Response.ContentLength64 = body.Length;
                        // Forty-eight chunks of 64 KiB with short pauses make the download last
                        // long enough to produce several progress reports.
                        for (int at = 0; at < body.Length; at += 65536) { c.Response.OutputStream.Write(body, at, Math.Min(65536, body.Length - at)); Thread.Sleep(5); }
                        c.Response.Close();
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                serve.Start();
                List<int> percents = new List<int>();
                string last = null;
                string file = MilelixDeskUpdater.Download(prefix + "setup.exe", new MilelixDownloadProgress((p, t) => { percents.Add(p); last = t; }), s => { });
                try
                {
                    Assert.Equal(body, File.ReadAllBytes(file));
                    // The finished download reports 45, the top of the download's share of the
                    // percent scale.
                    Assert.Equal(45, percents.Last());
                    Assert.Contains("3.0 از 3.0 MB", last);
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void DownloadFromAClosedAddressSaysWhyAndLeavesNoFile()
        {
            int before = Directory.GetFiles(Path.GetTempPath(), "MilelixDesk-setup-*").Length;
            // Nothing listens on a fresh free port, so the connection fails. The null callback
            // shows that a reporter without a callback is accepted.
            IOException ex = Assert.Throws<IOException>(() => MilelixDeskUpdater.Download("http://127.0.0.1:" + FreePort() + "/setup.exe", new MilelixDownloadProgress(null), s => { }));
            Assert.StartsWith("دریافت فایل نصب از http://127.0.0.1:", ex.Message);
            // The count of matching temp files is the same before and after, so the failed
            // download left no partial file.
            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "MilelixDesk-setup-*").Length);
        }

        [Fact]
        public void ProgressIsThrottledButTheFinishedCallAlwaysGoesThrough()
        {
            long now = 0;
            List<Tuple<int, string>> seen = new List<Tuple<int, string>>();
            // The clock reads now, so each Update sees the time set just before it.
            MilelixDownloadProgress p = new MilelixDownloadProgress((v, t) => seen.Add(Tuple.Create(v, t)), () => now);
            p.Update(0, 60 * 1048576L, false);
            // This update comes only 100 ms after the first report, so it is throttled and never
            // seen.
            now = 100; p.Update(1048576, 60 * 1048576L, false);
            // 30 of 60 MB maps to 5 + 40 × 30/60 = 25 percent, and 30 MB over 1000 ms gives 30.0
            // MB/s.
            now = 1000; p.Update(30 * 1048576L, 60 * 1048576L, false);
            // The finished call is reported even though it comes only 50 ms after the previous
            // report.
            now = 1050; p.Update(60 * 1048576L, 60 * 1048576L, true);
            Assert.Equal(new[] { 5, 25, 45 }, seen.Select(s => s.Item1).ToArray());
            Assert.Equal("دریافت فایل: 30.0 از 60.0 MB  |  30.0 MB/s", seen[1].Item2);

            seen.Clear();
            MilelixDownloadProgress unknown = new MilelixDownloadProgress((v, t) => seen.Add(Tuple.Create(v, t)), () => 0);
            // A total of -1 means the size is unknown. The byte count alone gives 20, and the text
            // shows no total and no speed.
            unknown.Update(1048576, -1, false);
            unknown.Update(2 * 1048576, -1, true);
            Assert.Equal(new[] { 20, 45 }, seen.Select(s => s.Item1).ToArray());
            Assert.Equal("دریافت فایل: 2.0 MB", seen[1].Item2);
        }
    }
}
