using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Torvobex;

namespace DownloadLib
{
	/// <summary>
	/// The sites database: finds and checks links, and makes the downloader of a link's site.
	/// Checked links go out with Messenger.Default as "LinkDetected", the end of a search as
	/// "LinkDetectionFinished".
	/// </summary>
	public class DownloadSites : IDownloadSites
	{
		private static readonly Regex LinkPattern = new Regex(@"\b(?:https?|ftp)://[^\s""'<>]+", RegexOptions.IgnoreCase);
		private static readonly Regex FileNamePattern = new Regex(@"filename\s*=\s*""?([^"";]+)", RegexOptions.IgnoreCase);

		private volatile bool cancelRequested;

		public void CheckLinks(string links, bool fromContainer)
		{
			cancelRequested = false;
			Thread search = new Thread(() => Search(links, fromContainer));
			search.IsBackground = true;
			search.Start();
		}

		private void Search(string links, bool fromContainer)
		{
			foreach (Match match in LinkPattern.Matches(links)) {
				if (cancelRequested) {
					break;
				}
				try {
					LinkInfo link = CheckLink(match.Value, fromContainer);
					Log.Instance.DoLog(Log.LogImportance.Normal, "Link detected: " + link.Link + " (" + link.FileName + ", " + link.Size + " bytes)");
					Messenger.Default.Send(new NotificationMessage<LinkInfo>(link, "LinkDetected"));
				} catch (Exception error) {
					Log.Instance.DoLog(Log.LogImportance.Normal, "Link check failed: " + match.Value + " " + error.Message);
				}
			}
			Messenger.Default.Send(new NotificationMessage("LinkDetectionFinished"));
		}

		/// <summary>
		/// Asks the server for the file's name and size.
		/// </summary>
		private LinkInfo CheckLink(string url, bool fromContainer)
		{
			WebRequest request = WebRequest.Create(url);
			request.Method = request is FtpWebRequest ? WebRequestMethods.Ftp.GetFileSize : "HEAD";
			LinkInfo link = new LinkInfo();
			link.Link = url;
			link.UrlProtected = fromContainer;
			link.Type = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? typeof(DownloaderHttp).Name.Replace("Downloader", "") : "";
			using (WebResponse response = request.GetResponse()) {
				Match name = FileNamePattern.Match(response.Headers["Content-Disposition"] ?? "");
				link.FileName = name.Success ? name.Groups[1].Value.Trim() : Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
				if (response.ContentLength >= 0) {
					link.Size = (ulong)response.ContentLength;
				}
			}
			return link;
		}

		public void CancelSearch()
		{
			cancelRequested = true;
		}

		/// <summary>
		/// A new downloader of the site that the link's Type names, or null when no site has it.
		/// </summary>
		public Downloader GetDownloaderFor(LinkInfo link, bool loading)
		{
			Type site = string.IsNullOrEmpty(link.Type) ? null : GetType().Assembly.GetType("DownloadLib.Downloader" + link.Type);
			if (site == null || !site.IsSubclassOf(typeof(Downloader))) {
				return null;
			}
			return (Downloader)Activator.CreateInstance(site, link, loading);
		}

		/// <summary>
		/// The links of a plain-text container file, one a line. Encrypted containers are not
		/// decoded.
		/// </summary>
		public List<string> DecodeContainer(string path, ref string password)
		{
			List<string> links = new List<string>();
			foreach (string line in File.ReadAllLines(path)) {
				if (line.Trim().Length > 0) {
					links.Add(line.Trim());
				}
			}
			return links;
		}

		public bool PredetectLinks(string text)
		{
			return LinkPattern.IsMatch(text);
		}
	}
}
