/*
 * Checks the sites database through the plug-in. Detection in plain text must report only the
 * links the server serves, fill in their name, size and type, and start downloads only when
 * auto-start is set. Container imports must mark their links as protected. PreDetect must spot
 * text with a link, the site list must hold the web links site, and cancelling must end a
 * detection early.
 */
using System;
using System.IO;
using System.Linq;
using DownloadLib;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sites database: link detection, containers and the list of sites.
    /// </summary>
    public class SiteTests
    {
        public SiteTests()
        {
            TestHost.Ready();
        }

        [Fact]
        public void BuildDateWithoutZoneIsReadAsUtc()
        {
            // A build date without a zone must be read as UTC, so converting it to UTC gives back
            // the same fields.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), new BuildDateAttribute("2020-01-02 03:04:05").BuildDate.ToUniversalTime());
        }

        [Fact]
        public void DetectedLinksAreDownloadedOnlyWithAutoStart()
        {
            string first = TestHost.Server.Add(3000);
            string second = TestHost.Server.Add(4000);
            // The third link has its path changed so the server has no file for it, and the test
            // expects it to be left out.
            string text = "see " + first + " and\n" + second + " or " + TestHost.Server.Add(1).Replace("file", "gone");

            LinkInfo[] found = TestHost.Detect(() => TestHost.Plugin.DetectLinks(text, false, false)).ToArray();
            Assert.Equal(new[] { first, second }, found.Select(link => link.Link).ToArray());
            Assert.Equal(new object[] { Path.GetFileName(first), 3000UL, "Http", false }, new object[] { found[0].FileName, found[0].Size, found[0].Type, found[0].UrlProtected });
            // Without auto-start, detection only reports links and adds no download.
            Assert.Null(TestHost.Find(first));

            TestHost.Detect(() => TestHost.Plugin.DetectLinks(text, false, true));
            foreach (string url in new[] { first, second })
            {
                TestHost.WaitFor(() => TestHost.Find(url) != null && TestHost.Find(url).State == DownloadState.Complete);
                // Each file on disk must match the bytes the server holds for its URL.
                Assert.Equal(TestHost.Server.Content(url), File.ReadAllBytes(TestHost.Find(url).GetFilePath()));
            }
        }

        [Fact]
        public void ContainerLinksAreDownloadedAsProtected()
        {
            string first = TestHost.Server.Add(2000);
            string second = TestHost.Server.Add(2500);
            string container = Path.Combine(TestHost.Home, "links.txt");
            // The empty line between the links must be skipped.
            File.WriteAllLines(container, new[] { first, "", second });

            TestHost.Detect(() => TestHost.Plugin.ImportContainer(container));

            foreach (string url in new[] { first, second })
            {
                TestHost.WaitFor(() => TestHost.Find(url) != null && TestHost.Find(url).State == DownloadState.Complete);
                Assert.True(TestHost.Find(url).UrlProtected);
            }
        }

        [Fact]
        public void PreDetectTellsTextWithALink()
        {
            Assert.True(TestHost.Plugin.PreDetect("get ftp://example.org/a.zip now"));
            // A link with a full scheme counts, while the bare word http does not.
            Assert.False(TestHost.Plugin.PreDetect("no link in http here"));
        }

        [Fact]
        public void SiteNamesListTheWebLinkSite()
        {
            // The keys are display names, and each maps to a pair whose key is the site type, Http
            // here.
            Assert.Equal(new[] { "Web links (http, https)" }, TestHost.Plugin.GetSiteNames(false, false).Keys.ToArray());
            Assert.Equal("Http", TestHost.Plugin.GetSiteNames(false, false)["Web links (http, https)"].Key);
        }

        [Fact]
        public void CancelledDetectionEndsEarly()
        {
            // Thirty links give detection enough work that it is still running when cancelled half
            // a second later.
            string text = string.Join(" ", Enumerable.Range(0, 30).Select(i => TestHost.Server.Add(10, true)));

            LinkInfo[] found = TestHost.Detect(() =>
            {
                TestHost.Plugin.DetectLinks(text, false, false);
                System.Threading.Thread.Sleep(500);
                TestHost.Plugin.CancelLinkDetection();
            }).ToArray();

            // At most ten of the thirty may be reported, which shows the run stopped well before
            // the end.
            Assert.InRange(found.Length, 0, 10);
        }
    }
}
