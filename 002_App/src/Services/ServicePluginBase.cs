namespace Services
{
	/// <summary>
	/// A service of the program's hub: started, stopped and resumed by it, and asked whether
	/// the program may exit.
	/// </summary>
	internal abstract class ServicePluginBase
	{
		public abstract void StartService();

		public abstract void StopService();

		public abstract void ResumeService();

		public abstract bool CanExit(bool force = false);

		public abstract bool CanStop();

		/// <summary>
		/// Asks the hub to end the program.
		/// </summary>
		protected void RequestExit()
		{
			ServiceLocator.ServiceHub.GetInstance().RequestExit();
		}
	}
}
