using ServiceLocator;
using Services;

namespace SystemChecks
{
	/// <summary>
	/// Tells whether the program may shut down now.
	/// </summary>
	internal class ShutdownGuard
	{
		static ShutdownGuard instance = new ShutdownGuard();

		public static ShutdownGuard GetInstance()
		{
			return instance;
		}

		/// <summary>
		/// True when every service of the hub can stop.
		/// </summary>
		public bool CanShutdown()
		{
			foreach (ServicePluginBase service in ServiceHub.GetInstance().GetServices()) {
				if (!service.CanStop()) {
					return false;
				}
			}
			return true;
		}
	}
}
