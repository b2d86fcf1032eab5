/*
 * Hosts one OutMessageProcessorService instance under the Windows service control manager until
 * the service stops.
 */
using System.ServiceProcess;

namespace RensaNex
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new OutMessageProcessorService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
        
    }
}
