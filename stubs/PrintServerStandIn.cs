// Stand-in for the print server: the contract of 004's PrintServiceClient. GetNextPrintJob hands
// out the files dropped into the queue folder (<output>/queue), oldest first, one a call: a file
// in a subfolder is a job for the printer of that name, one directly in the queue names none. Only
// jobs for the printers asked for (supportedPrinters) and jobs that name none are handed out; the
// others stay queued. The file's name is the job's ExportFileName; its copies are 0 (the print
// service's default).
using System.IO;
using System.Linq;
using System.ServiceModel;
using PrintService.PrintServer;

namespace Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class PrintServerStandIn : IPrintService
    {
        private readonly string _queue;
        private int _lastJobID;

        public PrintServerStandIn(string output)
        {
            _queue = Directory.CreateDirectory(Path.Combine(output, "queue")).FullName;
        }

        public PrintJob GetNextPrintJob(PrinterInfo[] supportedPrinters)
        {
            var file = new DirectoryInfo(_queue).GetFiles("*", SearchOption.AllDirectories)
                .Where(f => f.DirectoryName == _queue || supportedPrinters?.Any(p => p.PrinterName == f.Directory.Name) == true)
                .OrderBy(f => f.LastWriteTime).FirstOrDefault();
            if (file == null)
                return null;
            var job = new PrintJob
            {
                PrintJobID = ++_lastJobID,
                PrinterName = file.DirectoryName == _queue ? null : file.Directory.Name,
                FileData = File.ReadAllBytes(file.FullName),
                ExportFileName = file.Name,
            };
            file.Delete();
            return job;
        }
    }
}
