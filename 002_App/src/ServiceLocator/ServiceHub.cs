/*
 * Acts as the single shared holder of the view-models and the started services. One thread calls
 * Run and waits on an event until another thread calls RequestExit; Run then stops each service in
 * the order it was added.
 */
using System.Collections.Generic;
using System.Threading;
using BitDownloader.Model;
using Services;

namespace ServiceLocator
{
	/// <summary>
	/// Holds the program's services and view-models. Run blocks until an exit is requested,
	/// then stops the services.
	/// </summary>
	internal class ServiceHub
	{
		static ServiceHub instance = new ServiceHub();
		private List<ServicePluginBase> services = new List<ServicePluginBase>();
		private MainViewModel mainViewModel = new MainViewModel();
		private DownloadList downloadList = new DownloadList();
		private ManualResetEvent exitRequested = new ManualResetEvent(false);

		public static ServiceHub GetInstance()
		{
			return instance;
		}

		public DownloadList GetDownloadList()
		{
			return downloadList;
		}

		public MainViewModel GetMainViewModel()
		{
			return mainViewModel;
		}

		public List<ServicePluginBase> GetServices()
		{
			// Returns a copy, so callers and the stop loop walk a snapshot even if services are
			// added meanwhile.
			return new List<ServicePluginBase>(services);
		}

		public void AddService(ServicePluginBase service)
		{
			services.Add(service);
			service.StartService();
		}

		public void RequestExit()
		{
			exitRequested.Set();
		}

		public void Run()
		{
			exitRequested.WaitOne();
			// Reset lets a later Run wait again instead of returning at once.
			exitRequested.Reset();
			foreach (ServicePluginBase service in GetServices()) {
				service.StopService();
			}
		}
	}
}
