/*
 * Entry point: passes a single FileForwarderService to ServiceBase.Run, which keeps the process
 * running the service.
 */
using System.ServiceProcess;

namespace ZaltaTra
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new FileForwarderService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
