using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.IO;
using System.Configuration;
using System.Threading;
using System.ServiceModel;

namespace PrintService {
    /// <summary>
    /// Polling loop that reports the known printers to the print server, then prints or exports
    /// each job it gets back.
    /// </summary>
    public class ServerPrintService {
        private string[] _ignorePrinters;
        private string []_ignorePrintersContaining;
        /// <summary>
        /// Static, so it is shared by all instances. Only the WMI path in GetPrinters sets it.
        /// </summary>
        private static PrintServer.PrinterInfo _defaultPrinter = null;
        PrintServer.PrinterInfo[] _printerInfos = null;
        private int _refreshTime = 600000;

        public ServerPrintService() {
            ConfigureService();
        }

        /// <summary>
        /// Falls back to the first known printer when no default was found, which is always the
        /// case with the Printers setting. An empty printer list throws here, and Run's outer catch
        /// logs it.
        /// </summary>
        private string GetDefaultPrinter() {
            return string.IsNullOrEmpty(_defaultPrinter?.PrinterName) ? _printerInfos[0].PrinterName : _defaultPrinter.PrinterName;
        }

        public void Run() {
            string exportPrinterName = ConfigurationManager.AppSettings["ExportPrinterName"];

            while (true) {//infinite loop
                PrintServer.PrintServiceClient client = null;
                PrintServer.PrintJob printJob = null;
                try {
                    //STEP 0: Establish client service instance
                    client = new PrintServer.PrintServiceClient();

                    // The printer list is built once and reused for the life of the process.
                    if (_printerInfos == null)
                        _printerInfos = GetPrinters();
                    //STEP 1: download the print job from the server
                    do {
                        printJob = null;
                        try {
                            printJob = client.GetNextPrintJob(_printerInfos);
                        }
                        catch (Exception ex) {
                            EventLog.WriteEntry("PrinterService", "Unable to fetch print jobs. " +
                                $"Exception:\n{ex.Message}\n{ex.StackTrace}",
                                EventLogEntryType.Error);
                        }

                        // A null job, including one from a failed fetch, jumps to the loop
                        // condition and ends the batch before the sleep. Otherwise jobs are
                        // fetched back to back.
                        if (printJob == null) continue;

                        EventLog.WriteEntry("PrinterService", $"Downloaded job: {printJob.PrintJobID} based on printer list: {string.Join(",",_printerInfos.Select(pi =>pi.PrinterName))}" );
                        //ensure the printer name is not assigned, because
                        //if the printer name doesn't exist, would be better to print to the default printer
                        if (string.IsNullOrEmpty(printJob.PrinterName)) {
                            printJob.PrinterName = GetDefaultPrinter();
                            EventLog.WriteEntry("PrinterService", $"Assigning default printer:{printJob.PrinterName}");
                        }
                        
                        //record the time setting
                        Stopwatch timer = new Stopwatch();
                        timer.Start();
                        // Export is chosen by exact, case-sensitive match with ExportPrinterName,
                        // which GetPrinters also reports to the server.
                        if (printJob.PrinterName == exportPrinterName) {
                            EventLog.WriteEntry("PrinterService", $"Exporting job: {printJob.PrintJobID}, based on printer name: {printJob.PrinterName}" );                            
                            ExportFile(printJob);
                        }
                        else {
                            EventLog.WriteEntry("PrinterService", $"Printing job: {printJob.PrintJobID}, to printer: {printJob.PrinterName}");
                            int numCopies = GetNumCopies(printJob);
                            ClientPrintService.Print(printJob.PrinterName, numCopies, printJob.FileData);                            
                        }
                        timer.Stop();

                        EventLog.WriteEntry("PrinterService",
                            $"Completed print of job:{printJob.PrintJobID} in  {timer.ElapsedMilliseconds} miliseconds");

                    } while (printJob != null);
                }
                catch (Exception ex) {
                    // Any exception while printing or exporting, such as an FTP error or a
                    // non-numeric Port, ends the current batch. The remaining jobs are fetched
                    // after the next sleep.
                    EventLog.WriteEntry("PrinterService", $"Unable to process print job {printJob?.PrintJobID}. " +
                        $"Exception:\n{ex.Message}\n{ex.StackTrace}",
                        EventLogEntryType.Error);
                }
                finally {
                    // Close on a faulted channel throws, so a faulted client is aborted instead.
                    if (client != null && client.State != CommunicationState.Faulted) {
                        client.Close();
                    }
                    else if (client != null) {
                        client.Abort();
                    }
                }
                Thread.Sleep(_refreshTime);
            }
        }

        private int GetNumCopies(PrintServer.PrintJob printJob) {
            int numCopies = printJob.NumCopies;
            // 0 means use the NumCopies setting, or 1 when that is missing or non-numeric.
            // Negative counts pass through and print nothing.
            if (numCopies == 0) {
                var numCopiesString = ConfigurationManager.AppSettings["NumCopies"];
                if (!int.TryParse(numCopiesString, out numCopies))
                    numCopies = 1;
            }
            return numCopies;                    
        }

        private void ExportFile(PrintServer.PrintJob printJob) {
            //STEP 2: pick the method we will use to export:
            string method = ConfigurationManager.AppSettings["ExportMethod"];
            // ExportMethod is matched case-insensitively to 'ftp' or 'sharedfolder'. Any other
            // value exports and logs nothing. The strings returned by both export methods are not
            // used.
            if (!string.IsNullOrEmpty(method)) {
                if (!string.IsNullOrEmpty(printJob.ExportFileName)) {
                    //STEP 3: call the method
                    if (method.ToLower() == "ftp") {//call the ftp export method
                        FtpFile(printJob);
                    }
                    else if (method.ToLower() == "sharedfolder") {
                        SaveFile(printJob);                        
                    }
                }
                else {
                    EventLog.WriteEntry("PrinterService", "ExportFileName is empty", EventLogEntryType.Error);
                }
            }
            else {
                EventLog.WriteEntry("PrinterService", "Missing AppSettings ExportMethod", EventLogEntryType.Error);
            }            
        }

        /// <summary>
        /// Simple method to Export to SharedFolder
        /// Given the print job object with file data as byte array and export information we will write out the file
        /// In the ServerPrintService.config file, set the following values:
        /// ExportMethod to SharedFolder,
        /// ExportPrinterName to the name of the printer from the printer list that you will use to activate exporting (scanner)
        /// FolderName to the name of the folder as per server machine. This can be relative to the server installation folder
        /// ExportFileName is expected to contain the file name with extension that will be saved to FolderName folder.
    ///         This Can be a relative path as well.
        /// </summary>
        /// <param name="printJob">PrintJob Object to Export</param>
        /// <returns></returns>
        private string SaveFile(PrintServer.PrintJob printJob) {
            string response = "OK";
            string folderName = ConfigurationManager.AppSettings["FolderName"];
            //combine where to save
            var fileName = printJob.ExportFileName;
            if (!string.IsNullOrEmpty(folderName))
                fileName = Path.Combine(folderName, fileName);
            // A relative FolderName resolves against the current directory of the process. The
            // trailing separator keeps base 'C:\out' from accepting 'C:\outside\a.pdf'.
            var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folderName) ? "." : folderName);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(fileName);
            // Rejects names that resolve outside the base folder. For example, FolderName
            // 'exports' with ExportFileName '..\a.pdf' is refused.
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase)) {
                EventLog.WriteEntry("PrinterService", $"ExportFileName {printJob.ExportFileName} is outside of {baseFolder}", EventLogEntryType.Error);
                return "ExportFileName is outside of FolderName";
            }
            EventLog.WriteEntry("PrinterService", $"Writing to {fileName}", EventLogEntryType.Information);
            File.WriteAllBytes(fileName, printJob.FileData);
            EventLog.WriteEntry("PrinterService", $"Done writing to {fileName}", EventLogEntryType.Information);
            return response;
        }

        /// <summary>
        /// Simple method to Export to FTP
        /// Given the print job object with file data as byte array and FTP information we will Move the file
        /// Upon success we will return OK otherwise we will return a message from FTP
        /// </summary>
        /// <param name="printJob">PrintJob Object to Export</param>
        /// <returns></returns>
        private string FtpFile(PrintServer.PrintJob printJob) {
            string response = "OK";

            string host = ConfigurationManager.AppSettings["Host"];
            string port = ConfigurationManager.AppSettings["Port"];
            string username = ConfigurationManager.AppSettings["Username"];
            string password = ConfigurationManager.AppSettings["Password"];
            string useSSL = ConfigurationManager.AppSettings["UseSSL"];
            string useSSH = ConfigurationManager.AppSettings["UseSSH"];
            string folderName = ConfigurationManager.AppSettings["FolderName"];
            //have so many configuration options because you never know what they will use

            string path = "";
            //combine where to save
            if (!string.IsNullOrEmpty(folderName))
                path = $"{folderName}/{path}";
            // FolderName 'in' with ExportFileName 'r.pdf' gives 'in/r.pdf'.
            string fileName = $"{path}{printJob.ExportFileName}";

            // UseSSH and UseSSL must be exactly lowercase 'true'. A value such as 'True' leaves
            // them off. SSH takes precedence over SSL.
            if (useSSH == "true") {//if SSH is enabled we should use SFTP as per requirement, but SFTP is not FTPS
                // An empty Port passes null. A non-numeric one throws from int.Parse.
                if (!Lib.FTP.FtpUpload("sftp", host, string.IsNullOrEmpty(port) ? (int?)null : int.Parse(port), username, password, fileName, printJob.FileData, out response))
                    EventLog.WriteEntry("PrinterService", $"Unable to upload {fileName} by SFTP: {response}", EventLogEntryType.Error);
            }
            else {//just handle FTP standard
                //Get the object used to communicate with the server.
                FtpWebRequest request = (FtpWebRequest)FtpWebRequest.Create($"ftp://{host}:{port}/{fileName}");
                request.Credentials = new NetworkCredential(username, password);
                request.EnableSsl = useSSL == "true";
                request.Method = WebRequestMethods.Ftp.UploadFile;

                byte[] fileContents = printJob.FileData;
                request.ContentLength = fileContents.Length;
                using (Stream requestStream = request.GetRequestStream()) {
                    requestStream.Write(fileContents, 0, fileContents.Length);
                }

                // Transfer errors throw out of GetRequestStream or GetResponse. On success the
                // server's status text is returned.
                using (FtpWebResponse responseFtp = (FtpWebResponse)request.GetResponse()) {
                    response = responseFtp.StatusDescription;
                }
            }

            return response;
        }

        private void ConfigureService() {
            try {
                string printqueuerefreshsec = ConfigurationManager.AppSettings["PrintQueueRefreshSec"];
                string ignoreprinters = ConfigurationManager.AppSettings["IgnorePrinters"];
                string ignoreprinterscontaining = ConfigurationManager.AppSettings["IgnorePrintersContaining"];

                // The setting is in seconds, so 30 becomes 30000 ms. A failed parse leaves
                // _refreshTime at 0, so the else branch restores the 600000 ms default.
                if (Int32.TryParse(printqueuerefreshsec, out _refreshTime)) {
                    _refreshTime = _refreshTime * 1000;
                }
                else {
                    _refreshTime = 600000;
                }

                // Entries are not trimmed. 'Fax, PDF' yields ' PDF' with a leading space, which
                // must then match literally.
                _ignorePrinters = (ignoreprinters ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ignorePrintersContaining = (ignoreprinterscontaining ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch {
                _refreshTime = 600000;
            }
        }

        private PrintServer.PrinterInfo[] GetPrinters() {
            string printers = ConfigurationManager.AppSettings["Printers"];
            List<PrintServer.PrinterInfo> info = new List<PrintServer.PrinterInfo>();
            // With no Printers setting, printers come from WMI, filtered by the ignore lists, and
            // the default is recorded. A configured comma list is taken as is, all marked Online,
            // and the ignore lists do not apply. This differs from the 'Name|Id;' format
            // ClientPrintService reads under the same key.
            if (string.IsNullOrEmpty(printers)) {
                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
                foreach (ManagementObject printer in searcher.Get()) {
                    var pInfo = GetPrinterInfo(printer);
                    if(pInfo != null)
                        info.Add(pInfo);
                }
            }
            else {
                string[] printerArray = printers.Split(',');
                foreach (var printer in printerArray) {
                    info.Add(new PrintServer.PrinterInfo {
                        PrinterName = printer.Trim(),
                        Status = "Online",
                    });
                }
            }
            // The export printer is appended last so the server can route jobs to it, which Run
            // then diverts to ExportFile.
            string exportPrinterName = ConfigurationManager.AppSettings["ExportPrinterName"];
            if (!string.IsNullOrEmpty(exportPrinterName)) {
                info.Add(new PrintServer.PrinterInfo {
                    PrinterName = exportPrinterName.Trim(),
                    Status = "Online",
                });
            }
            return info.ToArray();
        }

        private PrintServer.PrinterInfo GetPrinterInfo(ManagementObject obj) {
            var printer = new PrintServer.PrinterInfo();
            foreach (PropertyData prop in obj.Properties) {
                if (prop.Name == "Name") {
                    printer.PrinterName = prop.Value.ToString();
                    // Ignored printers return null and are left out of the list.
                    if (IgnorePrinter(printer.PrinterName)) return null;
                }
                if (prop.Name == "Default") {
                    bool isDefault = true;
                    // If the value fails to parse, isDefault becomes false, because TryParse
                    // overwrites the initial true. With several defaults, the last one seen wins.
                    Boolean.TryParse(prop.Value.ToString(), out isDefault);
                    if (isDefault)
                        _defaultPrinter = printer;
                }
            }
            return printer;
        }

        private bool IgnorePrinter(string name) {
            foreach (string ignorePrinter in _ignorePrinters) {
                // If its a non-case sesitive match with list of ignore printers return true
                if (name.ToLower() == ignorePrinter.ToLower()) return true;
            }
            // If it contains any non-case sensitive portion of list of printers return true
            foreach (string ignorePrintersContaining in _ignorePrintersContaining) {
                if (name.ToLower().Contains(ignorePrintersContaining.ToLower())) return true;
            }
            return false;
        }
    }
}
