/*
 * Covers web posting against a real HTTP listener. Each test that needs a server starts the stub
 * collector as a separate dotnet process on a free loopback port, then reads the posted bodies
 * back from its standard output, one line per post. The checks cover the shape of the body, the
 * mapping of a refused connection to InternetIoError, and how the Combo calls choose between
 * posting and writing files. Two managers can pass InitWebPost with different URLs, and the later
 * one is the URL both of them post to.
 */
using BusinessIntelligenceCollection.Collection;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BusinessIntelligenceCollection.Tests
{
    /// <summary>
    /// The transmitter's url is one for the process, so these tests run one after another.
    /// </summary>
    public class WebPostingTests
    {
        /// <summary>
        /// The stub collection server on a free loopback port, read through its output.
        /// </summary>
        private sealed class Collector : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// Chosen once per collector; both the child process and the manager under test use
            /// this same URL.
            /// </summary>
            internal string Url { get; } = FreeLoopbackUrl();

            internal Collector()
            {
                // The DLL path is relative to the test output folder, so the stub must be built
                // into that folder.
                ProcessStartInfo start = new ProcessStartInfo("dotnet", $"BICollector.dll {Url}")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardOutput = true,
                };
                _process = Process.Start(start);
                // Waiting for the first line ensures the listener has started before any post is
                // sent, so the post cannot reach a closed port.
                Assert.StartsWith("Listening on", ReadLine());
            }

            internal string ReadLine()
            {
                Task<string> line = _process.StandardOutput.ReadLineAsync();
                // A 20 s limit turns a silent collector into a failed assertion rather than a hung
                // test.
                Assert.True(line.Wait(TimeSpan.FromSeconds(20)), "the collector printed nothing");
                return line.Result;
            }

            public void Dispose()
            {
                // The stub loops forever, so it has to be killed.
                _process.Kill();
                _process.Dispose();
            }
        }

        private static string FreeLoopbackUrl()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so the
            // collector can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public async Task WebPostingSendsConfigurationAndEventInOneBody()
        {
            using (Collector collector = new Collector())
            {
                BITrackingManager manager = Recorded.NewManager();
                Assert.Equal(BIErrorCode.Success, manager.InitWebPost(collector.Url));

                // DEFAULT_APPID.General appears in the hit as appId=0, and count 0 again becomes
                // count=1.
                Assert.Equal(BIErrorCode.Success, await manager.BISendEventExtHTTPPostAsync((BI_SUBJECTS)6, "cart", BI_BEHAVIOR.Click, (BI_PAGES)8, DEFAULT_APPID.General, "pay now", 0));

                string body = collector.ReadLine();
                // The configuration hit comes first and the event hit second, joined by one '&' in
                // a single body.
                Assert.StartsWith("TrackID=track-7&TrackProtocolVer=2.0e&", body);
                Assert.EndsWith("&subject=6&category=cart&action=3&page=8&appId=0&label=pay+now&count=1", body);
                Assert.DoesNotContain(Recorded.DeviceID, body);
            }
        }

        [Fact]
        public async Task WebPostingToNoServerAnswersInternetIoError()
        {
            BITrackingManager manager = Recorded.NewManager();
            // The URL is valid, so InitWebPost succeeds, but nothing listens there; the failed
            // post is caught and reported as InternetIoError.
            Assert.Equal(BIErrorCode.Success, manager.InitWebPost(FreeLoopbackUrl()));

            Assert.Equal(BIErrorCode.InternetIoError, await manager.BISendEventHTTPPostAsync(0, "c", BI_BEHAVIOR.View, 0));
        }

        [Fact]
        public async Task ComboPostsAfterInitWebPostAndOtherwiseWritesFiles()
        {
            using (Collector collector = new Collector())
            {
                // Separate ids give separate managers, so the web-post flag set on this one does
                // not carry over to the writer.
                BITrackingManager poster = Recorded.NewManager(TrackingManagerID.BITrackingGroup);
                string posterFolder = Recorded.NewFolder();
                poster.Config(posterFolder);
                poster.InitWebPost(collector.Url);

                Assert.Equal(BIErrorCode.Success, await poster.BISendEventCombo((BI_SUBJECTS)2, "posted", BI_BEHAVIOR.View, 0));
                Assert.EndsWith("&category=posted&action=1&page=0&appId=0&label=&count=1", collector.ReadLine());

                // The transmitter's URL is still set from the poster, but this manager never
                // called InitWebPost, so its Combo call falls back to the batch file.
                BITrackingManager writer = Recorded.NewManager(TrackingManagerID.BIDEV);
                string writerFolder = Recorded.NewFolder();
                writer.Config(writerFolder);

                Assert.Equal(BIErrorCode.Success, await writer.BISendEventCombo((BI_SUBJECTS)2, "batched", BI_BEHAVIOR.View, 0));
                string[] batched = Assert.Single(Recorded.AbiFilesAfterBatch(writerFolder));
                Assert.Equal("subject=2&category=batched&action=1&page=0&appId=0&label=&count=1", batched[1]);

                // The immediate Combo writes a second .abi of its own; its result code is not
                // checked.
                await writer.BISendEventNoWaitCombo((BI_SUBJECTS)2, "own file", BI_BEHAVIOR.View, 0);
                Assert.Equal(2, Recorded.AbiFiles(writerFolder).Length);
                // The posted Combo event was not also written to a file.
                Assert.Empty(Directory.GetFiles(posterFolder));
            }
        }
    }
}
