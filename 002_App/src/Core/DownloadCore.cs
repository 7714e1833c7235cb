/*
 * Keeps the program's list of download entries, schedules them on a background thread and saves
 * them as XML in the config directory. Site-specific downloaders come from an assembly that is
 * loaded from a file at construction and instantiated by reflection. AddDownload asks that
 * assembly for a downloader for each link and falls back to a generic one. It refuses repeated
 * URLs and settles same-path conflicts and existing files through the LinkChecking event. The
 * expected order of calls is construction, then StartDownloads (which loads the saved list, builds
 * the groups and starts the scheduler), then StopDownloads (which ends the loop and saves). The
 * downloads list is also the lock shared by the counters, the scheduler and the save path. Entries
 * that target the same file are held back while another one is past the queue, can mirror each
 * other's progress, and can be marked completed together.
 */
using System;
using Torvobex;
using System.Net;
using System.Reflection;
using System.IO;
using Fenlelor.UI;
using System.Windows.Forms;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Core
{
    /// <summary>
    /// One shared instance is created through the static field and handed out by GetInstance.
    /// CheckShutdownReady and RegroupDownloads reach state through that static field rather than
    /// through this.
    /// </summary>
    class DownloadCore
    {
        /// <summary>
        /// Built by the static field initializer, so the constructor runs no later than the first
        /// read of this field. That includes the assembly loading and any error dialog it shows.
        /// </summary>
        static DownloadCore instance = new DownloadCore();

        public static DownloadCore GetInstance() { return instance; }

        /// <summary>
        /// The signature matches RemoteCertificateValidationCallback so the constructor can wrap
        /// it. None of the sender, certificate, chain or errors arguments is read.
        /// </summary>
        public static bool AcceptAnyCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return true; }

        /// <summary>
        /// Set by LoadSitesAssemblyFile. It stays null if every load attempt fails. In that case
        /// DownloadSites is never created, LoadUnrestrictSites leaves UnrestrictSites null and
        /// GetSiteNames returns an empty set.
        /// </summary>
        private Assembly sitesAssembly = null;

        public event System.EventHandler Changed;

        /// <summary>
        /// Raised by AddDownload on the calling thread after the entry is in the list, and before
        /// it is grouped or saved.
        /// </summary>
        public event CoreEvents.DownloaderEventHandler DownloadAdded;

        /// <summary>
        /// Raised through RaiseDownloadUpdated, on whichever thread calls it.
        /// </summary>
        public event CoreEvents.DownloaderEventHandler DownloadUpdated;

        /// <summary>
        /// Raised by RemoveDownload after the entry has left both the list and the groups.
        /// </summary>
        public event CoreEvents.DownloaderEventHandler DownloadRemoved;

        public event CaptchaCallbacks.CaptchaHandler SessionStarted;

        public event CaptchaCallbacks.CaptchaHandler SessionStopped;

        /// <summary>
        /// Consulted by AddDownload when a link conflicts with something. The second argument says
        /// which: false for another unfinished entry with the same target path, true for a file
        /// already on disk. The four out flags are read differently in the two cases. With no
        /// handler attached, either conflict refuses the link.
        /// </summary>
        public event LinkCallbacks.LinkCompletedHandler LinkChecking;

        /// <summary>
        /// Raised by CheckShutdownReady once nothing is pending and the shutdown guard agrees.
        /// </summary>
        public event Callbacks.SimpleCallback ShutdownRequested;

        /// <summary>
        /// Assigned by LoadSitesAssemblyFile before it tries the load, so it is set even when the
        /// load throws. It is 0 before any attempt.
        /// </summary>
        public ushort GetSigVersion() { return sigVersion; }

        /// <summary>
        /// Only RemoveDownload reads this flag. AddDownload, StopDownloads and ExportLinkList save
        /// regardless of it.
        /// </summary>
        public bool GetSuspendSave() { return suspendSave; }

        public void SetSuspendSave(bool value) { suspendSave = value; }

        /// <summary>
        /// Null unless ClicknLoad was enabled when StartDownloads ran, or was later turned on
        /// through RefreshSettings.
        /// </summary>
        public ClicknLoadService GetClicknLoad() { return clicknLoad; }

        /// <summary>
        /// Returns the live dictionary, not a copy. Nothing in this class locks it.
        /// </summary>
        public Dictionary<Downloader, System.Windows.Forms.Form> GetCaptchaForms() { return captchaForms; }

        public int GetCaptchaCount() { return captchaForms.Count; }

        /// <summary>
        /// Values from the last recompute in GetCurrentSpeed. They stay 0 until that first runs and
        /// go stale between calls.
        /// </summary>
        public ulong Downloaded { get { return downloadedBytes; } }

        public ulong Total { get { return totalBytes; } }

        /// <summary>
        /// Turns true as soon as StopDownloads raises the stop flag, before the scheduler thread
        /// has actually left its loop.
        /// </summary>
        public bool IsFinished()
        {
            return stopRequested || workerStopped;
        }

        /// <summary>
        /// Null until StartDownloads creates it. Each call to StartDownloads replaces it.
        /// </summary>
        public PluginHost Plugins
        {
            get { return plugins; }
        }

        /// <summary>
        /// Set by StopDownloads. The scheduler checks it every 100 ms, and StopDownloads returns
        /// early when it is already set.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Set by the scheduler thread as its very last step. StopDownloads polls it while waiting
        /// for the loop to end.
        /// </summary>
        private bool workerStopped;
        /// <summary>
        /// Cache for GetCurrentSpeed. MinValue makes the first call recompute at once.
        /// </summary>
        private double currentSpeed = 0;
        private DateTime lastSpeedUpdate = System.DateTime.MinValue;
        /// <summary>
        /// Both sums are rebuilt from zero on each recompute in GetCurrentSpeed, under the list
        /// lock.
        /// </summary>
        private ulong totalBytes = 0;
        private ulong downloadedBytes = 0;

        private UInt16 sigVersion = 0;

        /// <summary>
        /// Raised while SaveLinkList writes. Another caller of SaveLinkList polls it for up to 20
        /// seconds before writing anyway.
        /// </summary>
        private bool saving = false;

        private bool suspendSave;

        /// <summary>
        /// The master list of entries, and also the lock object. Most methods here either scan it
        /// under lock(downloads) or copy it under that lock and then call into the entries from the
        /// copy.
        /// </summary>
        private List<Downloader> downloads = new List<Downloader>();

        /// <summary>
        /// Runs SchedulerLoop. It is created anew by each StartDownloads.
        /// </summary>
        private Thread workerThread;

        /// <summary>
        /// Created by reflection in the constructor. It is null if the sites assembly or its type
        /// could not be loaded. AddDownload and StopDownloads call into it directly.
        /// </summary>
        public IDownloadSites DownloadSites = null;
        /// <summary>
        /// Set by LoadUnrestrictSites during StartDownloads. It is null when the sites assembly has
        /// no unrestrict type.
        /// </summary>
        public IUnrestrictSites UnrestrictSites = null;

        private ClicknLoadService clicknLoad = null;

        /// <summary>
        /// Null until CreateGroups runs from LoadDefaultLinkList. AddDownload skips grouping while
        /// it is null. StopDownloads, RemoveDownload and SaveLinkList all read from it.
        /// </summary>
        public DownloadGrouper downloadGroups;

        /// <summary>
        /// Recomputes at most once every 1.2 s; inside that window it returns the cached speed and
        /// leaves Downloaded and Total as they were. A recompute walks every entry under the lock.
        /// Each Size goes into the total. Complete entries add their Size and the others their
        /// received bytes to the downloaded figure. GetSpeed is summed over Downloading entries
        /// only. Example: a complete 100-byte entry plus a downloading one with 40 of 200 bytes at
        /// speed 5 gives Total 300, Downloaded 140 and speed 5.
        /// </summary>
        public double GetCurrentSpeed()
        {
            if ((DateTime.UtcNow - lastSpeedUpdate).TotalMilliseconds >= 1200)
            {
                // The timestamp is taken before the scan, so the 1.2 s window counts from the
                // start of the last recompute.
                lastSpeedUpdate = System.DateTime.UtcNow;
                double speed = 0;
                lock (downloads)
                {
                    totalBytes = 0;
                    downloadedBytes = 0;
                    foreach (Downloader download in downloads)
                    {
                        totalBytes += download.Size;
                        if (download.State == DownloadState.Complete)
                        {
                            downloadedBytes += download.Size;
                        }
                        else
                        {
                            downloadedBytes += (ulong)download.GetReceivedBytes();
                        }
                        if (download.State == DownloadState.Downloading)
                        {
                            speed += download.GetSpeed();
                        }
                    }
                }
                currentSpeed = speed;
            }
            return currentSpeed;
        }

        /// <summary>
        /// Maps an entry to the captcha window open for it. There is at most one form per entry,
        /// because RegisterCaptchaForm overwrites.
        /// </summary>
        private Dictionary<Downloader, Form> captchaForms;

        /// <summary>
        /// Sets process-wide networking defaults, then loads the sites assembly and creates the
        /// site registry from it. A failed load leaves DownloadSites null instead of throwing; the
        /// loader may show an error dialog and ask the application to exit. If the assembly loads
        /// but lacks the registry type, DownloadSites is also left null.
        /// </summary>
        public DownloadCore()
        {
            // Raises the per-host limit on simultaneous HTTP connections for the whole process, so
            // many parallel transfers to one host are not held to the lower default.
            ServicePointManager.DefaultConnectionLimit = 300;
            // Process-wide callback. It accepts every certificate.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAnyCertificate);

            suspendSave = false;
            saving = false;
            workerStopped = false;
            sigVersion = 0;
            
            lastSpeedUpdate = System.DateTime.MinValue;
            downloads = new List<Downloader>();
            captchaForms = new Dictionary<Downloader, Form>();

            LoadSitesAssembly();
            // Only null here after all three load attempts failed and the error dialog was shown.
            if (sitesAssembly == null)
            {
                return;
            }

            // The type is looked up by full name. CreateInstance returns null when the assembly
            // has no such type, and the cast throws if the object does not implement
            // IDownloadSites.
            object sites = sitesAssembly.CreateInstance("DownloadLib.DownloadSites");
            if (sites != null)
            {
                DownloadSites = (IDownloadSites)sites;
            }
        }

        /// <summary>
        /// Loads the sites assembly from a fixed file name.
        /// </summary>
        private void LoadSitesAssemblyFile(bool retry)
        {
            sigVersion = BitConverter.ToUInt16(new byte[] { 185, 0 }, 0);
            // GetExecutingAssembly is this assembly, so the file must sit beside it, not in the
            // working directory.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sigdb3.dfx");
            // LoadFile throws if the file is missing or is not a valid assembly. LoadSitesAssembly
            // catches that and tries again.
            sitesAssembly = Assembly.LoadFile(path);
        }

        /// <summary>
        /// Tries the load up to three times: once, again after a 1.5 s pause, then a third time.
        /// Only a success on the third attempt deletes sigdb3.bin from the config directory, and
        /// any error from that delete is ignored. If all three attempts fail, the user sees an
        /// error dialog and Application.Exit is called.
        /// </summary>
        private void LoadSitesAssembly()
        {
            try
            {
                LoadSitesAssemblyFile(false);
            }
            catch
            {

                Thread.Sleep(1500);
                try
                {
                    LoadSitesAssemblyFile(false);
                }
                catch
                {
                    try
                    {
                        LoadSitesAssemblyFile(true);
                        
                        try
                        {
                            System.IO.File.Delete(System.IO.Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "sigdb3.bin"));
                        }
                        catch { }
                    }
                    catch
                    {
                        System.Windows.Forms.MessageBox.Show("The web sites database could not be loaded, please restart the application and if the problem persists reinstall it", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        // Application.Exit returns to this code rather than ending the process at
                        // once. Construction therefore continues with sitesAssembly null, and the
                        // constructor stops at its null check.
                        System.Windows.Forms.Application.Exit();
                    }
                }

            }
        }

        /// <summary>
        /// Rebuilds UnrestrictSites from the sites assembly. The field is cleared first, so with no
        /// such type it ends up null. Any exception is swallowed. A null sitesAssembly leaves the
        /// field null, while a throw from LoadUnrestrictors leaves the newly created instance
        /// assigned.
        /// </summary>
        private void LoadUnrestrictSites()
        {
            try
            {
                UnrestrictSites = null;
                if (sitesAssembly.GetType("DownloadLib.UnrestrictSites") != null)
                {
                    object unrestrictor = sitesAssembly.CreateInstance("DownloadLib.UnrestrictSites");
                    UnrestrictSites = (IUnrestrictSites)unrestrictor;
                    UnrestrictSites.LoadUnrestrictors();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates a downloader for one link and adds it to the list, or returns null if the link
        /// is refused. Unless loading or skipChecks is set, two conflicts are checked and settled
        /// through LinkChecking: another unfinished entry with the same target path, and an
        /// existing file on disk. Settling a conflict may recurse with changed flags. applyToAll is
        /// passed by reference, so a choice made for one link carries over to later links of the
        /// same batch.
        /// </summary>
        public Downloader AddDownload(LinkInfo link, bool loading, bool skipChecks, ref bool applyToAll)
        {
            Downloader downloader;

            // This check runs even in loading mode, so a list file naming the same URL twice
            // yields one entry. The comparison is exact and case-sensitive.
            foreach (Downloader existingLink in downloads)
            {
                if (existingLink.Url == link.Link)
                {
                    // The translation may or may not contain a {0} placeholder. Without one, the
                    // name is appended after a space; with one, DoLogCode receives the name as an
                    // argument. The name is the file name if set, otherwise the link.
                    string s = Translations.GetInstance()["ALREADYDOWN"];
                    if (!s.Contains("{0}"))
                    {
                        Torvobex.Log.Instance.DoLog(Log.LogImportance.Status, s + " " + ((link.FileName != null && link.FileName.Length > 0) ? link.FileName : link.Link));
                    }
                    else
                    {
                        Torvobex.Log.Instance.DoLogCode(Log.LogImportance.Status, s, (link.FileName != null && link.FileName.Length > 0) ? link.FileName : link.Link);
                    }
                    return null;
                }
            }

            try
            {
                string folder;
                // A saved entry keeps the folder it was loaded with; new links go to the
                // configured incoming folder.
                if ((link.LoadedPath != null) && (link.LoadedPath.Length > 0))
                {
                    folder = link.LoadedPath;
                }
                else
                {
                    folder = Torvobex.TheConfig.Instance.Config.GetString("IncomingFolder");
                }
                // Both the path-conflict test and the file-exists test sit inside this block, so a
                // single skipChecks = true call bypasses both.
                if (!loading && !skipChecks)
                {
                    Downloader existing = null;
                    foreach (Downloader candidate in downloads)
                    {
                        // Paths are compared after ToLower, so C:\A.zip and c:\a.ZIP conflict.
                        // Complete entries never conflict here, so re-adding a finished file is
                        // caught only by the file-exists test below.
                        if (((candidate.State != DownloadState.Complete) && (candidate.GetFilePath().ToLower() == Path.Combine(folder, link.FileName).ToLower())))
                        {
                            existing = candidate;
                            break;
                        }
                    }
                    if (existing != null)
                    {


                        // Once apply-to-all was chosen for this batch, the link is re-added with
                        // skipChecks true. That also skips the file-exists test.
                        if (applyToAll)
                        {

                            return AddDownload(link, loading, true, ref applyToAll);

                        }
                        // Without a handler there is no one to decide, so the link is refused.
                        if (LinkChecking != null)
                        {

                            bool cancel;
                            bool cancelOther;
                            bool interchangeable;
                            bool allInterchangeable;
                            // Second argument false means a conflict with a listed download. The
                            // handler fills the cancel, cancel-other, interchangeable and
                            // all-interchangeable flags through out parameters.
                            LinkChecking.Invoke(link, false, out cancel, out cancelOther, out interchangeable, out allInterchangeable);



                            // cancel takes precedence over the other three flags.
                            if (cancel)
                            {
                                return null;
                            }
                            if (cancelOther)
                            {
                                // The listed entry is stopped and stays listed. Control then falls
                                // through to the file-exists check and, if it passes, to creating
                                // the new downloader.
                                existing.Cancel();

                            }
                            else
                            {
                                // Neither cancel nor cancel-other was chosen, so the link is
                                // retried with skipChecks set to interchangeable. If that is true,
                                // the link is added beside the existing entry with no further
                                // checks. If false, the same conflict is found again and the
                                // handler is asked again. allInterchangeable can only turn
                                // applyToAll on, never off.
                                applyToAll = applyToAll || allInterchangeable;
                                return AddDownload(link, loading, interchangeable, ref applyToAll);

                            }

                        }
                        else
                        {
                            return null;
                        }


                    }
                    // Reached for a new link with no path conflict, or after the conflicting entry
                    // was cancelled. Path.Combine throws on a null FileName, and the empty catch
                    // below then lets creation go ahead.
                    if (File.Exists(Path.Combine(folder, link.FileName)))
                    {
                        if (LinkChecking != null)
                        {


                            bool cancelFile;
                            bool overwriteFile;
                            bool skipFileCheck;
                            bool rememberFileChoice;
                            // Here the first two flags are read as cancel and overwrite.
                            LinkChecking.Invoke(link, true, out cancelFile, out overwriteFile, out skipFileCheck, out rememberFileChoice);
                            if (cancelFile)
                            {
                                return null;
                            }
                            // Without overwrite, the call repeats with the same arguments, so the
                            // file check and the prompt run again. That repeats until the handler
                            // cancels, chooses overwrite, or the file no longer exists.
                            if (!overwriteFile)
                            {
                                return AddDownload(link, loading, skipChecks, ref applyToAll);
                            }

                        }
                        else
                        {
                            return null;
                        }

                    }
                }
            }
            catch
            {
            }


            // Every link that got past the checks arrives here, including after a swallowed
            // exception. The site registry picks a site-specific downloader, and
            // FallbackDownloader takes links the registry returns null for.
            downloader = DownloadSites.GetDownloaderFor(link, loading);
            if (downloader == null)
            {
                downloader = new FallbackDownloader(link, loading);
            }
            if (downloader != null)
            {
                string tosLink = downloader.GetTOSLink();
                // The site's terms must be accepted before the entry is kept. Otherwise the
                // created downloader is dropped and null returned.
                if (Torvobex.Utils.AreTermsAccepted(downloader.GetSiteType(), tosLink))
                {

                    if ((link != null) && (downloader != null))
                    {
                        lock (downloads)
                        {
                            // Added under the lock because the scheduler and the counters read the
                            // list from other threads.
                            downloads.Add(downloader);
                        }
                        // Listeners run synchronously, before grouping and saving.
                        if (DownloadAdded != null)
                        {
                            DownloadAdded(downloader);
                        }
                        // During the first load this is still null; CreateGroups later groups the
                        // whole loaded list at once.
                        if (downloadGroups != null)
                        {
                            downloadGroups.Add(downloader);
                        }
                        // In loading mode no save happens, so reading a list file does not rewrite
                        // the file once per entry.
                        if (!loading)
                        {
                            SaveLinkList();
                        }
                    }

                    return downloader;
                }
                return null;
            }
            return null;
        }

        private PluginHost plugins = null;

        /// <summary>
        /// Brings the core up in a fixed order. Stop flags are cleared first, because the loop
        /// exits as soon as stopRequested is true. The saved list is loaded and the groups built
        /// before the scheduler thread starts. As a result, the first scheduler pass sees the
        /// restored entries, and SaveLinkList finds downloadGroups already set.
        /// </summary>
        public void StartDownloads()
        {

            plugins = new PluginHost();

            stopRequested = false;
            workerStopped = false;

            // Needs sitesAssembly. If that is null, the error is swallowed and UnrestrictSites
            // stays null.
            LoadUnrestrictSites();

            Torvobex.Utils.CreateFolders();
            

            LoadDefaultLinkList();

            // A foreground thread by default, so it keeps running until StopDownloads sets
            // stopRequested and the loop exits.
            workerThread = new Thread(SchedulerLoop);
            workerThread.Name = "Kernel";
            workerThread.Start();

            // ClicknLoad starts only if enabled in the config; RefreshSettings can start or stop
            // it later.
            if (Torvobex.TheConfig.Instance.Config.GetBool("ClicknLoadEnabled"))
            {
                clicknLoad = new ClicknLoadService();
              
                clicknLoad.Start();

            }

        }

      
        /// <summary>
        /// ClicknLoad is stopped on every call, but the rest runs only once, since a second call
        /// returns at the stopRequested check. It cancels any site search, raises the stop flag and
        /// polls workerStopped every 100 ms for up to 180 polls, about 18 s. It then saves the list
        /// whatever state the loop is in, and stops each entry known to the groups.
        /// </summary>
        public void StopDownloads()
        {

            if (clicknLoad != null)
            {
                clicknLoad.Stop();
            }

            if (stopRequested)
            {
                return;
            }

            DownloadSites.CancelSearch();


            stopRequested = true;
            int waits = 0;
            while (!workerStopped)
            {
                Thread.Sleep(100);
                waits++;
                if (waits == 180)
                    break;
            }
            // Saved before the entries are stopped, so the file holds the states as they were
            // while running.
            SaveLinkList();

            foreach (Downloader download in downloadGroups.GetAllDownloads())
            {
                download.Stop();
            }
        }

        #region ClicknLoad management
        /// <summary>
        /// Requires clicknLoad to exist. That holds only after StartDownloads or RefreshSettings
        /// created it with the setting on; after RefreshSettings turns the setting off, the field
        /// is null.
        /// </summary>
        public void StartClicknLoad()
        {
            clicknLoad.Start();
        }

        /// <summary>
        /// Same precondition as StartClicknLoad. Stopping here does not clear the field, so
        /// GetClicknLoad still returns the service.
        /// </summary>
        public void StopClicknLoad()
        {
            clicknLoad.Stop();
        }


        #endregion

        /// <summary>
        /// Brings ClicknLoad in line with the current setting. The service is created and started
        /// when the setting is on and it is absent, stopped and dropped when the setting is off and
        /// it is present, and left alone otherwise. Unrestrictors are reloaded on every call when
        /// present.
        /// </summary>
        public void RefreshSettings()
        {
            bool clicknLoadEnabled = Torvobex.TheConfig.Instance.Config.GetBool("ClicknLoadEnabled");
            if (clicknLoadEnabled && clicknLoad == null)
            {
                clicknLoad = new ClicknLoadService();
                clicknLoad.Start();
            }
            if (!clicknLoadEnabled && clicknLoad != null)
            {
                clicknLoad.Stop();
                clicknLoad = null;
            }
            if (UnrestrictSites != null)
            {
                UnrestrictSites.LoadUnrestrictors();
            }
        }
      
        /// <summary>
        /// True if any entry is Waiting. Null entries are skipped, and an exception during the scan
        /// answers false.
        /// </summary>
        public bool HasWaitingDownloads()
        {
            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {
                        if (download != null)
                        {
                            if (download.State == DownloadState.Waiting)
                                return true;
                        }
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Counts entries that hold a slot: Downloading, Waiting or GettingLink. Queued and failed
        /// entries do not count. If the scan throws, the full list size is returned. Compared with
        /// ConcurrentDownloads in the scheduler, that fallback leans toward treating the limit as
        /// reached.
        /// </summary>
        public int CountActiveDownloads()
        {
            int active = 0;

            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {
                        if (download != null)
                        {

                            if (download.State == DownloadState.Downloading || download.State == DownloadState.Waiting || download.State == DownloadState.GettingLink)
                            {
                                active++;
                            }


                        }
                    }
                    return active;
                }
                catch
                {
                    return downloads.Count;
                }
            }
        }
        /// <summary>
        /// Counts Complete entries. If the scan throws, it returns the whole list size, the same
        /// fallback the other counters use.
        /// </summary>
        public int CountCompletedDownloads()
        {
            int completed = 0;

            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {
                        if (download != null)
                        {
                            if (download.State == DownloadState.Complete)
                            {
                                completed++;
                            }
                        }
                    }
                    return completed;
                }
                catch
                {
                    return downloads.Count;
                }
            }
        }

        /// <summary>
        /// Counts work not yet finished: the three active states plus Queued. Unless ignoreFailed
        /// is set, it also counts failed entries that still have retries left. Example with Retries
        /// 3: a failed entry at Fails 2 counts, one at Fails 3 does not. CheckShutdownReady passes
        /// ShutDownWaitFailed as ignoreFailed.
        /// </summary>
        public int CountPendingDownloads(bool ignoreFailed )
        {
            int pending = 0;

            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {
                        if (download != null)
                        {

                            if (download.State == DownloadState.Downloading || download.State == DownloadState.Waiting || download.State == DownloadState.Queued || download.State == DownloadState.GettingLink)
                            {
                                pending++;
                            }
                            if (download.State == DownloadState.DownloadError && !ignoreFailed && download.Fails < Torvobex.TheConfig.Instance.Config.GetInt("Retries"))
                            {
                                pending++;
                            }
                        }
                    }
                    return pending;
                }
                catch
                {
                    return downloads.Count;
                }
            }
        }
       
        /// <summary>
        /// Compares site type (GetSiteType) by exact string. No null check on entries; a failure
        /// returns the full count and blocks new starts.
        /// </summary>
        public int CountActiveForSite(string site)
        {
            int active = 0;

            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {

                        // Uses the same three active states as CountActiveDownloads. Example: with
                        // two Downloading entries of type A and one Waiting entry of type B,
                        // passing A gives 2.
                        if (download.State == DownloadState.Downloading || download.State == DownloadState.Waiting || download.State == DownloadState.GettingLink)
                        {
                            if (download.GetSiteType() != null)
                            {
                                if (download.GetSiteType() == site)
                                {
                                    active++;
                                }
                            }
                        }

                    }
                    return active;
                }
                catch
                {
                    return downloads.Count;
                }
            }
        }

        /// <summary>
        /// True while any Downloading entry reports exactly "Decrypting" as its message. The
        /// comparison is case-sensitive.
        /// </summary>
        public bool HasDecryptingDownloads()
        {
            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {
                        if (download != null)
                        {
                            if (download.State == DownloadState.Downloading )
                            {
                                if ((download.DownloadMsg == "Decrypting"))
                                        return true;
                            }
                        }
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Returns the entries whose FileName matches pattern as a .NET regular expression. The
        /// match is unanchored, so "part1" finds both a.part1.rar and part10.zip. The Regex is
        /// built outside the try, so an invalid pattern throws ArgumentException to the caller. An
        /// exception during the scan, such as a null FileName, ends it and returns the matches
        /// found so far.
        /// </summary>
        public List<Downloader> FindDownloadsByName(string pattern)
        {


            Regex regex = new Regex(pattern);



            List<Downloader> matches = new List<Downloader>();
            lock (downloads)
            {
                try
                {


                    foreach (Downloader download in downloads)
                    {

                        var match = regex.Match(download.FileName);
                        if (match.Success)
                        {
                            matches.Add(download);
                        }
                    }
                }
                catch
                {
                }
            }
            return matches;
        }

        /// <summary>
        /// Fires ShutdownRequested only when a shutdown is pending, nothing is left by
        /// CountPendingDownloads, and the ShutdownGuard check returns true. ShutDownWaitFailed
        /// decides whether failed downloads with retries left delay it.
        /// </summary>
        public bool CheckShutdownReady ()
        {
            // Goes through the static instance, which is this object when the singleton is in use.
            // The pending count is checked first, so ShutdownGuard is consulted only when that
            // count is zero.
            if (Torvobex.TheConfig.Instance.ShutDownPending && instance.CountPendingDownloads(Torvobex.TheConfig.Instance.ShutDownWaitFailed) == 0)
            {
                bool ready = SystemChecks.ShutdownGuard.GetInstance().CanShutdown();
                if (ready && ShutdownRequested != null)
                {
                    ShutdownRequested();
                }
                // Returns the guard's answer even when no handler is attached to
                // ShutdownRequested.
                return ready;
            }

            return false;
        }




        /// <summary>
        /// Tells the scheduler whether a candidate must wait for another entry with the same target
        /// path (compared case-insensitively) that is in any state but Queued, None or
        /// DownloadError. Such entries are collected into duplicates, which is created on demand.
        /// Finding one that is Downloading sets duplicates to null and ends the scan. So true with
        /// a list means the candidate can be parked and compared later, and true with null means it
        /// simply waits. An exception answers true, which blocks the start.
        /// </summary>
        private bool HasDuplicateInProgress(Downloader download, ref List<Downloader> duplicates)
        {
            bool found = false;
            lock (downloads)
            {
                try
                {

                    foreach (Downloader other in downloads)
                    {

                        if (download != other)
                        {
                            if (other.State != DownloadState.Queued && other.State != DownloadState.None && other.State != DownloadState.DownloadError)
                            {
                                if (other.GetFilePath().ToLower() == download.GetFilePath().ToLower())
                                {
                                    found = true;

                                    if (other.State != DownloadState.Downloading)
                                    {
                                        if (duplicates == null)
                                        {
                                            duplicates = new List<Downloader>();
                                        }
                                        duplicates.Add(other);
                                    }
                                    else
                                        if (other.State == DownloadState.Downloading)
                                        {
                                            // Entries gathered before this point are dropped as
                                            // well. Example: A Waiting, then B Downloading on the
                                            // same path, gives true with null, so the scheduler
                                            // does not park the candidate.
                                            duplicates = null;
                                            break;
                                        }
                                }
                            }

                        }


                    }
                }
                catch
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Calls MarkInterchangeableCompleted on every other queued, idle or failed entry that shares the path, then
        /// logs how many were found. Works on a copy so the lock is not held during those calls.
        /// </summary>
        public void ResetDuplicateDownloads(Downloader download)
        {
            List<Downloader> snapshot;
            lock (downloads)
            {
                snapshot = new List<Downloader>(downloads);
            }
            try
            {
                int count = 0;
                foreach (Downloader other in snapshot)
                {
                    if (download != other)
                    {
                        if (other.State == DownloadState.Queued || other.State == DownloadState.None || other.State == DownloadState.DownloadError)
                        {
                            // Paths are compared after ToLower, like the other same-file checks.
                            // An exception ends the loop silently, and the log line is then
                            // skipped.
                            if (other.GetFilePath().ToLower() == download.GetFilePath().ToLower())
                            {
                                other.MarkInterchangeableCompleted();
                                count++;
                            }
                        }
                    }
                }
                if (count > 0)
                {
                    // The message receives two arguments: the number of entries marked and the
                    // file name of the entry that was passed in.
                    Torvobex.Log.Instance.DoLog(Log.LogImportance.Minimal, Translations.GetInstance().Format("INTERCHANGEABLECOMPLETED", new string[] { count.ToString(), download.FileName }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies one entry's progress onto every other entry with the same target path, whatever
        /// its state, and returns how many were updated. The list is copied under the lock, so
        /// UpdateProgress runs without holding it. An exception ends the loop; the returned count
        /// then covers only the entries updated before it.
        /// </summary>
        public int UpdateDuplicateProgress(Downloader download, MyDownloadProgressChangedEventArgs args)
        {
            List<Downloader> snapshot;
            int count = 0;
            lock (downloads)
            {
                snapshot = new List<Downloader>(downloads);
            }
            try
            {
                foreach (Downloader other in snapshot)
                {
                    if (download != other)
                    {

                        if (other.GetFilePath().ToLower() == download.GetFilePath().ToLower())
                        {
                            other.UpdateProgress(args);
                            count++;
                        }

                    }
                }
            }
            catch
            {
            }
            return count;
        }



        /// <summary>
        /// Body of the scheduler thread. After a 1.5 s start delay it wakes every 100 ms and makes
        /// a pass every 20 wakes, about every 2 s. A pass starts at most one entry from the ordered
        /// scan plus at most one parked entry in the second stage, each followed by a 1 s pause.
        /// Maintenance runs every 300 wakes (about 30 s) and the keep-awake check every 200 (about
        /// 20 s). Both counters are tested only on passes, and both are multiples of 20.
        /// </summary>
        public void SchedulerLoop()
        {
            Thread.Sleep(1500);
            int tick = 0;
            int maintenanceTick = 0;
            int pendingTick = 0;
            while (!stopRequested)
            {
                Thread.Sleep(100);
                tick++;
                maintenanceTick++;
                pendingTick++;
                if (tick >= 20)
                {
                    tick = 0;

                    if (maintenanceTick >= 300)
                    {
                        maintenanceTick = 0;
                        ServiceLocator.ServiceHub.GetInstance().GetMainViewModel().RunMaintenance();
                    }

                    IOrderedEnumerable<Downloader> ordered;
                    try
                    {



                        lock (downloads)
                        {
                            // OrderBy is deferred, so the lock covers only building the query. The
                            // list is read and sorted, by ascending Priority with ties kept in
                            // list order, when the foreach below starts enumerating. A change to
                            // the list at that moment throws; the catch after the scan then waits
                            // 1 s and skips the rest of the pass.
                            ordered = downloads.OrderBy(d => d.Priority);
                        }
                    }catch 
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    // hasPending is computed only on check passes, once every 200 wakes.
                    bool hasPending = false;

                    bool checkPending = (pendingTick >= 200);

                    // Holds candidates blocked only by same-path entries that are not downloading.
                    // They are keyed by Hoster, then by candidate, each with the list of entries
                    // it waits on. The map is rebuilt on every pass.
                    Dictionary<string, Dictionary<Downloader, List<Downloader>>> waitingByHoster = new Dictionary<string, Dictionary<Downloader, List<Downloader>>>();
                    try
                    {
                        foreach (Downloader download in ordered )
                        {

                            if (!hasPending && checkPending)
                            {

                                // Same rule as CountPendingDownloads with ignoreFailed false. The
                                // scan stops at the first start, so later entries are not
                                // examined. A started entry is itself Queued, or failed with
                                // retries left, so it has already been counted.
                                if (download.State == DownloadState.Downloading || download.State == DownloadState.Waiting || download.State == DownloadState.Queued || download.State == DownloadState.GettingLink)
                                {
                                    hasPending = true;

                                }
                                if (download.State == DownloadState.DownloadError && download.Fails < Torvobex.TheConfig.Instance.Config.GetInt("Retries"))
                                {
                                    hasPending = true;
                                }
                            }




                            // Only Queued and failed entries are candidates. Each must clear, in
                            // order, the global ConcurrentDownloads limit, the configured per-site
                            // limit and the downloader's own limit.
                            if (download.State == DownloadState.Queued || download.State == DownloadState.DownloadError)
                            {
                                // get number of downloaders active
                                if (CountActiveDownloads() < Torvobex.TheConfig.Instance.Config.GetInt("ConcurrentDownloads"))
                                {


                                    int activeForSite = CountActiveForSite(download.GetSiteType());
                                    int maxPerSite = Torvobex.TheConfig.Instance.Config.GetInt("ConcurrentDownloadsPerSite");

                                    if (activeForSite < maxPerSite)
                                    {
                                        // Either limit is enough. With GetMaxDownloads 1 and
                                        // GetMaxPremiumDownloads 3, a premium entry starts while
                                        // fewer than 3 entries of its site are active, and a free
                                        // entry only when none is.
                                        if (CountActiveForSite(download.GetSiteType()) < download.GetMaxDownloads() || (download.IsPremiun && CountActiveForSite(download.GetSiteType()) < download.GetMaxPremiumDownloads()))
                                        {

                                            bool canStart = false;
                                            // A Queued entry may start at once. A failed entry
                                            // needs retries left and a back-off of 40 s per
                                            // failure, counted from FailedDate. At Fails 2 it
                                            // waits more than 80 s; at Fails 0 any elapsed time is
                                            // enough.
                                            if (download.State == Torvobex.DownloadState.Queued)
                                            {
                                                canStart = true;
                                            }
                                            else
                                                if ((download.State == Torvobex.DownloadState.DownloadError) && (download.Fails < Torvobex.TheConfig.Instance.Config.GetInt("Retries")) && (DateTime.Now - download.FailedDate > new TimeSpan(0, 0, 40 * download.Fails)))
                                                {
                                                    canStart = true;
                                                }
                                            if (canStart)
                                            {
                                                List<Downloader> duplicates = null;

                                                // duplicates starts out null for each candidate. It
                                                // is non-null afterwards only if blocking entries
                                                // were collected and none of them was Downloading.
                                                if (!HasDuplicateInProgress(download, ref duplicates))
                                                {
                                                    // Candidates already parked for the same hoster are
                                                    // discarded, so the second stage cannot start
                                                    // another entry of that hoster in this pass.
                                                    waitingByHoster.Remove(download.Hoster);

                                                    // After a start the pass pauses 1 s and leaves the
                                                    // scan. The second stage below still runs.
                                                    download.Start();
                                                    Thread.Sleep(1000);
                                                    break;
                                                }
                                                else
                                                {
                                                    // A null list means a same-path entry is
                                                    // downloading, so this candidate is not parked and
                                                    // waits for a later pass.
                                                    if (duplicates != null)
                                                    {


                                                        // Each download is enumerated once per pass, so the
                                                        // inner Add never meets an existing candidate key.
                                                        if (!waitingByHoster.ContainsKey(download.Hoster))
                                                        {
                                                            Dictionary<Downloader, List<Downloader>> hosterEntries = new Dictionary<Downloader, List<Downloader>>();
                                                            hosterEntries.Add(download, duplicates);
                                                            waitingByHoster.Add(download.Hoster, hosterEntries);
                                                        }
                                                        else
                                                        {
                                                            waitingByHoster[download.Hoster].Add(download, duplicates);

                                                        }




                                                    }
                                                }
                                            }
                                        }
                                    }


                                }
                            }

                        }
                    }
                    catch
                    {
                        // Any exception in the scan, including one from enumerating the deferred
                        // query, skips the second stage and the keep-awake check for this pass.
                        // pendingTick is not reset, so the next pass checks again.
                        Thread.Sleep(1000);
                        continue;
                    }




                    // Second stage, for parked downloads. Within each hoster, pick the candidate
                    // whose same-path entries give the highest score. A candidate's score is the
                    // lowest GetWaitSeconds() among its entries, or -100 (excluded) if any entry is
                    // Downloading or Complete. Only the first hoster that yields a candidate
                    // starts one, then the pass ends.
                    if (CountActiveDownloads() < Torvobex.TheConfig.Instance.Config.GetInt("ConcurrentDownloads"))
                    {

                        foreach (string hoster in waitingByHoster.Keys)
                        {
                            var candidates = waitingByHoster[hoster];
                            Downloader best = null;

                            int bestScore = -2;

                            foreach (var candidate in candidates.Keys)
                            {

                                int score = int.MaxValue - 1;

                                foreach (var duplicate in candidates[candidate])
                                {

                                    if (duplicate.State == Torvobex.DownloadState.Downloading)
                                    {
                                        score = -100;
                                        break;

                                    }
                                    if (duplicate.State == Torvobex.DownloadState.Complete)
                                    {
                                        score = -100;
                                        break;

                                    }
                                    if (score > duplicate.GetWaitSeconds())
                                    {
                                        score = duplicate.GetWaitSeconds();
                                    }

                                }

                                if (score != -100)
                                {
                                    // bestScore starts below any real score, and the first
                                    // candidate that is not excluded is taken through best ==
                                    // null. Example: X waits on entries with 30 and 10 seconds
                                    // (score 10) and Y on one with 50 (score 50), so Y starts. On
                                    // a tie the earlier candidate is kept.
                                    if (best == null || score > bestScore)
                                    {
                                        best = candidate;
                                        bestScore = score;

                                    }
                                }
                            }
                            if (best != null)
                            {
                                best.Start();
                                Thread.Sleep(1000);
                                break;
                            }
                        }
                    }

                    // SetExecutionState is called only on check passes that found pending work, so
                    // about every 20 s while any remains.
                    if (checkPending)
                    {
                        pendingTick = 0;
                        if (hasPending)
                        {
                            SpeedLimiter.SetExecutionState(1);
                        }

                    }



                }

            }

            // Set after the loop exits. StopDownloads waits for this flag before saving.
            workerStopped = true;


        }

        /// <summary>
        /// Removes the entry from the list under the lock, then from the groups, then notifies
        /// listeners, and saves unless suspendSave is set. Listeners see the entry already gone
        /// from both. Requires downloadGroups to exist.
        /// </summary>
        internal void RemoveDownload(Downloader download)
        {
            lock (downloads)
            {
                downloads.Remove(download);
            }

            
            downloadGroups.Remove(download);

            if (DownloadRemoved != null)
            {
                DownloadRemoved(download);
            }

            // SetSuspendSave(true) lets a caller remove many entries without a file write for
            // each; that caller then has to call SaveLinkList itself.
            if (!suspendSave)
            {
                SaveLinkList();
            }
        }

        /// <summary>
        /// Parses the Groupby setting by enum member name, case-sensitively. A value that is not a
        /// member throws, and the exception propagates through LoadDefaultLinkList into
        /// StartDownloads. The new grouper replaces any previous one and receives the loaded
        /// entries in file order.
        /// </summary>
        private void CreateGroups(List<Downloader> result)
        {

            Torvobex.GroupBy groupBy = (Torvobex.GroupBy)Enum.Parse(typeof(Torvobex.GroupBy), Torvobex.TheConfig.Instance.Config.GetString("Groupby"));
            
            downloadGroups = new DownloadGrouper(groupBy);



            downloadGroups.Load(result);
        }

        /// <summary>
        /// Imports another list file into the running list, and the returned list is dropped.
        /// Entries arrive through AddDownload in loading mode: repeated URLs are still refused,
        /// path and file conflicts are not checked, and nothing is saved. Because downloadGroups
        /// already exists by then, each entry is grouped as it is added.
        /// </summary>
        public void LoadLinkListFrom(string path)
        {

           
            LoadLinkListFile(path);
        }

        /// <summary>
        /// Loads linkList.xml from the config directory, then builds the groups from what was
        /// loaded. On the first call, entries are not grouped during the load itself, because
        /// downloadGroups is set only afterwards.
        /// </summary>
        public List<Downloader> LoadDefaultLinkList()
        {

            string listPath = Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml");
           
            List<Downloader> loaded = LoadLinkListFile(listPath);
            CreateGroups(loaded);

            return loaded;
        }

        /// <summary>
        /// Reads a task list and adds each file task through AddDownload in loading mode, returning
        /// the entries created. A missing file gives an empty list. A task that fails to parse is
        /// logged and skipped. If the whole file fails, the failure is logged and the default
        /// linkList.xml, whatever path was passed, is copied to a backup with a random number in
        /// its name.
        /// </summary>
        public List<Downloader> LoadLinkListFile(string path)
        {
            List<Downloader> result = new List<Downloader>();

            try
            {
               

                if (!File.Exists(path))
                {
                    return result;
                }

                XmlDocument document = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                document.XmlResolver = null;

                document.Load(path);

                // Selects every child element of any Tasks element, wherever it sits. The root
                // element's name is not checked.
                XmlNodeList taskNodes = document.SelectNodes("//Tasks/*");



                foreach (XmlNode taskNode in taskNodes)
                {

                    LinkInfo link = new LinkInfo();
                    try
                    {
                        // Only tasks typed "file" are read. Any other node is passed over without
                        // a log line.
                        if (taskNode.Attributes["type"] != null && taskNode.Attributes["type"].Value == "file")
                        {
                                
                            // Each child must be an element whose first attribute names the field
                            // and holds its value, the layout SaveLinkList writes. A comment or
                            // other non-element child makes the cast throw, and an element without
                            // attributes throws on Item(0). Either sends the whole task to the
                            // catch below.
                            foreach (XmlElement property in taskNode.ChildNodes)
                            {

                                string attributeName = property.Attributes.Item(0).Name;
                                // Failures of bool.Parse and int.Parse drop the task. Size and the
                                // two dates are parsed in their own try blocks, so a bad value
                                // there only leaves that field unset.
                                switch (attributeName)
                                {
                                    case "UrlProtected":
                                        link.UrlProtected = bool.Parse(property.Attributes.Item(0).Value);
                                        break;
                                    case "Url":
                                        link.Link = property.Attributes.Item(0).Value;
                                        break;
                                    case "FilePath":
                                        link.LoadedPath = property.Attributes.Item(0).Value;
                                        break;
                                    case "FileName":
                                        link.FileName = property.Attributes.Item(0).Value;
                                        break;
                                    case "State":
                                        link.DownloadState = Torvobex.Utils.ParseState(property.Attributes.Item(0).Value);
                                        break;
                                    case "Size":
                                        try
                                        {
                                            link.Size = ulong.Parse(property.Attributes.Item(0).Value);
                                        }
                                        catch
                                        {
                                        }
                                        break;
                                    case "Type":
                                        link.Type = property.Attributes.Item(0).Value;
                                        break;
                                    case "Password":
                                        link.Password = property.Attributes.Item(0).Value;
                                        break;
                                    case "PageUrl":
                                        link.PageUrl = property.Attributes.Item(0).Value;
                                        break;
                                    case "Priority":
                                        link.Priority = int.Parse(property.Attributes.Item(0).Value);
                                        break;
                                    case "AddedDate":
                                        try
                                        {
                                            // DateTime.Parse uses the current culture, matching
                                            // the ToString that SaveLinkList uses when both run
                                            // under the same culture.
                                            link.AddedDate = DateTime.Parse(property.Attributes.Item(0).Value);
                                        }
                                        catch { }
                                        break;
                                    case "CompletedDate":
                                        try
                                        {
                                            link.CompletedDate = DateTime.Parse(property.Attributes.Item(0).Value);
                                        }
                                        catch { }
                                        break;
                                    case "Category":
                                        link.Category = property.Attributes.Item(0).Value;
                                        break;
                                    default:
                                        break;
                                }

                            }

                            // applyToAll is fresh for each task. In loading mode no prompt is
                            // raised anyway.
                            bool applyToAll = false;
                            Downloader downloader = AddDownload(link, true, false, ref applyToAll);

                            // A null result, for example from a repeated URL or terms not
                            // accepted, is left out of the returned list.
                            if (downloader != null)
                            {

                                result.Add(downloader);
                            }
                            continue;

                        }
                    }
                    catch (Exception taskError)
                    {
                        Log.Instance.DoLog(Log.LogImportance.Status, "Error: Could not load task: " + link.FileName + " : " + taskError.Message);
                    }
                }

            }
            catch (Exception loadError)
            {
                Log.Instance.DoLog(Log.LogImportance.Status, "Could not load tasks, file is corrupt " + loadError.Message);
                if (File.Exists(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml")))
                {
                    Random random = new Random();
                    // Overwrite is on for the copy. The random suffix keeps earlier backups from
                    // being replaced.
                    File.Copy(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml"), Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml." + random.Next() + ".backupload"), true);
                }

            }
            return result;
        }





        /// <summary>
        /// Saves first so the export reflects the current list, then copies linkList.xml to the
        /// target. Copy errors are shown to the user. A failed save is only logged by SaveLinkList,
        /// and the copy then takes whatever file is on disk.
        /// </summary>
        public void ExportLinkList(string targetPath)
        {
            SaveLinkList();
            try
            {

                File.Copy(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml"), targetPath, true);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, AppIdentity.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes every kept entry to linkList.xml in the config directory. The document is saved
        /// to linkList.tmp.xml first and then copied over the real file, with one retry after 500
        /// ms. The real file is therefore replaced only by a document that was fully written. Any
        /// failure is logged rather than thrown, and the saving flag is cleared either way.
        /// </summary>
        public void SaveLinkList()
        {
            int waits = 0;
            // Waits up to 40 × 500 ms, 20 s in all, for another save to finish, then writes
            // anyway.
            while (saving)
            {
                Thread.Sleep(500);
                waits++;
                if (waits >= 40)
                    break;
            }
            FileStream stream = null;
            try
            {
                saving = true;
                XmlDocument document = new XmlDocument();
                // The loader does not check the root element's name; it finds the Tasks element
                // anywhere in the document.
                document.LoadXml("<?xml version=\"1.0\"?>\n<FenlelorTasks version = \"1.0\" />");
                XmlElement tasks = document.CreateElement("Tasks");

                lock (downloads)
                {
                    // Group order is preferred. If the grouper's count differs from the list's,
                    // the list's own order is used so no entry is left out of the file. A null
                    // downloadGroups throws here; the outer catch logs it and no file is written.
                    List<Downloader> ordered = new List<Downloader>(downloadGroups.GetAllDownloads());
                    if (ordered.Count != downloads.Count)
                    {
                        ordered = new List<Downloader>(downloads);
                    }
                    foreach (Downloader download in ordered)
                    {
                        // A Complete entry is dropped only when ClearCompleted is on and it has no
                        // password. Example: with ClearCompleted on, a finished archive with a
                        // password is still written, while one without is not.
                        if (download.State != DownloadState.Complete || !string.IsNullOrEmpty(download.Password) || !Torvobex.TheConfig.Instance.Config.GetBool("ClearCompleted"))
                        {
                            // A failure on one entry drops only that entry, silently.
                            try
                            {

                                var task = document.CreateElement("Task");
                                XmlAttribute attribute = document.CreateAttribute("type");
                                attribute.Value = "file";
                                task.Attributes.Append(attribute);

                                // Each property is its own element with a single attribute. The
                                // loader reads only the first attribute of each, so this shape has
                                // to stay as it is.
                                var property = document.CreateElement("property");
                                attribute = document.CreateAttribute("Url");
                                attribute.Value = download.Url;
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("State");
                                attribute.Value = Torvobex.Utils.StateToString(download.State);
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("FilePath");
                                attribute.Value = download.Incomingfolder;
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("FileName");
                                attribute.Value = download.FileName;
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("Size");
                                attribute.Value = download.Size.ToString();
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("Type");
                                attribute.Value = download.GetSiteType();
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("Password");
                                attribute.Value = download.Password;
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("PageUrl");
                                attribute.Value = download.PageUrl;
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("Priority");
                                attribute.Value = download.Priority.ToString();
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("AddedDate");
                                // Both dates use the current culture's default format, which
                                // DateTime.Parse in the loader reads back under the same culture.
                                attribute.Value = download.AddedDate.ToString();
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                property = document.CreateElement("property");
                                attribute = document.CreateAttribute("CompletedDate");
                                attribute.Value = download.CompletedDate.ToString();
                                property.Attributes.Append(attribute);
                                task.AppendChild(property);

                                // UrlProtected and Category are written only when set; otherwise
                                // the loader leaves them at their defaults.
                                if (download.UrlProtected)
                                {
                                    property = document.CreateElement("property");
                                    attribute = document.CreateAttribute("UrlProtected");
                                    attribute.Value = download.UrlProtected.ToString();
                                    property.Attributes.Append(attribute);
                                    task.AppendChild(property);
                                }

                                if (download.GetCategory() != null && download.GetCategory().Length > 0)
                                {
                                    property = document.CreateElement("property");
                                    attribute = document.CreateAttribute("Category");
                                    attribute.Value = download.GetCategory();
                                    property.Attributes.Append(attribute);
                                    task.AppendChild(property);
                                }

                                tasks.AppendChild(task);
                            }
                            catch
                            {

                            }
                        }
                    }

                    document.DocumentElement.AppendChild(tasks);
                    // FileMode.Create truncates any temporary file left over from an earlier
                    // failed save.
                    stream = new FileStream(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.tmp.xml"), FileMode.Create);
                    document.Save(stream);
                    stream.Close();

                    try
                    {
                        File.Copy(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.tmp.xml"), Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml"), true);
                    }
                    catch
                    {
                        Thread.Sleep(500);
                        // If the retry also fails, the exception reaches the outer catch: it is
                        // logged, and the temporary file stays behind.
                        File.Copy(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.tmp.xml"), Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.xml"), true);
                    }
                    try
                    {
                        File.Delete(Path.Combine(Torvobex.TheConfig.Instance.Config.ConfigDirectory, "linkList.tmp.xml"));
                    }
                    catch
                    {
                    }


                    saving = false;
                }
            }
            catch (Exception saveError)
            {
                // The stream is still open only if the failure happened while writing the
                // temporary file.
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch
                    {
                    }
                }
                saving = false;
                Log.Instance.DoLog(Log.LogImportance.Status, "Could not save tasks " + saveError.Message);
            }
        }

        /// <summary>
        /// Hands the grouper a copy of the list taken under the lock, so regrouping runs without
        /// holding the lock.
        /// </summary>
        public void RegroupDownloads(Torvobex.GroupBy groupBy)
        {
            List<Downloader> snapshot;
            lock (downloads)
            {
                snapshot = new List<Downloader>(downloads);
            }
            instance.downloadGroups.Regroup(snapshot, groupBy);
        }

        /// <summary>
        /// Moves idle (None) entries to the queue. The scheduler then starts them on later passes,
        /// within its limits.
        /// </summary>
        public void StartQueuedDownloads()
        {
            List<Downloader> snapshot;
            lock (downloads)
            {
                snapshot = new List<Downloader>(downloads);
            }
            foreach (Downloader download in snapshot)
            {
                if (download.State == DownloadState.None)
                {
                    download.Queue();
                }
            }
        }

        /// <summary>
        /// Cancels every entry that is neither idle nor complete, which includes Queued and failed
        /// entries as well as running ones.
        /// </summary>
        public void StopActiveDownloads()
        {
            List<Downloader> snapshot;
            lock (downloads)
            {
                snapshot = new List<Downloader>(downloads);
            }
            foreach (Downloader download in snapshot)
            {
                if (download.State != DownloadState.None && download.State != DownloadState.Complete)
                {
                    download.Cancel();

                }
            }
        }

        /// <summary>
        /// Replaces any form already registered for the entry. The dictionary is used without a
        /// lock.
        /// </summary>
        public void RegisterCaptchaForm(Downloader download, System.Windows.Forms.Form form)
        {
            captchaForms[download] = form;
        }

        /// <summary>
        /// Null is ignored. The return value is the number of captcha forms still registered, the
        /// same figure GetCaptchaCount reports.
        /// </summary>
        public int UnregisterCaptchaForm(Downloader download)
        {
            if (download != null)
                captchaForms.Remove(download);
            return captchaForms.Count;
        }



        /// <summary>
        /// Only the browser forms are removed from the registry here. A FormCaptcha stays
        /// registered after Submit and must be removed elsewhere.
        /// </summary>
        public void SubmitCaptcha(Downloader download)
        {
            Form captchaForm = null;


            // Nothing happens for an entry with no registered form. For a registered one, the
            // request flag is cleared before the form's type is checked. A form of some other type
            // therefore has its flag cleared but is neither submitted nor unregistered.
            if (captchaForms.TryGetValue(download, out captchaForm))
            {
                download.RequestingCaptcha = false;
                if (captchaForm is FormCaptcha)
                {


                    (captchaForm as FormCaptcha).Submit();

                    return;
                }

                if (captchaForm is FormCaptchaBrowser)
                {
                    (captchaForm as FormCaptchaBrowser).Submit();
                    UnregisterCaptchaForm(download);
                    return;
                }

                if (captchaForm is FormCaptchaBrowserV2)
                {
                    (captchaForm as FormCaptchaBrowserV2).Submit();
                    UnregisterCaptchaForm(download);
                    return;
                }

            }
        }

        /// <summary>
        /// Finds an unfinished, non-active entry whose path plus ".part" equals partFile, ignoring
        /// case, and calls ResetProgress on it. All such entries are handled.
        /// </summary>
        public void RemovePartialFile(string partFile)
        {
            List<Downloader> snapshot;


            lock (downloads)
            {
                snapshot = new List<Downloader>(downloads);
            }
            try
            {

                foreach (Downloader download in snapshot)
                {
                    if (download.State != DownloadState.Complete && download.State != DownloadState.Downloading && download.State != DownloadState.None)
                    {
                        // Example: an entry whose path is C:\Dl\a.zip matches c:\dl\A.ZIP.part.
                        // Complete, Downloading and idle entries are never reset.
                        if (download.GetFilePath().ToLower() + ".part" == partFile.ToLower())
                        {
                            download.ResetProgress();
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first entry whose Url hash code equals hash reinterpreted as a signed int,
        /// so 4294967295 matches a hash code of -1. Distinct URLs can share a hash code, and then
        /// the earlier entry wins. An exception, such as one from a null Url, answers null.
        /// </summary>
        public Downloader FindDownloadByHash(uint hash)
        {
            lock (downloads)
            {
                try
                {
                    foreach (Downloader download in downloads)
                    {
                        if (download.Url.GetHashCode() == (int)hash)
                        {
                            return download;
                        }
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Lets downloaders raise DownloadUpdated. Handlers run synchronously on the calling
        /// thread.
        /// </summary>
        public void RaiseDownloadUpdated(Downloader download)
        {



            if (DownloadUpdated != null)
            {
                DownloadUpdated(download);
            }
        }



        /// <summary>
        /// Lists the site types of the sites assembly by display name. Each value pairs the bare
        /// site name with its Promote number. The two flags choose exported types whose names start
        /// with Downloader or with Unrestrictor. premiumOnly keeps only downloader types that have
        /// a public GetPremiumState property. Unrestrictors always get Promote 0. The result is
        /// sorted by display name with the default string comparer.
        /// </summary>
        public SortedDictionary<string, KeyValuePair<string, int>> GetSiteNames(bool premiumOnly, bool includeUnrestrictors, bool includeDownloaders = true)
        {

            SortedDictionary<string, KeyValuePair<string, int>> names = new SortedDictionary<string, KeyValuePair<string, int>>();

            try
            {
                Type[] exportedTypes = sitesAssembly.GetExportedTypes();

                foreach (Type siteType in exportedTypes)
                {
                    if (includeDownloaders && siteType.Name.StartsWith("Downloader"))
                    {
                        if (premiumOnly && siteType.GetProperty("GetPremiumState") == null)
                        {
                            continue;
                        }

                        // Replace removes every occurrence of the word, so DownloaderExample
                        // becomes Example.
                        string siteName = siteType.Name.Replace("Downloader", "");

                        string displayName = siteName;
                        int promote = 0;

                        FieldInfo displayField = siteType.GetField("DisplayName");

                        if (displayField != null)
                        {

                            // GetValue(null) reads a static field, so DisplayName has to be a
                            // static string field and Promote a static int field for these reads
                            // to succeed.
                            displayName = (string)displayField.GetValue(null);

                        }

                        FieldInfo promoteField = siteType.GetField("Promote");
                        if (promoteField != null)
                        {
                            promote = (int)promoteField.GetValue(null);
                        }

                        // Add throws on a repeated display name. The catch then ends the whole
                        // scan and returns the names gathered so far. A null sitesAssembly
                        // likewise ends in the catch, with an empty result.
                        names.Add(displayName, new KeyValuePair<string, int>(siteName, promote));
                    }
                    if (includeUnrestrictors && siteType.Name.StartsWith("Unrestrictor"))
                    {
                        string siteName = siteType.Name.Replace("Unrestrictor", "");

                        string displayName = siteName;

                        FieldInfo displayField = siteType.GetField("DisplayName");

                        if (displayField != null)
                        {

                            displayName = (string)displayField.GetValue(null);

                        }

                        names.Add(displayName, new KeyValuePair<string, int>(siteName, 0));
                    }
                }
            }
            catch
            {
            }

            return names;
         
        }

    }
}
