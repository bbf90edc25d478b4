using System.ServiceProcess;

namespace DalvaTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new WhatsAppService() 
			};
            // Run blocks until the service control manager stops every service in the array, so
            // nothing after it runs while the service is alive.
            ServiceBase.Run(ServicesToRun);
        }
    }

}
