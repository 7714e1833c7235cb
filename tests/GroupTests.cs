/*
 * Checks list order through the plug-in. Moves must change the order written to the saved list.
 * Regrouping by hoster must put each host's downloads side by side while keeping their order
 * within a host. Removing completed downloads must leave the others. Each test adds finished
 * downloads to the shared core and removes them again afterwards, so the shared state stays as it
 * was.
 */
using System.Linq;
using BitDownloader.Model;
using ServiceLocator;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Order and groups, as the saved list shows them.
    /// </summary>
    public class GroupTests
    {
        public GroupTests()
        {
            TestHost.Ready();
        }

        private static Downloader[] AddComplete(params string[] hosts)
        {
            // Each host gets a one-byte file on the test server, and the download is added as
            // already complete.
            return hosts.Select(host => TestHost.AddLoaded(TestHost.Core, TestHost.Server.Add(1, false, host), DownloadState.Complete)).ToArray();
        }

        private static string[] SavedOrder(Downloader[] downloads)
        {
            // Filters the saved list down to this test's URLs while keeping the saved order, so
            // leftovers from other tests do not matter.
            return TestHost.SavedUrls().Where(url => downloads.Any(d => d.Url == url)).ToArray();
        }

        private static string[] Urls(params Downloader[] downloads)
        {
            return downloads.Select(d => d.Url).ToArray();
        }

        [Fact]
        public void MovesChangeTheSavedOrder()
        {
            Downloader[] d = AddComplete("127.0.0.1", "127.0.0.1", "127.0.0.1", "127.0.0.1");
            DownloadList list = ServiceHub.GetInstance().GetDownloadList();

            // Trace from A B C D: moving C to first gives C A B D, and C down gives A C B D. Then
            // A to last gives C B D A, and D up gives C D B A.
            TestHost.Plugin.MoveDownloadToFirst(list.FindItem(d[2].UID));
            Assert.Equal(Urls(d[2], d[0], d[1], d[3]), SavedOrder(d));
            TestHost.Plugin.MoveDownloadDown(list.FindItem(d[2].UID));
            Assert.Equal(Urls(d[0], d[2], d[1], d[3]), SavedOrder(d));
            TestHost.Plugin.MoveDownloadToLast(list.FindItem(d[0].UID));
            TestHost.Plugin.MoveDownloadUp(list.FindItem(d[3].UID));
            Assert.Equal(Urls(d[2], d[3], d[1], d[0]), SavedOrder(d));
            TestHost.Plugin.RemoveCompletedDownloads(true, false);
        }

        [Fact]
        public void RegroupingByHosterPutsEachHostTogether()
        {
            Downloader[] d = AddComplete("127.0.0.1", "localhost", "127.0.0.1", "localhost");
            try
            {
                TestHost.Core.RegroupDownloads(GroupBy.Hoster);

                string[] saved = SavedOrder(d);
                Assert.Equal(Urls(d[0], d[2]), saved.Where(url => url.Contains("127.0.0.1")).ToArray());
                Assert.Equal(Urls(d[1], d[3]), saved.Where(url => url.Contains("localhost")).ToArray());
                // Exactly one of the three adjacent pairs changes host, so the two hosts form two
                // unbroken blocks.
                Assert.Single(Enumerable.Range(1, 3), i => new System.Uri(saved[i]).Host != new System.Uri(saved[i - 1]).Host);
            }
            finally
            {
                TestHost.Core.RegroupDownloads(GroupBy.None);
                TestHost.Plugin.RemoveCompletedDownloads(true, false);
            }
        }

        [Fact]
        public void RemovingCompletedKeepsTheRest()
        {
            Downloader complete = AddComplete("127.0.0.1")[0];
            Downloader idle = TestHost.AddLoaded(TestHost.Core, TestHost.Server.Add(1), DownloadState.None);

            TestHost.Plugin.RemoveCompletedDownloads(true, false);

            Assert.Null(TestHost.Find(complete.Url));
            Assert.Same(idle, TestHost.Find(idle.Url));
            TestHost.Core.RemoveDownload(idle);
        }
    }
}
