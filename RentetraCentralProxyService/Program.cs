using System.ServiceProcess;

namespace Rentetra.CentralProxyService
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
                new CentralProxyService() 
            };
            // Blocks and hands control to the service control manager until every listed service
            // stops.
            ServiceBase.Run(ServicesToRun);

        }

    }
}
