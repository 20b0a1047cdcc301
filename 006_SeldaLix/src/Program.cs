using System.ServiceProcess;

namespace SeldaLix
{
    static class SoftSwitchProgram
    {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
        {
			{// Service
				// ServiceBase.Run blocks until the service stops.
				var servicesToRun = new ServiceBase[] { new SoftSwitchService() };
				ServiceBase.Run(servicesToRun);
			} 
        }
    }
}
