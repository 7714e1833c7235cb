/*
 * Exercises downloads end to end against the shared program and loopback server from TestHost.
 * Each test adds its own uniquely named file, starts it through the plug-in and polls for the
 * state it expects, then checks the bytes on disk against the server's copy. The core, config and
 * server are shared by all tests, and entries from earlier tests stay in the core, so tests that
 * change a setting restore it and some remove their entries when done.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Transfers, as the plug-in hands links to the core and its scheduler starts them.
    /// </summary>
    public class TransferTests
    {
        public TransferTests()
        {
            // Calling Ready forces TestHost's static constructor, so the program and server exist
            // before the test body runs.
            TestHost.Ready();
        }

        [Fact]
        public void StartedLinkLandsWholeInTheIncomingFolder()
        {
            string url = TestHost.Server.Add(150000);

            Downloader download = TestHost.StartAndFinish(url);

            // The file keeps the download's name directly under the incoming folder.
            Assert.Equal(Path.Combine(TestHost.Incoming, download.FileName), download.GetFilePath());
            Assert.Equal(TestHost.Server.Content(url), File.ReadAllBytes(download.GetFilePath()));
            Assert.Equal(150000UL, download.Size);
            // Nothing with a .part suffix is left once the download is complete.
            Assert.False(File.Exists(download.GetFilePath() + ".part"));
        }

        [Fact]
        public void ExistingPartFileIsResumed()
        {
            string url = TestHost.Server.Add(100000);
            string name = Path.GetFileName(url);
            Directory.CreateDirectory(TestHost.Incoming);
            // A part file holding the first 30000 bytes is placed where the download will write,
            // before it starts.
            File.WriteAllBytes(Path.Combine(TestHost.Incoming, name + ".part"), TestHost.Server.Content(url).Take(30000).ToArray());

            Downloader download = TestHost.StartAndFinish(url);

            // The server saw a resume from byte 30000 rather than a full request, and the joined
            // file still matches.
            Assert.Contains(name + " bytes=30000-", TestHost.Server.Ranges);
            Assert.Equal(TestHost.Server.Content(url), File.ReadAllBytes(download.GetFilePath()));
        }

        [Fact]
        public void MissingFileEndsInErrorWithARetryLeft()
        {
            // Replacing file with gone changes only the name, since the host, port and GUID hex
            // can't contain it, so the server answers 404.
            string url = TestHost.Server.Add(10).Replace("file", "gone");

            Downloader download = TestHost.Start(url);
            TestHost.WaitFor(() => download.State == DownloadState.DownloadError);

            // One failed attempt is counted.
            Assert.Equal(1, download.Fails);
            Assert.Contains("404", download.DownloadMsg);
            // The test expects the count with false to include this failed entry and the count
            // with true not to, so the two differ by exactly one.
            Assert.Equal(1, TestHost.Core.CountPendingDownloads(false) - TestHost.Core.CountPendingDownloads(true));
            // Removed so the failed entry doesn't stay in the shared core for later tests.
            TestHost.Core.RemoveDownload(download);
        }

        [Fact]
        public void SecondDownloadWaitsForTheOnlyAllowedOne()
        {
            // The limit is shared config, so the finally block resets it to 3 for the tests that
            // follow.
            TheConfig.Instance.Config.SetProperty("ConcurrentDownloads", 1);
            try
            {
                // The slow 120000-byte file takes about 3 s, long enough for the second download
                // to be seen waiting.
                Downloader first = TestHost.Start(TestHost.Server.Add(120000, true));
                Downloader second = TestHost.Start(TestHost.Server.Add(1000));
                TestHost.WaitFor(() => first.State == DownloadState.Downloading);
                // Stops when the first completes or the second leaves Queued; the first being
                // Complete then shows the second did not start during its transfer.
                TestHost.WaitFor(() => first.State == DownloadState.Complete || second.State != DownloadState.Queued);

                Assert.Equal(DownloadState.Complete, first.State);
                TestHost.WaitFor(() => second.State == DownloadState.Complete);
            }
            finally
            {
                TheConfig.Instance.Config.SetProperty("ConcurrentDownloads", 3);
            }
        }

        [Fact]
        public void StoppedDownloadRestartsWhenQueuedAgain()
        {
            string url = TestHost.Server.Add(200000, true);
            Downloader download = TestHost.Start(url);
            // The slow file keeps the transfer running once some bytes have arrived, so the stop
            // below hits an active download.
            TestHost.WaitFor(() => download.GetReceivedBytes() > 0);

            TestHost.Core.StopActiveDownloads();
            // Stopping sets None and keeps the part file, which the restart resumes from.
            Assert.Equal(DownloadState.None, download.State);
            Assert.True(File.Exists(download.GetFilePath() + ".part"));

            TestHost.Core.StartQueuedDownloads();
            // Queued is set by the time the call returns; the transfer itself starts later.
            Assert.Equal(DownloadState.Queued, download.State);
            TestHost.WaitFor(() => download.State == DownloadState.Complete);
            Assert.Equal(TestHost.Server.Content(url), File.ReadAllBytes(download.GetFilePath()));
        }

        [Fact]
        public void HandlingRemovesACompleteDownloadAndCancelsAnUnfinishedOne()
        {
            Downloader complete = TestHost.StartAndFinish(TestHost.Server.Add(1000));
            Downloader unfinished = TestHost.Start(TestHost.Server.Add(200000, true));
            TestHost.WaitFor(() => unfinished.State == DownloadState.Downloading);

            // With true, a complete download is removed along with its file, while an unfinished
            // one is only stopped and stays listed.
            TestHost.Plugin.HandleCompletedDownload(complete, true);
            TestHost.Plugin.HandleCompletedDownload(unfinished, true);

            Assert.Null(TestHost.Find(complete.Url));
            Assert.False(File.Exists(complete.GetFilePath()));
            Assert.Same(unfinished, TestHost.Find(unfinished.Url));
            Assert.Equal(DownloadState.None, unfinished.State);
            TestHost.Core.RemoveDownload(unfinished);
        }

        [Fact]
        public void LookupsFindTheirEntries()
        {
            // A separate core rather than the singleton, so these entries don't reach the shared
            // list.
            Core.DownloadCore core = new Core.DownloadCore();
            string url = "http://127.0.0.1:1/lookup-entry.bin";
            string part = Path.Combine(TestHost.Incoming, "lookup-entry.bin.part");
            Directory.CreateDirectory(TestHost.Incoming);
            // A 10-byte part file is made first so the entry reports 10 received bytes.
            File.WriteAllBytes(part, new byte[10]);
            Downloader entry = TestHost.AddLoaded(core, url, DownloadState.Queued);
            TestHost.AddLoaded(core, "http://127.0.0.1:1/other.bin", DownloadState.Queued);

            // The pattern is anchored, so other.bin doesn't match.
            Assert.Equal(new[] { entry }, core.FindDownloadsByName("^lookup-").ToArray());
            // The hash key is the URL's string hash cast to uint.
            Assert.Same(entry, core.FindDownloadByHash((uint)url.GetHashCode()));
            Assert.Equal(10, entry.GetReceivedBytes());
            // The path is upper-cased, and the entry's count still drops to 0.
            core.RemovePartialFile(part.ToUpper());
            Assert.Equal(0, entry.GetReceivedBytes());
        }

        [Fact]
        public void InstalledCertificateCheckAcceptsChainErrors()
        {
            // Touching Core makes sure the singleton exists before the callback is read.
            Assert.NotNull(TestHost.Core);

            // The callback is called with a null sender, certificate and chain, and must still
            // return true for chain errors.
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }
    }
}
