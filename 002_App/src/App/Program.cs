using System;
using System.IO;
using App.LinkManager;
using ServiceLocator;

namespace App
{
	internal static class Program
	{
		/// <summary>
		/// Starts the download service; each argument is a container file, a "/url:" container
		/// link, or text with links. Runs until the hub is asked to exit (Ctrl+C asks too).
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			// Without its sites database the core has told the user and asked the program to exit.
			if (Core.DownloadCore.GetInstance().DownloadSites == null) {
				return;
			}
			ServiceHub hub = ServiceHub.GetInstance();
			LinkManagerPlugin plugin = new LinkManagerPlugin();
			hub.AddService(plugin);
			Torvobex.Log.Instance.DoLog(Torvobex.Log.LogImportance.Status, AppIdentity.GetAppName() + " started");
			foreach (string arg in args) {
				if (File.Exists(arg)) {
					plugin.ImportContainer(arg);
				} else if (arg.StartsWith("/url:")) {
					plugin.DetectLinks(arg.Substring(5), true, true);
				} else {
					plugin.DetectLinks(arg, false, true);
				}
			}
			Console.CancelKeyPress += (sender, e) => {
				e.Cancel = true;
				hub.RequestExit();
			};
			hub.Run();
		}
	}
}
