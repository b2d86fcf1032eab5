using System.ServiceModel.Web;
using System.ServiceProcess;

namespace PrintService {
    /// <summary>
    /// Hosts the JSON web service of ClientPrintService (address and binding in the config).
    /// </summary>
    public class PrintServiceHost : ServiceBase {
        private WebServiceHost _host;

        public PrintServiceHost() {
            ServiceName = "PrintServiceHost";
        }

        protected override void OnStart(string[] args) {
            _host = new WebServiceHost(typeof(ClientPrintService));
            _host.Open();
        }

        protected override void OnStop() {
            _host.Close();
        }
    }
}
