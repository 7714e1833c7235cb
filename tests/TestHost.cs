/*
 * Starts the program once for the whole test run and gives the tests shared helpers. The static
 * constructor checks that HOME points at the test home, wipes the app's config folder there,
 * starts a loopback FileServer and registers the link-manager plug-in, so every test works against
 * the same core singleton, config and server. Tests start links through the plug-in, poll with
 * WaitFor until a state is reached, and compare the saved files with the bytes the server holds.
 * FileServer keeps its files in memory and records every Range header it receives, so tests can
 * check resumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.LinkManager;
using GalaSoft.MvvmLight.Messaging;
using Core;
using ServiceLocator;
using Torvobex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program as Main joins it, started once in the tests' own home (test.runsettings),
    /// with a local web server.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Read once; the constructor refuses to run unless it ends with the test home's suffix,
        /// because the config folder under it is deleted next.
        /// </summary>
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly FileServer Server;
        public static readonly LinkManagerPlugin Plugin;

        static TestHost()
        {
            if (!Home.EndsWith("fenlelor-tests"))
            {
                throw new InvalidOperationException("Run the tests with test.runsettings");
            }
            // Deleting the app's config folder before anything reads it makes every run begin with
            // default settings and an empty link list.
            string config = Path.Combine(Home, ".config", AppIdentity.GetAppName());
            if (Directory.Exists(config))
            {
                Directory.Delete(config, true);
            }
            Server = new FileServer();
            Plugin = new LinkManagerPlugin();
            ServiceHub.GetInstance().AddService(Plugin);
        }

        /// <summary>
        /// Makes sure the program is started.
        /// </summary>
        public static void Ready()
        {
        }

        /// <summary>
        /// Always the core singleton, fetched on each use rather than cached.
        /// </summary>
        public static DownloadCore Core { get { return DownloadCore.GetInstance(); } }

        /// <summary>
        /// Read from config on every call, so a changed IncomingFolder setting is seen at once.
        /// </summary>
        public static string Incoming { get { return TheConfig.Instance.Config.GetString("IncomingFolder"); } }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out, then asserts it one
        /// last time, so a condition met only at the deadline still passes and a timeout fails the
        /// test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public static Downloader Find(string url)
        {
            // The first download in any group whose Url matches exactly, or null when none does.
            return Core.downloadGroups.GetAllDownloads().FirstOrDefault(d => d.Url == url);
        }

        public static Downloader Start(string url)
        {
            bool applyToAll = false;
            // The plug-in must accept the link; applyToAll is passed by reference and not read
            // afterwards.
            Assert.True(Plugin.TryStartDownload(new LinkInfo { Link = url }, ref applyToAll));
            // Looked up by URL after the start, so this is null if the core did not register the
            // entry.
            return Find(url);
        }

        public static Downloader StartAndFinish(string url)
        {
            Downloader download = Start(url);
            // Waits up to WaitFor's default of 30 seconds.
            WaitFor(() => download.State == DownloadState.Complete);
            return download;
        }

        /// <summary>
        /// An entry added as the list loader adds it: no transfer starts unless it is Queued.
        /// </summary>
        public static Downloader AddLoaded(DownloadCore core, string url, DownloadState state)
        {
            bool applyToAll = false;
            return core.AddDownload(new LinkInfo { Link = url, DownloadState = state }, true, false, ref applyToAll);
        }

        /// <summary>
        /// Runs the detection and gives the links it sent, once it says it finished.
        /// </summary>
        public static List<LinkInfo> Detect(Action detection)
        {
            // A fresh recipient object ties both handlers to this call, so the Unregister in
            // finally removes exactly them, even when the wait fails.
            object recipient = new object();
            List<LinkInfo> links = new List<LinkInfo>();
            ManualResetEvent finished = new ManualResetEvent(false);
            // Additions are locked so that concurrent senders cannot corrupt the list.
            Messenger.Default.Register<NotificationMessage<LinkInfo>>(recipient, m => { lock (links) links.Add(m.Content); }, true);
            // Only the LinkDetectionFinished notification releases the wait; other plain
            // notifications are ignored.
            Messenger.Default.Register<NotificationMessage>(recipient, m => { if (m.Notification == "LinkDetectionFinished") finished.Set(); }, true);
            try
            {
                detection();
                // Fails after 30 s without the finished notice; otherwise the list holds what
                // arrived up to then.
                Assert.True(finished.WaitOne(30000));
                return links;
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
            }
        }

        public static string[] SavedUrls()
        {
            Core.SaveLinkList();
            return File.ReadAllLines(Path.Combine(TheConfig.Instance.Config.ConfigDirectory, "linkList.xml"))
                .Where(line => line.Contains("Url=")).Select(line => line.Split('"')[1]).ToArray();
        }
    }

    /// <summary>
    /// Serves random files on 127.0.0.1 and localhost, with ranges. A file whose name starts
    /// with "slow" trickles at about 40 kB/s and answers a HEAD late.
    /// </summary>
    internal class FileServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        public readonly int Port;
        /// <summary>
        /// Each entry is the file name, a space and the raw Range header, e.g. "fileab12.bin
        /// bytes=30000-", added under a lock from pool threads.
        /// </summary>
        public readonly List<string> Ranges = new List<string>();

        public FileServer()
        {
            // Binding a loopback listener to port 0 lets the OS pick a free port, which is
            // released again for HttpListener to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Both host names are registered, since Add can hand out URLs with either.
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Start();
            // Each request goes to the thread pool so a slow transfer never blocks other requests;
            // the background flag keeps this endless loop from holding the process open.
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public string Add(int size, bool slow = false, string host = "127.0.0.1")
        {
            // The slow prefix is what Serve checks to throttle; ten hex digits of a new GUID keep
            // names unique across tests.
            string name = (slow ? "slow" : "file") + Guid.NewGuid().ToString("N").Substring(0, 10) + ".bin";
            byte[] data = new byte[size];
            // Seeding with the size makes the content reproducible: two files of the same size get
            // identical bytes.
            new Random(size).NextBytes(data);
            lock (files)
            {
                files[name] = data;
            }
            return "http://" + host + ":" + Port + "/" + name;
        }

        public byte[] Content(string url)
        {
            lock (files)
            {
                // Looks up by the URL's file name only, so host and port don't matter; an unknown
                // name throws.
                return files[Path.GetFileName(new Uri(url).AbsolutePath)];
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string name = context.Request.Url.AbsolutePath.TrimStart('/');
                bool slow = name.StartsWith("slow");
                byte[] data;
                lock (files)
                {
                    files.TryGetValue(name, out data);
                }
                if (data == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                if (slow)
                {
                    // The 200 ms pause comes before any header is sent, so a HEAD on a slow file
                    // also answers late.
                    Thread.Sleep(200);
                }
                int offset = 0;
                string range = context.Request.Headers["Range"];
                if (range != null)
                {
                    lock (Ranges)
                    {
                        Ranges.Add(name + " " + range);
                    }
                    // Only the open-ended bytes=N- form is parsed: bytes=30000- gives offset
                    // 30000, status 206 and, for a 100000-byte file, a length of 70000.
                    offset = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    context.Response.StatusCode = 206;
                }
                context.Response.ContentLength64 = data.Length - offset;
                // A HEAD gets the length but no body.
                if (context.Request.HttpMethod != "HEAD")
                {
                    // Writes 4096-byte chunks; with 100 ms sleeps a slow file runs at about 40
                    // kB/s, so 120000 bytes take about 3 s.
                    for (int i = offset; i < data.Length; i += 4096)
                    {
                        context.Response.OutputStream.Write(data, i, Math.Min(4096, data.Length - i));
                        if (slow)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }
    }
}
