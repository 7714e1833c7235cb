/*
 * Runs the plug-in and the hub as the program would. One test follows a download through the
 * shared list and its item. Two tests start the program in a separate application domain, so its
 * static singletons and config are fresh, and read the results back only as domain data values.
 * Others check that a download still decrypting blocks stopping and shutdown, that the shown speed
 * is in bytes per second, and that submitting a browser captcha closes its form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.LinkManager;
using BitDownloader.Model;
using Fenlelor.UI;
using Core;
using ServiceLocator;
using SystemChecks;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in as the hub starts it: the view-models, shutdown and captcha forms.
    /// </summary>
    public class HostTests
    {
        public HostTests()
        {
            TestHost.Ready();
        }

        /// <summary>
        /// A downloader that reports Downloading with a Decrypting message without running, used
        /// for the stop and captcha checks.
        /// </summary>
        private class DecryptingDownloader : Downloader
        {
            public DecryptingDownloader() : base(new LinkInfo { Link = "http://127.0.0.1:1/decrypting.bin" }, false)
            {
                State = DownloadState.Downloading;
                DownloadMsg = "Decrypting";
            }
        }

        [Fact]
        public void AddedDownloadIsListedSelectedUpdatedAndRemoved()
        {
            DownloadList list = ServiceHub.GetInstance().GetDownloadList();
            bool applyToAll = false;
            // The added download becomes the list's selected item, which is how the test finds its
            // item.
            TestHost.Plugin.TryStartDownload(new LinkInfo { Link = TestHost.Server.Add(5000) }, ref applyToAll, true);
            DownloadItemDirect item = list.SelectedItem;
            Assert.Same(item, list.FindItem(item.NativeDownloader.UID));

            TestHost.WaitFor(() => item.State == "Complete");
            // The 100 here comes from the Complete state in Update, not from the byte counts.
            Assert.Equal(100, item.Progress);

            TestHost.Core.RemoveDownload(item.NativeDownloader);
            Assert.Null(list.FindItem(item.UID));
        }

        [Fact]
        public void PendingShutdownEndsTheRunOnceNothingIsPending()
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A new domain means a new ServiceHub instance and a new config, so setting
            // ShutDownPending cannot leak into other tests.
            AppDomain program = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The config folder is moved to a folder of its own under the test home before
                // code in the new domain first reads it.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(TestHost.Home, "shutdown"));
                program.DoCallBack(RunProgramWithPendingShutdown);
                Assert.Equal(true, program.GetData("ended"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                AppDomain.Unload(program);
            }
        }

        private static void RunProgramWithPendingShutdown()
        {
            ServiceHub hub = ServiceHub.GetInstance();
            hub.AddService(new LinkManagerPlugin());
            TheConfig.Instance.ShutDownPending = true;
            // Run blocks on the hub's exit event in its own thread. RunMaintenance with a shutdown
            // pending must request the exit. Join waits at most 30 seconds, so a hang fails the
            // test instead of blocking it, and its true or false result is passed back.
            Thread run = new Thread(hub.Run);
            run.Start();
            hub.GetMainViewModel().RunMaintenance();
            AppDomain.CurrentDomain.SetData("ended", run.Join(30000));
        }

        [Fact]
        public void StartWithoutSitesDatabaseEndsAfterTellingTheUser()
        {
            string bin = Path.GetDirectoryName(typeof(ServiceHub).Assembly.Location);
            string copy = Path.Combine(TestHost.Home, "nodatabase");
            Directory.CreateDirectory(copy);
            // Copies every file of the build folder except the sites database, so the program
            // started from the copy finds no database.
            foreach (string file in Directory.GetFiles(bin))
            {
                if (Path.GetFileName(file) != "sigdb3.dfx")
                {
                    File.Copy(file, Path.Combine(copy, Path.GetFileName(file)), true);
                }
            }
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            // The new domain loads its assemblies from the copy.
            setup.ApplicationBase = copy;
            AppDomain program = AppDomain.CreateDomain("nodatabase", null, setup);
            try
            {
                program.DoCallBack(RunProgramWithoutSitesDatabase);
                Assert.Equal(true, program.GetData("ended"));
                Assert.Null(program.GetData("error"));
            }
            finally
            {
                AppDomain.Unload(program);
            }
        }

        private static void RunProgramWithoutSitesDatabase()
        {
            Thread user = new Thread(() =>
            {
                // Acts as the user: waits for the first form the program opens, then closes it on
                // that form's own thread through Invoke.
                while (Application.OpenForms.Count == 0)
                {
                    Thread.Sleep(100);
                }
                Form box = Application.OpenForms[0];
                box.Invoke(new MethodInvoker(box.Close));
            });
            // The thread runs in the background, so a form that never opens cannot keep the domain
            // alive.
            user.IsBackground = true;
            user.Start();
            Thread run = new Thread(() =>
            {
                try
                {
                    // Calls the program's entry point with no arguments. Any exception is stored
                    // as text, and the test expects that text to stay null.
                    typeof(ServiceHub).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                }
                catch (Exception error)
                {
                    AppDomain.CurrentDomain.SetData("error", error.ToString());
                }
            });
            run.Start();
            AppDomain.CurrentDomain.SetData("ended", run.Join(30000));
        }

        [Fact]
        public void DecryptingDownloadBlocksStoppingAndShutdown()
        {
            // Reaches the core's private download list by reflection, and adds and removes the
            // busy downloader under the list's own lock.
            List<Downloader> downloads = (List<Downloader>)typeof(DownloadCore).GetField("downloads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TestHost.Core);
            Downloader decrypting = new DecryptingDownloader();
            lock (downloads)
            {
                downloads.Add(decrypting);
            }
            try
            {
                Assert.False(TestHost.Plugin.CanStop());
                Assert.False(ShutdownGuard.GetInstance().CanShutdown());
                Assert.False(TestHost.Core.CheckShutdownReady());
            }
            finally
            {
                // The downloader is removed in finally so the shared core can stop again, and the
                // asserts after it confirm that it can.
                lock (downloads)
                {
                    downloads.Remove(decrypting);
                }
            }
            Assert.True(TestHost.Plugin.CanStop());
            Assert.True(TestHost.Plugin.CanExit());
        }

        [Fact]
        public void SpeedLoopShowsTheCoreSpeedInBytesPerSecond()
        {
            Downloader download = TestHost.Start(TestHost.Server.Add(150000, true));

            TestHost.WaitFor(() => ServiceHub.GetInstance().GetMainViewModel().DirectDownloadSpeed > 0);
            // Checks a range, not an exact value, because the speed is sampled while the file is
            // transferring.
            Assert.InRange(ServiceHub.GetInstance().GetMainViewModel().DirectDownloadSpeed, 5000, 200000);
            TestHost.WaitFor(() => download.State == DownloadState.Complete);
        }

        [Fact]
        public void SubmittedBrowserCaptchaClosesAndUnregisters()
        {
            Downloader download = new DecryptingDownloader();
            FormCaptchaBrowser form = new FormCaptchaBrowser();
            TestHost.Core.RegisterCaptchaForm(download, form);

            // Submitting must close the registered form with OK and drop its registration, leaving
            // no captchas counted.
            TestHost.Core.SubmitCaptcha(download);

            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(0, TestHost.Core.GetCaptchaCount());
        }
    }
}
