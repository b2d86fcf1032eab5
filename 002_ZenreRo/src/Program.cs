/*
 * Entry point: from a console it runs the service in-process until Enter is pressed; otherwise it
 * hands the service to the Windows service control manager.
 */
using System.ServiceProcess;

namespace ZenreRo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (System.Environment.UserInteractive)
            {
                var service = new HL7Service();
                service.TestStartupAndStop(args);
            }
            else
            {
                var servicesToRun = new ServiceBase[]
                {
                    new HL7Service()
                };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
