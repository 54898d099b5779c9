using System.ServiceProcess;

namespace SOLRILIO.WEBAPI.HostService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Only this one service runs in the process; the call blocks until the service control
            // manager stops it.
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] 
            { 
                new SOLRILIOWEBAPIHostService()
            };
            ServiceBase.Run(servicesToRun);
        }
    }
}
