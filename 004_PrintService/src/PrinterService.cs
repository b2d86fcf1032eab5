using System.ServiceProcess;
using System.Threading;

namespace PrintService {
    /// <summary>
    /// Polls the print server for jobs (ServerPrintService) on a background thread.
    /// </summary>
    public class PrinterService : ServiceBase {
        public PrinterService() {
            ServiceName = "PrinterService";
        }

        protected override void OnStart(string[] args) {
            new Thread(new ServerPrintService().Run) { IsBackground = true }.Start();
        }
    }
}
