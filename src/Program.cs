using System.ServiceProcess;

namespace CashPOSMQManager
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs under the Service Control Manager. Starting the executable directly does not
            // run OnStart.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new CashPOSMQManager() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
