/*
 * Exposes a JSON-over-HTTP contract with a status check and a print operation that takes base64
 * PDF content, picks a printer name from app settings and passes the bytes to the static Print
 * method. Print writes the bytes to a temporary .pdf file, runs the configured PDF reader once per
 * copy and then tries to delete the file. ServerPrintService also calls Print directly for jobs it
 * downloads. PrintRecord returns 0 on success and -1 if decoding or printing throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Reflection;
using System.Configuration;
using System.Runtime.Serialization;

namespace PrintService {
    [DataContract]
    public class PrintServiceInfo {
        [DataMember]
        public string Status { get; set; }
    }

    [DataContract]
    public class ReportContent {
        [DataMember]
        public string Content { get; set; }
    }

    [ServiceContract]
    public interface IPrintClientService {
        [OperationContract]
        [WebGet(BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json, UriTemplate = "GetInfo")]
        PrintServiceInfo GetInfo();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "PrintRecord?printerId={printerId}&numCopies={numCopies}")]
        int PrintRecord(ReportContent obj, int printerId, int numCopies);
    }

    public class ClientPrintService : IPrintClientService {
        public bool _continue = true;

        public PrintServiceInfo GetInfo() {
            return new PrintServiceInfo {
                Status = "OK",
            };
        }

        public int PrintRecord(ReportContent obj, int printerId, int numCopies) {
            EventLog.WriteEntry("PrintServiceHost", "Begin Print Record");
            var printerName = ConfigurationManager.AppSettings["PrinterName"];
            var printers = ConfigurationManager.AppSettings["Printers"];
            var numCopiesString = ConfigurationManager.AppSettings["NumCopies"];
            
            // A request for 0 copies falls back to the NumCopies setting, and to 1 if that setting
            // is missing or not an integer: "3" gives 3 copies, "abc" gives 1.
            if(numCopies == 0) {//attempt to set the number of copies
                if (!int.TryParse(numCopiesString, out numCopies))
                    numCopies = 1;
            }
            // A printerId of 0 keeps the PrinterName setting. Any other id is looked up in
            // Printers, and the first matching entry wins. For example, "Front|1; Back|2" with
            // printerId 2 gives "Back". With no match, PrinterName stays as it was.
            if (printerId != 0) {//we use the printerid - printer name map from the printer name
                //always parse the printerName if it is postive we will use it
                if (!string.IsNullOrEmpty(printers)) {
                    //we assume we have a list of printers as string in format 'Printer Name|Printer Id; ...
                    //split the list into an array
                    string[] printerList = printers.Split(';');
                    foreach (var printer in printerList) {
                        string[] mapping = printer.Split('|');
                        // Entries without exactly one '|' or with a non-integer id are skipped.
                        if(mapping.Length == 2) {
                            string map_printerName = mapping[0].Trim();
                            string map_printerId = mapping[1].Trim();
                            int map_id = 0;
                            if(int.TryParse(map_printerId, out map_id)) {
                                if(printerId == map_id) {
                                    printerName = map_printerName;
                                    break;//exit the for loop
                                }
                            }
                        }
                    }
                }
            }
            try {
                // Invalid base64 throws here, and the catch below turns it into -1.
                byte[] bytes = Convert.FromBase64String(obj.Content);
                Print(printerName, numCopies, bytes);
            }
            catch (Exception ex) {
                EventLog.WriteEntry("PrintServiceHost", ex.Message + ex.StackTrace);
                return -1;
            }
            return 0;
        }

        public static void Print(string printerName, int numCopies, byte[] bytes) {
            // PdfReaderPath is resolved relative to the entry assembly's folder.
            var pdfReader = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ConfigurationManager.AppSettings["PdfReaderPath"]);
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            File.WriteAllBytes(path, bytes);
            // Double quotes are stripped so the name stays one quoted argument, and a null name
            // becomes an empty argument.
            var safePrinterName = (printerName ?? string.Empty).Replace("\"", string.Empty);
            var arguments = $"-t \"{path}\" \"{safePrinterName}\"";
            var process = new Process();
            var startInfo = new ProcessStartInfo(pdfReader, arguments) {
                CreateNoWindow = true,                
            };
            process.StartInfo = startInfo;
            // Each copy is a separate run of the reader, so a count of 0 or below prints nothing.
            // A failed run is logged and the loop goes on to the next copy.
            for (int i = 0; i < numCopies; i++) {
                EventLog.WriteEntry("PrinterService", $"Attempting to print via: {pdfReader} {arguments}");
                try {
                    if (process.Start()) {
                        // 100000 ms is 100 seconds; a reader still running after that is killed.
                        if (!process.WaitForExit(100000)) {
                            EventLog.WriteEntry("PrinterService", $"Attempting to print via: {pdfReader} {arguments}\n" +
                                "Unable to print file after 100 seconds");
                            process.Kill();
                        }
                    }
                }
                catch(Exception ex) {
                    EventLog.WriteEntry("PrinterService", $"Attempting to print via: {pdfReader} {arguments}\n" +
                        $"Unable to print file, Exception:\n{ex.Message} \n{ex.StackTrace}",
                        EventLogEntryType.Error);
                }
            }
            process.Dispose();

            // Opening the file with FileShare.None succeeds only when no other process holds it.
            // Each failure waits 500 ms, for at most 20 tries, or about 10 seconds. If the file is
            // already gone, no delete is tried.
            for (int i = 0; i < 20; i++) {
                if (File.Exists(path)) {
                    try {
                        var fileStream = File.Open(path, FileMode.Open, FileAccess.Write, FileShare.None);
                        fileStream.Close();
                        File.Delete(path);
                        return;
                    }
                    catch {
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }
    }
}
