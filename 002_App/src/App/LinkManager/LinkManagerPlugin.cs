/*
 * Connects the download core singleton to the UI. StartService subscribes handlers to core events,
 * mirrors added, updated and removed downloaders into the service hub's download list, relays
 * captcha sessions as messenger notifications, and starts a thread that pushes the current speed
 * to the main view model until StopService sets stopRequested. DetectLinks starts a link check;
 * links reported back through "LinkDetected" messages are started only when the latest DetectLinks
 * call asked for auto-start. TryStartDownload gates every download on a per-site terms acceptance
 * kept in config.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using Services;
using CaptchaCallbacks;
using BitDownloader;
using BitDownloader.Model;
using Callbacks;
using Torvobex;

namespace App.LinkManager
{
	internal class LinkManagerPlugin : ServicePluginBase
	{
		/// <summary>
		/// URLs that TryStartDownload was asked to select; OnDownloadAdded matches them against
		/// downloader.Url, selects the new list item and removes one occurrence of the URL.
		/// </summary>
		private List<string> pendingSelectLinks;
		/// <summary>
		/// Overwritten by each DetectLinks call, so the most recent detection request decides
		/// whether detected links start automatically.
		/// </summary>
		private bool autoStartDetected;
		private System.Threading.Thread speedThread;
		/// <summary>
		/// Volatile so the speed thread sees the flag that StopService sets from another thread.
		/// </summary>
		private volatile bool stopRequested;
		internal ulong GetSigVersion()
		{
			return Core.DownloadCore.GetInstance().GetSigVersion();
		}
		public LinkManagerPlugin()
		{
			autoStartDetected = false;
			pendingSelectLinks = new List<string>();
		}
		public override void StartService()
		{
			// Handlers are attached before StartDownloads is called, so events the core raises
			// from then on reach these handlers.
			Core.DownloadCore.GetInstance().DownloadAdded += new CoreEvents.DownloaderEventHandler(OnDownloadAdded);
			Core.DownloadCore.GetInstance().DownloadUpdated += new CoreEvents.DownloaderEventHandler(OnDownloadUpdated);
			Core.DownloadCore.GetInstance().DownloadRemoved += new CoreEvents.DownloaderEventHandler(OnDownloadRemoved);
			Core.DownloadCore.GetInstance().SessionStarted += new CaptchaCallbacks.CaptchaHandler(OnNewCaptcha);
			Core.DownloadCore.GetInstance().SessionStopped += new CaptchaCallbacks.CaptchaHandler(OnCaptchaRemoved);
			Core.DownloadCore.GetInstance().LinkChecking += new LinkCallbacks.LinkCompletedHandler(OnLinkChecking);
			Core.DownloadCore.GetInstance().ShutdownRequested += new Callbacks.SimpleCallback(OnShutdownRequested);
			Messenger.Default.Register<NotificationMessage<LinkInfo>>(this, OnLinkDetected);
			Core.DownloadCore.GetInstance().StartDownloads();
			// Reset before the thread starts, so starting again after StopService runs the loop
			// again.
			stopRequested = false;
			speedThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(SpeedUpdateLoop));
			speedThread.Start();
		}

		private void OnLinkDetected(NotificationMessage<LinkInfo> message)
		{
			// Other notification strings are ignored. applyToAll starts false for each message, so
			// one link's choice does not carry over to the next.
			if (message.Notification == "LinkDetected" && autoStartDetected) {
				bool applyToAll = false;
				TryStartDownload(message.Content, ref applyToAll);
			}
		}

		private void OnShutdownRequested()
		{
			RequestExit();
		}

		private void SpeedUpdateLoop(object state)
		{
			while (!stopRequested) {
				// The core speed is multiplied by 1000 and truncated, e.g. 1.2345 becomes 1234;
				// the list is refreshed every 500 ms.
				ServiceLocator.ServiceHub.GetInstance().GetMainViewModel().UpdateDirectDownloadSpeed(( int )(Core.DownloadCore.GetInstance().GetCurrentSpeed() * 1000d));
				System.Threading.Thread.Sleep(500);
			}
		}

		private void OnLinkChecking(LinkInfo link, bool fileExists, out bool cancelDownload, out bool cancelOther, out bool interchangeable, out bool allInterchangeable)
		{
			// The out flags are whatever the dialog returns and go straight back to the core.
			LinkDialogs.LinkDialogHelper.ShowLinkCheckDialog(link, fileExists, out cancelDownload, out cancelOther, out interchangeable, out allInterchangeable);
		}

		private void OnCaptchaRemoved(CaptchaItem captcha)
		{
			Messenger.Default.Send(new NotificationMessage<CaptchaItem>(captcha, "CaptchaRemoved"));
		}

		private void OnNewCaptcha(CaptchaItem captcha)
		{
			Messenger.Default.Send(new NotificationMessage<CaptchaItem>(captcha, "NewCaptcha"));
		}

		private void OnDownloadRemoved(Downloader downloader)
		{
			ServiceLocator.ServiceHub.GetInstance().GetDownloadList().RemoveItem(downloader.UID);
		}

		private void OnDownloadUpdated(Downloader downloader)
		{
			DownloadItemDirect item = ServiceLocator.ServiceHub.GetInstance().GetDownloadList().FindItem(downloader.UID);
			// Updates for downloaders with no matching list item are dropped.
			if (item != null) {
				item.Update(downloader);
			}
		}

		private void OnDownloadAdded(Downloader downloader)
		{
			DownloadItemDirect item = new DownloadItemDirect(downloader);
			ServiceLocator.ServiceHub.GetInstance().GetDownloadList().AddItem(item);
			if (pendingSelectLinks.Contains(downloader.Url)) {
				pendingSelectLinks.Remove(downloader.Url);
				ServiceLocator.ServiceHub.GetInstance().GetDownloadList().SelectItem(item);
			}
		}

		public void DetectLinks(string links, bool fromContainer, bool autoStart = false)
		{
			// Sent before the check starts, so listeners learn about it before any link results
			// arrive.
			Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("LinkDetectionStarted"));
			autoStartDetected = autoStart;
			Core.DownloadCore.GetInstance().DownloadSites.CheckLinks(links, fromContainer);
		}

		public void CancelLinkDetection()
		{
			Core.DownloadCore.GetInstance().DownloadSites.CancelSearch();
		}

		public override void StopService()
		{
			stopRequested = true;
			Core.DownloadCore.GetInstance().StopDownloads();
		}

		internal void MoveDownloadUp(DownloadItemDirect item)
		{
			// Any exception from Move is discarded, so the call returns normally. The other three
			// move methods below behave the same way.
			try {
				Core.DownloadCore.GetInstance().downloadGroups.Move(item.NativeDownloader, MoveDirection.Up);
			} catch {
			}
		}

		internal void MoveDownloadDown(DownloadItemDirect item)
		{
			try {
				Core.DownloadCore.GetInstance().downloadGroups.Move(item.NativeDownloader, MoveDirection.Down);
			} catch {
			}
		}

		internal void MoveDownloadToFirst(DownloadItemDirect item)
		{
			try {
				Core.DownloadCore.GetInstance().downloadGroups.Move(item.NativeDownloader, MoveDirection.First);
			} catch {
			}
		}

		internal void MoveDownloadToLast(DownloadItemDirect item)
		{
			try {
				Core.DownloadCore.GetInstance().downloadGroups.Move(item.NativeDownloader, MoveDirection.Last);
			} catch {
			}
		}

		private bool EnsureTermsAccepted(LinkInfo link)
		{
			// A null link fails. A type with stored acceptance (key "TOS_" plus the type), no
			// downloader, or no terms link passes without a dialog. Otherwise the result is the
			// user's answer.
			if (link == null) {
				return false;
			}
			if (TheConfig.Instance.Config.GetBool("TOS_" + link.Type, false)) {
				return true;
			}
			Downloader downloader = Core.DownloadCore.GetInstance().DownloadSites.GetDownloaderFor(link, false);
			if (downloader == null) {
				return true;
			}
			string tosLink = downloader.GetTOSLink();
			if (string.IsNullOrEmpty(tosLink)) {
				return true;
			}
			bool accepted = false;
			if (LinkDialogs.LinkDialogHelper.ConfirmTermsOfService(link.Type, tosLink)) {
				// Saved at once, so later links of the same type skip the dialog.
				TheConfig.Instance.Config.SetProperty("TOS_" + link.Type, true);
				TheConfig.Instance.Config.SaveProperties();
				accepted = true;
			}
			return accepted;
		}

		internal bool TryStartDownload(LinkInfo link, ref bool applyToAll, bool select = false)
		{
			if (!EnsureTermsAccepted(link)) {
				return false;
			}
			// The URL is queued before AddDownload, so OnDownloadAdded finds it if the core raises
			// DownloadAdded during that call.
			if (select) {
				pendingSelectLinks.Add(link.Link);
			}
			Downloader downloader = Core.DownloadCore.GetInstance().AddDownload(link, false, false, ref applyToAll);
			if (downloader != null) {
				downloader.Password = link.Password;
			}
			// Drops the queued URL when the core did not create a downloader, so it is not
			// selected later.
			if (downloader == null & select) {
				pendingSelectLinks.Remove(link.Link);
			}
			return downloader != null;
		}

		public void ImportContainer(string path)
		{
			string password = "";
			// The password is filled in by DecodeContainer. Here it is only checked for the log
			// line.
			List<string> links = Core.DownloadCore.GetInstance().DownloadSites.DecodeContainer(path, ref password);
			if (links != null && links.Count > 0) {
				string joined = string.Join(System.Environment.NewLine, links.ToArray());
				// Container links are joined one per line and detected with auto-start on.
				DetectLinks(joined, true, true);
			}
			if (password != null && password.Length > 0) {
				Log.Instance.DoLog(Log.LogImportance.Normal, "Password for package links is set");
			}
		}

		public bool PreDetect(string text)
		{
			return Core.DownloadCore.GetInstance().DownloadSites.PredetectLinks(text);
		}

		public void HandleCompletedDownload(Downloader downloader, bool deleteFile)
		{
			// Downloads that are not complete are cancelled rather than removed.
			if (downloader.State != DownloadState.Complete) {
				downloader.Cancel();
				return;
			}
			if (deleteFile) {
				// The download is removed before its file is deleted. An exception from either
				// step is discarded, and after a failed removal the file is left in place.
				try {
					Core.DownloadCore.GetInstance().RemoveDownload(downloader);
					System.IO.File.Delete(downloader.GetFilePath());
				} catch {
				}
			} else {
				Core.DownloadCore.GetInstance().RemoveDownload(downloader);
			}
		}

		public SortedDictionary<string, KeyValuePair<string, int>> GetSiteNames(bool premiumOnly, bool includeUnrestrictors, bool includeDownloaders = true)
		{
			return Core.DownloadCore.GetInstance().GetSiteNames(premiumOnly, includeUnrestrictors, includeDownloaders);
		}

		public override void ResumeService()
		{
			Core.DownloadCore.GetInstance().RefreshSettings();
		}

		internal void RemoveCompletedDownloads(bool removeFiles, bool removeVideos)
		{
			List<Downloader> completed = new List<Downloader>();
			// Matches are collected first and removed in a second loop, so the enumerated
			// collection is not changed during iteration.
			foreach (Downloader downloader in Core.DownloadCore.GetInstance().downloadGroups.GetAllDownloads()) {
				if (downloader.State == DownloadState.Complete) {
					// Videos and other files are filtered by separate flags; e.g. removeFiles true
					// with removeVideos false removes only completed non-video downloads.
					if (downloader.IsOnLineVideo & removeVideos) {
						completed.Add(downloader);
					} else if (!downloader.IsOnLineVideo & removeFiles) {
						completed.Add(downloader);
					}
				}
			}
			foreach (Downloader downloader in completed) {
				Core.DownloadCore.GetInstance().RemoveDownload(downloader);
			}
		}

		public override bool CanExit(bool force = false)
		{
			bool blocked;
			// Blocked only when no downloads are pending and the shutdown guard refuses. Whenever
			// the pending count is non-zero, exit is allowed.
			if (Core.DownloadCore.GetInstance().CountPendingDownloads(force) == 0) {
				blocked = !SystemChecks.ShutdownGuard.GetInstance().CanShutdown();
			} else {
				blocked = false;
			}
			return !blocked;
		}

		public override bool CanStop()
		{
			// Stopping is refused while the core reports any download that is decrypting.
			return !Core.DownloadCore.GetInstance().HasDecryptingDownloads();
		}
	}
}
