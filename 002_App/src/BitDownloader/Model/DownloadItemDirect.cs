/*
 * Wraps one core downloader as a bindable item. The constructor keeps the downloader and copies
 * its values once, and each later Update copies fresh values, with every setter raising a change
 * notice through Set.
 */
using GalaSoft.MvvmLight;
using Torvobex;

namespace BitDownloader.Model
{
	/// <summary>
	/// The shown fields of one download, refreshed by Update.
	/// </summary>
	internal class DownloadItemDirect : ViewModelBase
	{
		private string fileName;
		private string state;
		private int progress;
		private int speed;

		public DownloadItemDirect(Downloader downloader)
		{
			NativeDownloader = downloader;
			Update(downloader);
		}

		public Downloader NativeDownloader { get; private set; }

		public string UID
		{
			get { return NativeDownloader.UID; }
		}

		public string FileName
		{
			get { return fileName; }
			set { Set(ref fileName, value); }
		}

		public string State
		{
			get { return state; }
			set { Set(ref state, value); }
		}

		/// <summary>
		/// Percent done.
		/// </summary>
		public int Progress
		{
			get { return progress; }
			set { Set(ref progress, value); }
		}

		/// <summary>
		/// Bytes per second.
		/// </summary>
		public int Speed
		{
			get { return speed; }
			set { Set(ref speed, value); }
		}

		public void Update(Downloader downloader)
		{
			FileName = downloader.FileName;
			State = Utils.StateToString(downloader.State);
			// A complete download always shows 100, whatever the byte counts say.
			if (downloader.State == DownloadState.Complete) {
				Progress = 100;
			} else {
				// The math is in long integers: 2,500 bytes received of 10,000 gives 250000 /
				// 10000 = 25. A size of zero shows 0 instead of dividing by zero.
				Progress = downloader.Size > 0 ? (int)(downloader.GetReceivedBytes() * 100 / (long)downloader.Size) : 0;
			}
			// GetSpeed is scaled by 1000 into the Speed unit, so 1.5 becomes 1500, and the cast
			// drops any fraction.
			Speed = (int)(downloader.GetSpeed() * 1000d);
		}
	}
}
