using GalaSoft.MvvmLight;

namespace BitDownloader.Model
{
	/// <summary>
	/// The main window's state: the shown download speed.
	/// </summary>
	internal class MainViewModel : ViewModelBase
	{
		private int directDownloadSpeed;

		/// <summary>
		/// Bytes per second of the direct downloads.
		/// </summary>
		public int DirectDownloadSpeed
		{
			get { return directDownloadSpeed; }
			set { Set(ref directDownloadSpeed, value); }
		}

		public void UpdateDirectDownloadSpeed(int speed)
		{
			DirectDownloadSpeed = speed;
		}

		/// <summary>
		/// The scheduler's 30-second upkeep: lets a pending shutdown go ahead.
		/// </summary>
		public void RunMaintenance()
		{
			Core.DownloadCore.GetInstance().CheckShutdownReady();
		}
	}
}
