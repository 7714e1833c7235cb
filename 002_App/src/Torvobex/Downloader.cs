using System;
using System.IO;
using System.Net;
using System.Threading;
using Core;

namespace Torvobex
{
    /// <summary>
    /// One entry of the download list and its transfer. The transfer GETs the URL into the
    /// target path plus ".part", resumes an existing ".part" file, and moves it over the target
    /// at the end. A site of the database derives from this and overrides its limits.
    /// </summary>
    public abstract class Downloader
    {
        private string type;
        private string category;
        private long received;
        private double speed;
        private Thread transfer;
        private WebRequest request;
        private volatile bool abortRequested;

        protected Downloader(LinkInfo link, bool loading)
        {
            Uri uri = new Uri(link.Link);
            UID = Guid.NewGuid().ToString();
            Url = link.Link;
            Hoster = uri.Host;
            FileName = !string.IsNullOrEmpty(link.FileName) ? link.FileName : Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
            if (FileName.Length == 0)
            {
                FileName = Hoster;
            }
            Incomingfolder = !string.IsNullOrEmpty(link.LoadedPath) ? link.LoadedPath : TheConfig.Instance.Config.GetString("IncomingFolder");
            Password = link.Password;
            PageUrl = link.PageUrl;
            Priority = link.Priority;
            UrlProtected = link.UrlProtected;
            Size = link.Size;
            type = link.Type ?? "";
            category = link.Category;
            if (loading)
            {
                State = link.DownloadState;
                AddedDate = link.AddedDate;
                CompletedDate = link.CompletedDate;
                received = PartFileLength();
            }
            else
            {
                State = DownloadState.Queued;
                AddedDate = DateTime.Now;
            }
        }

        public string UID { get; private set; }
        public string Url { get; private set; }
        public string FileName { get; private set; }
        public string Password { get; set; }
        public string PageUrl { get; private set; }
        public int Priority { get; set; }
        public DateTime AddedDate { get; private set; }
        public DateTime CompletedDate { get; private set; }
        public bool UrlProtected { get; private set; }
        public ulong Size { get; private set; }
        public DownloadState State { get; protected set; }
        public int Fails { get; private set; }
        public DateTime FailedDate { get; private set; }
        public string Hoster { get; private set; }
        public string DownloadMsg { get; protected set; }
        public bool RequestingCaptcha { get; set; }
        public string Incomingfolder { get; private set; }

        public virtual bool IsPremiun { get { return false; } }

        public virtual bool IsOnLineVideo { get { return false; } }

        /// <summary>
        /// The site's terms of service link; null when it has none.
        /// </summary>
        public virtual string GetTOSLink() { return null; }

        public virtual int GetMaxDownloads() { return int.MaxValue; }

        public virtual int GetMaxPremiumDownloads() { return int.MaxValue; }

        public string GetFilePath()
        {
            return Path.Combine(Incomingfolder, FileName);
        }

        /// <summary>
        /// Ends the transfer, keeps the ".part" file and leaves the entry idle (None).
        /// </summary>
        public void Cancel()
        {
            Abort();
            SetState(DownloadState.None);
        }

        /// <summary>
        /// The link's site type: saved as Type, and the key of the site's limits and terms.
        /// </summary>
        public string GetSiteType() { return type; }

        /// <summary>
        /// The link's category.
        /// </summary>
        public string GetCategory() { return category; }

        /// <summary>
        /// Bytes on disk so far.
        /// </summary>
        public long GetReceivedBytes() { return received; }

        /// <summary>
        /// Current speed in kB/s.
        /// </summary>
        public double GetSpeed() { return speed; }

        /// <summary>
        /// Seconds left of a wait that the site imposes, 0 when not waiting. A plain link never
        /// waits.
        /// </summary>
        public virtual int GetWaitSeconds() { return 0; }

        /// <summary>
        /// Starts the transfer on its own thread (the scheduler's call).
        /// </summary>
        public void Start()
        {
            Abort();
            abortRequested = false;
            DownloadMsg = "";
            SetState(DownloadState.Downloading);
            transfer = new Thread(Transfer);
            transfer.IsBackground = true;
            transfer.Start();
        }

        /// <summary>
        /// Queues an idle (None) entry again.
        /// </summary>
        public void Queue()
        {
            if (State == DownloadState.None)
            {
                SetState(DownloadState.Queued);
            }
        }

        /// <summary>
        /// Ends a running transfer at program stop, keeping the ".part" file and the state as saved.
        /// </summary>
        public void Stop()
        {
            Abort();
        }

        /// <summary>
        /// Marks the entry Complete because another entry with the same path completed.
        /// </summary>
        public void MarkInterchangeableCompleted()
        {
            CompletedDate = DateTime.Now;
            SetState(DownloadState.Complete);
        }

        /// <summary>
        /// Shows progress taken over from an entry with the same path.
        /// </summary>
        public void UpdateProgress(MyDownloadProgressChangedEventArgs args)
        {
            received = args.BytesReceived;
            Size = (ulong)args.TotalBytesToReceive;
            DownloadCore.GetInstance().RaiseDownloadUpdated(this);
        }

        /// <summary>
        /// The ".part" file is gone: progress goes back to 0.
        /// </summary>
        public void ResetProgress()
        {
            received = 0;
            DownloadCore.GetInstance().RaiseDownloadUpdated(this);
        }

        private long PartFileLength()
        {
            string partFile = GetFilePath() + ".part";
            return File.Exists(partFile) ? new FileInfo(partFile).Length : 0;
        }

        private void SetState(DownloadState state)
        {
            State = state;
            DownloadCore.GetInstance().RaiseDownloadUpdated(this);
        }

        private void Abort()
        {
            abortRequested = true;
            WebRequest running = request;
            if (running != null)
            {
                running.Abort();
            }
            Thread thread = transfer;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void ReportProgress()
        {
            DownloadCore.GetInstance().RaiseDownloadUpdated(this);
            DownloadCore.GetInstance().UpdateDuplicateProgress(this, new MyDownloadProgressChangedEventArgs(received, (long)Size));
        }

        private void Transfer()
        {
            string partFile = GetFilePath() + ".part";
            try
            {
                Directory.CreateDirectory(Incomingfolder);
                long offset = PartFileLength();
                request = WebRequest.Create(Url);
                if (offset > 0 && request is HttpWebRequest)
                {
                    ((HttpWebRequest)request).AddRange(offset);
                }
                if (offset > 0 && request is FtpWebRequest)
                {
                    ((FtpWebRequest)request).ContentOffset = offset;
                }
                using (WebResponse response = request.GetResponse())
                {
                    // A server that ignores the range sends the whole file again.
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    if (httpResponse != null && httpResponse.StatusCode != HttpStatusCode.PartialContent)
                    {
                        offset = 0;
                    }
                    received = offset;
                    if (response.ContentLength >= 0)
                    {
                        Size = (ulong)(offset + response.ContentLength);
                    }
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partFile, offset > 0 ? FileMode.Append : FileMode.Create))
                    {
                        byte[] buffer = new byte[65536];
                        DateTime lastReport = DateTime.Now;
                        long lastReceived = received;
                        int read;
                        while (!abortRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            received += read;
                            double seconds = (DateTime.Now - lastReport).TotalSeconds;
                            if (seconds >= 1)
                            {
                                speed = (received - lastReceived) / 1024d / seconds;
                                lastReport = DateTime.Now;
                                lastReceived = received;
                                ReportProgress();
                            }
                        }
                    }
                }
                if (abortRequested)
                {
                    return;
                }
                File.Delete(GetFilePath());
                File.Move(partFile, GetFilePath());
                Size = (ulong)received;
                CompletedDate = DateTime.Now;
                speed = 0;
                SetState(DownloadState.Complete);
                Log.Instance.DoLog(Log.LogImportance.Status, "Downloaded " + GetFilePath());
                ReportProgress();
                DownloadCore.GetInstance().ResetDuplicateDownloads(this);
                DownloadCore.GetInstance().SaveLinkList();
            }
            catch (Exception error)
            {
                if (!abortRequested)
                {
                    Fails++;
                    FailedDate = DateTime.Now;
                    DownloadMsg = error.Message;
                    SetState(DownloadState.DownloadError);
                    Log.Instance.DoLog(Log.LogImportance.Status, "Download of " + Url + " failed: " + error.Message);
                }
            }
            finally
            {
                speed = 0;
                request = null;
            }
        }
    }
}
