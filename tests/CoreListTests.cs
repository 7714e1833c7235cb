/*
 * Checks saving and loading of the download list and the settings, using fresh cores and fresh
 * Config objects so that nothing comes from memory. An exported list must load back with every
 * field intact. A broken list file must load as empty while its text is kept in a backup. A saved
 * setting must be read by a new Config.
 */
using System;
using System.IO;
using System.Linq;
using Core;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The saved list and the settings, each on a core of its own, as a fresh start has.
    /// </summary>
    public class CoreListTests
    {
        public CoreListTests()
        {
            TestHost.Ready();
        }

        private static DownloadCore FreshCore()
        {
            DownloadCore core = new DownloadCore();
            // Each core gets its own ungrouped grouper, so its list order is the order in which
            // downloads were added.
            core.downloadGroups = new DownloadGrouper(GroupBy.None);
            return core;
        }

        [Fact]
        public void SavedListLoadsBackWithARunningDownloadQueued()
        {
            DownloadCore saving = FreshCore();
            bool applyToAll = false;
            LinkInfo link = new LinkInfo
            {
                Link = "http://127.0.0.1:1/file.bin", FileName = "name.bin", LoadedPath = "/tmp/folder", Size = 1234,
                Type = "Http", Password = "secret", PageUrl = "http://page", Priority = 4, Category = "films",
                UrlProtected = true, DownloadState = DownloadState.Downloading
            };
            saving.AddDownload(link, true, false, ref applyToAll);
            TestHost.AddLoaded(saving, "http://127.0.0.1:1/done.bin", DownloadState.Complete);
            string exported = Path.Combine(TestHost.Home, "exported.xml");
            saving.ExportLinkList(exported);

            Downloader[] loaded = FreshCore().LoadLinkListFile(exported).ToArray();

            Assert.Equal(2, loaded.Length);
            Downloader first = loaded[0];
            // The download saved while Downloading comes back Queued, while the complete one stays
            // Complete (checked below). All other fields round-trip as written.
            Assert.Equal(new object[] { link.Link, "name.bin", "/tmp/folder", 1234UL, "Http", "secret", "http://page", 4, "films", true, DownloadState.Queued },
                new object[] { first.Url, first.FileName, first.Incomingfolder, first.Size, first.GetSiteType(), first.Password, first.PageUrl, first.Priority, first.GetCategory(), first.UrlProtected, first.State });
            // The Http site type must restore the HTTP downloader class.
            Assert.Equal("DownloaderHttp", first.GetType().Name);
            Assert.Equal(DownloadState.Complete, loaded[1].State);
        }

        [Fact]
        public void CorruptListLoadsEmptyAndIsKeptAsBackup()
        {
            string config = TheConfig.Instance.Config.ConfigDirectory;
            string list = Path.Combine(config, "linkList.xml");
            // An unclosed document makes the parse fail.
            File.WriteAllText(list, "<FenlelorTasks><Tasks>");

            Assert.Empty(FreshCore().LoadLinkListFile(list));
            // The backup's name has a varying middle part, so the test finds it by pattern and
            // checks its content.
            Assert.Contains(Directory.GetFiles(config, "linkList.xml.*.backupload"), backup => File.ReadAllText(backup) == "<FenlelorTasks><Tasks>");
        }

        [Fact]
        public void SavedSettingIsReadOnAFreshLoad()
        {
            TheConfig.Instance.Config.SetProperty("Category", "music");
            TheConfig.Instance.Config.SaveProperties();

            Assert.Equal("music", new Config().GetString("Category"));
            // Retries is never set in these tests, so 3 must come from the default settings file
            // beside the test binaries.
            Assert.Equal(3, new Config().GetInt("Retries"));
        }

        [Fact]
        public void TermsRuleNeedsNoTermsOrAcceptance()
        {
            // A site without terms needs no acceptance. A site with terms needs a true TOS_
            // setting under its name, which is set here in memory only.
            Assert.True(Utils.AreTermsAccepted("NoTerms", null));
            Assert.False(Utils.AreTermsAccepted("WithTerms", "http://terms"));
            TheConfig.Instance.Config.SetProperty("TOS_WithTerms", true);
            Assert.True(Utils.AreTermsAccepted("WithTerms", "http://terms"));
        }
    }
}
