using System.ServiceProcess;

namespace PrintService {
    static class Program {
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] {
                new PrintServiceHost(),
                new PrinterService()
            };
            // Hands the services to the Service Control Manager; returns when stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
