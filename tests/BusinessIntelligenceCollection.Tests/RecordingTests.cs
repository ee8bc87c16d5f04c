/*
 * Checks the file side of the recorder. One test covers how the dispatcher hands out managers.
 * Another covers the Uninit and ArgumentError answers before setup. Two more cover the layout of
 * the .abi files the two write paths leave behind. Files are read back through Recorded, which
 * decrypts with the same DeviceID the managers were given, so each line can be compared as the
 * plain form-encoded hit.
 */
using BusinessIntelligenceCollection.Collection;
using BusinessIntelligenceCollection.ProxyImpl;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BusinessIntelligenceCollection.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// The immediate calls are expected to answer Success only on Windows, yet the file
        /// assertions that follow them apply on every system.
        /// </summary>
        private static readonly BIErrorCode ImmediateResult = OperatingSystem.IsWindows() ? BIErrorCode.Success : BIErrorCode.FileIoError;

        [Fact]
        public void GetInstanceKeepsOneManagerPerId()
        {
            IRecordDispatcherImpl dispatcher = new IRecordDispatcherImpl();

            // Looking up an id does not create a manager; only GetInstance does.
            Assert.Null(dispatcher.GetTrackingManager(TrackingManagerID.BIDEV));
            BITrackingManager manager = dispatcher.GetInstance(TrackingManagerID.BIDEV);
            Assert.Same(manager, dispatcher.GetInstance(TrackingManagerID.BIDEV));
            Assert.Same(manager, dispatcher.GetTrackingManager(TrackingManagerID.BIDEV));
            // A different id yields a different manager, so each id records on its own.
            Assert.NotSame(manager, dispatcher.GetInstance(TrackingManagerID.VanGoghID));
        }

        [Fact]
        public async Task SendCallsAnswerUninitAndConfigurationChecksItsArguments()
        {
            BITrackingManager manager = Recorded.NewManager();

            // Every send variant answers Uninit while neither Config nor InitWebPost has succeeded
            // on this manager.
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEvent(0, "c", BI_BEHAVIOR.View, 0));
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventExt(0, "c", BI_BEHAVIOR.View, 0, "1", "l"));
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventNoWait(0, "c", BI_BEHAVIOR.View, 0));
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventExtNoWait(0, "c", BI_BEHAVIOR.View, 0, "1", "l"));
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventCombo(0, "c", BI_BEHAVIOR.View, 0));
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventNoWaitCombo(0, "c", BI_BEHAVIOR.View, 0));

            Assert.Equal(BIErrorCode.ArgumentError, manager.Config(string.Empty));
            // Config creates no folders, so a path under a fresh folder that does not exist is
            // rejected.
            Assert.Equal(BIErrorCode.ArgumentError, manager.Config(Path.Combine(Recorded.NewFolder(), "missing")));
            // An absolute URI is required, and this text is not one.
            Assert.Equal(BIErrorCode.ArgumentError, manager.InitWebPost("not a url"));
            Assert.Equal(BIErrorCode.Success, manager.Config(Recorded.NewFolder()));

            // A successful Config enables only the file writers; the post calls stay Uninit until
            // InitWebPost succeeds on this manager.
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventHTTPPostAsync(0, "c", BI_BEHAVIOR.View, 0));
            Assert.Equal(BIErrorCode.Uninit, await manager.BISendEventExtHTTPPostAsync(0, "c", BI_BEHAVIOR.View, 0, DEFAULT_APPID.General, "l"));
        }

        [Fact]
        public async Task ImmediateRecordingWritesOneAbiPerEvent()
        {
            BITrackingManager manager = Recorded.NewManager();
            string folder = Recorded.NewFolder();
            manager.Config(folder);

            Assert.Equal(ImmediateResult, await manager.BISendEventNoWait((BI_SUBJECTS)4, "menu", BI_BEHAVIOR.Click, (BI_PAGES)2));
            // Count 0 is passed here, yet the hit checked below shows count=1.
            Assert.Equal(ImmediateResult, await manager.BISendEventExtNoWait((BI_SUBJECTS)5, "setup", BI_BEHAVIOR.Launch, (BI_PAGES)3, "42", "first run", 0));

            string[][] files = Recorded.AbiFiles(folder);
            Assert.Equal(2, files.Length);
            Assert.All(files, lines =>
            {
                // Each immediate event gets its own file, with the configuration hit on the first
                // line and the event on the second.
                Assert.Equal(2, lines.Length);
                // TrackProtocolVer is not set by the test, so 2.0e comes from UserConfiguration.
                Assert.StartsWith("TrackID=track-7&TrackProtocolVer=2.0e&", lines[0]);
                Assert.DoesNotContain(Recorded.DeviceID, lines[0]);
            });
            string[] events = files.Select(lines => lines[1]).ToArray();
            // Click is written as 3 and Launch as 5. Without an appId the hit shows appId=0 and an
            // empty label. UrlEncode turns "first run" into first+run.
            Assert.Contains("subject=4&category=menu&action=3&page=2&appId=0&label=&count=1", events);
            Assert.Contains("subject=5&category=setup&action=5&page=3&appId=42&label=first+run&count=1", events);
            // The immediate path leaves no .rcd behind.
            Assert.Empty(Directory.GetFiles(folder, "*.rcd"));
        }

        [Fact]
        public async Task BatchedRecordingWritesOneAbiAfterTheWriterCloses()
        {
            BITrackingManager manager = Recorded.NewManager();
            string folder = Recorded.NewFolder();
            manager.Config(folder);

            // The explicit count 2 is carried into the hit, while BISendEventExt below shows
            // count=1.
            Assert.Equal(BIErrorCode.Success, await manager.BISendEvent((BI_SUBJECTS)1, "home", BI_BEHAVIOR.View, (BI_PAGES)1, 2));
            Assert.Equal(BIErrorCode.Success, await manager.BISendEventExt((BI_SUBJECTS)1, "home", BI_BEHAVIOR.Exit, (BI_PAGES)1, "9", "done"));

            // AbiFilesAfterBatch waits until an .abi exists and no .rcd is left. Both batched
            // events must then land in one file.
            string[] lines = Assert.Single(Recorded.AbiFilesAfterBatch(folder));
            Assert.Empty(Directory.GetFiles(folder, "*.rcd"));
            // In that file the configuration hit appears once, followed by the two events; View is
            // 1 and Exit is 13.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("TrackID=track-7&", lines[0]);
            Assert.Contains("subject=1&category=home&action=1&page=1&appId=0&label=&count=2", lines);
            Assert.Contains("subject=1&category=home&action=13&page=1&appId=9&label=done&count=1", lines);
        }
    }
}
