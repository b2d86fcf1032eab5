/*
 * Runs the print service end to end against the servers in Stubs.exe: each test writes
 * PrintService.exe.config with its own appSettings into a fresh folder, starts the service there
 * under mono-service, and waits for what it produces. The constructor starts Stubs.exe on the
 * _received folder, and Queue drops job files into that folder's queue for the print server in
 * Stubs.exe to hand out. The checks poll the PDF_SPOOL folder, the export targets and the local
 * event log through Support.WaitFor. Dispose kills the service, when one was started, and
 * Stubs.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Tests;
using Xunit;

namespace PrintService.Tests
{
    /// <summary>
    /// Runs the print service as the README does, under mono-service in a folder of its own, and
    /// the stand-ins in a process of their own without MONO_IOMAP, so that a job's file name may
    /// carry a backslash.
    /// </summary>
    public class PrintServiceTests : IDisposable
    {
        /// <summary>
        /// The service's own HTTP address, where GetInfo and PrintRecord are called; Stubs.exe
        /// listens on 8701 to 8703 and on port 25.
        /// </summary>
        private const string Url = "http://127.0.0.1:8704/PrintService/";
        /// <summary>
        /// Folder that Stubs.exe writes into; its "queue" subfolder is where the print server in
        /// Stubs.exe takes jobs from.
        /// </summary>
        private readonly string _received = Support.NewFolder();
        /// <summary>
        /// The service's working folder: the copied exe and config, service.lock, the spool and any
        /// exports folder all sit here.
        /// </summary>
        private readonly string _folder = Support.NewFolder();
        /// <summary>
        /// Local event log folder, given to the service through MONO_EVENTLOG_TYPE and read back
        /// with Support.EventLogText.
        /// </summary>
        private readonly string _events = Support.NewFolder();
        private readonly Process _stubs;
        /// <summary>
        /// Stays null until Start runs, which Dispose allows for.
        /// </summary>
        private Process _service;

        public PrintServiceTests()
        {
            var start = new ProcessStartInfo("mono", $"Stubs.exe \"{_received}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables.Remove("MONO_IOMAP");
            _stubs = Process.Start(start);
            // Main prints its first line only after Program.Start has opened every host and the
            // SMTP listener, so waiting for it keeps the service from calling a port that nothing
            // listens on yet.
            _stubs.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Waiting for each exit frees the fixed ports before the next test starts new
            // processes on them.
            foreach (var process in new[] { _service, _stubs }.Where(p => p != null))
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        private void Start(string service, params string[] keysAndValues)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // Copied so that service.lock and relative settings such as FolderName "exports"
            // resolve inside _folder.
            foreach (var file in new[] { "PrintService.exe", "Renci.SshNet.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(_folder, file));
            var config = XDocument.Load(Path.Combine(bin, "PrintService.exe.config"));
            // The defaults go first and the test's pairs after, so a test's pair for the same key
            // is written later and wins; a PrintQueueRefreshSec of 1 keeps the polling tests
            // short.
            var settings = new[] { "PdfReaderPath", Path.Combine(bin, "pdfreader"), "PrintQueueRefreshSec", "1" }.Concat(keysAndValues).ToArray();
            for (var i = 0; i < settings.Length; i += 2)
            {
                // Single throws when the key is absent from the built config, so a test can only
                // change or drop keys that file already has.
                var setting = config.Root.Element("appSettings").Elements().Single(e => (string)e.Attribute("key") == settings[i]);
                // A null value drops the key, as the poll test does for IgnorePrinters and
                // IgnorePrintersContaining.
                if (settings[i + 1] == null)
                    setting.Remove();
                else
                    setting.SetAttributeValue("value", settings[i + 1]);
            }
            config.Save(Path.Combine(_folder, "PrintService.exe.config"));

            // The -n: name is PrintServiceHost for the HTTP test and PrinterService for the queue
            // tests; the lock file lands in _folder.
            var start = new ProcessStartInfo("mono-service", $"--debug -l:service.lock -n:{service} PrintService.exe") { WorkingDirectory = _folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + _events;
            // Printed copies end up as files under this folder, in a subfolder per printer, which
            // Spooled reads.
            start.EnvironmentVariables["PDF_SPOOL"] = Path.Combine(_folder, "spool");
            _service = Process.Start(start);
        }

        private void Queue(string printer, string name, string text)
        {
            // An empty printer gives the queue folder itself, which the print server in Stubs.exe
            // treats as a job naming no printer.
            var folder = Directory.CreateDirectory(Path.Combine(_received, "queue", printer)).FullName;
            // The job is written outside the queue and only then moved in, so the print server,
            // which scans the whole queue, never hands out a partly written file.
            File.WriteAllText(Path.Combine(_received, "job"), text);
            // mv keeps a backslash in the name, which File.Move under MONO_IOMAP would not.
            Process.Start(new ProcessStartInfo("mv", $"\"{_received}/job\" \"{folder}/{name}\"") { UseShellExecute = false }).WaitForExit();
        }

        private string[] Spooled(string printer, int count)
        {
            var folder = Path.Combine(_folder, "spool", printer);
            // Waits up to 20 seconds for at least count files, failing with the printer's name;
            // the texts come back sorted by file name.
            Assert.True(Support.WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length >= count), printer);
            return Support.Files(folder);
        }

        private static string Post(string path, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // A non-success answer throws WebException, which fails the test.
                return client.UploadString(Url + path, body);
            }
        }

        [Fact]
        public void GetInfo_answers_and_PrintRecord_prints_its_copies_on_the_mapped_printer()
        {
            // Printers maps ids to names (1 to Front, 2 to Back); Front and 3 copies are the
            // defaults.
            Start("PrintServiceHost", "Printers", "Front|1;Back|2", "PrinterName", "Front", "NumCopies", "3");
            string info = null;
            // DownloadString throws until the service listens, so each failure leaves info null
            // and WaitFor tries again.
            Assert.True(Support.WaitFor(() => { try { info = new WebClient().DownloadString(Url + "GetInfo"); } catch (WebException) { } return info != null; }));
            Assert.Equal("{\"Status\":\"OK\"}", info);

            var pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF mapped"));
            // printerId 2 maps to Back, and numCopies 2 gives two spooled copies.
            Assert.Equal("{\"PrintRecordResult\":0}", Post("PrintRecord?printerId=2&numCopies=2", $"{{\"obj\":{{\"Content\":\"{pdf}\"}}}}"));
            pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF default"));
            // Id 7 is not in Printers and 0 copies are asked for, so the test expects PrinterName
            // Front and NumCopies 3 to apply, as checked below.
            Post("PrintRecord?printerId=7&numCopies=0", $"{{\"obj\":{{\"Content\":\"{pdf}\"}}}}");

            Assert.Equal(new[] { "%PDF mapped", "%PDF mapped" }, Spooled("Back", 2));
            Assert.Equal(new[] { "%PDF default", "%PDF default", "%PDF default" }, Spooled("Front", 3));
        }

        [Fact]
        public void Poll_prints_each_queued_job_on_its_printer_and_polls_again_after_a_failed_export()
        {
            Queue("Export", "x.pdf", "%PDF x");
            // An empty printer queues a job naming no printer; the test expects it on Front,
            // twice, as NumCopies asks.
            Queue("", "a.pdf", "%PDF a");
            Queue("Back", "b.pdf", "%PDF b");
            // No exports folder: the export fails. Without IgnorePrinters the refresh time stays.
            Start("PrinterService", "Printers", "Front,Back", "NumCopies", "2", "IgnorePrinters", null, "IgnorePrintersContaining", null);

            Assert.Equal(new[] { "%PDF a", "%PDF a" }, Spooled("Front", 2));
            Assert.Equal(new[] { "%PDF b", "%PDF b" }, Spooled("Back", 2));
            // Queued only after the earlier jobs printed, so only a later poll, after the failed
            // export, can hand it out.
            Queue("Back", "c.pdf", "%PDF c");
            // Back then holds four files, two of b and two of c.
            Assert.Equal(2, Spooled("Back", 4).Count(text => text == "%PDF c"));
        }

        [Fact]
        public void Export_job_is_written_under_FolderName_and_a_name_leaving_it_is_refused()
        {
            // FolderName "exports" is relative, so the folder sits in the service's working
            // folder.
            Directory.CreateDirectory(Path.Combine(_folder, "exports"));
            Queue("Export", "c.pdf", "%PDF c");
            // The backslash survives in the file name through Queue's mv, so the job's
            // ExportFileName reaches the service as written.
            Queue("Export", @"..\escape.pdf", "%PDF escape");
            Start("PrinterService", "ExportPrinterName", "Export", "ExportMethod", "SharedFolder", "FolderName", "exports");

            Assert.True(Support.WaitFor(() => File.Exists(Path.Combine(_folder, "exports", "c.pdf"))));
            Assert.Equal("%PDF c", File.ReadAllText(Path.Combine(_folder, "exports", "c.pdf")));
            Assert.True(Support.WaitFor(() => Support.EventLogText(_events).Contains(@"ExportFileName ..\escape.pdf is outside of")));
            // Nothing may appear one level above exports either.
            Assert.False(File.Exists(Path.Combine(_folder, "escape.pdf")));
        }

        [Theory]
        [InlineData("2121", "false", "false", "/tmp/suite-servers/ftp/out")]
        [InlineData("2990", "true", "false", "/tmp/suite-servers/ftp/out")]
        [InlineData("2222", "false", "true", "/home/suite/out")]
        public void Export_job_is_uploaded_by_ftp_ftps_or_sftp(string port, string useSsl, string useSsh, string folder)
        {
            // A fresh name each run, so a file left in the server's folder by an earlier run
            // cannot pass the check.
            var name = Guid.NewGuid().ToString("N") + ".pdf";
            Queue("Export", name, "%PDF export");
            // Port, UseSSL and UseSSH pick plain FTP on 2121, FTPS on 2990 or SFTP on 2222; folder
            // is where that server keeps its "out" folder on this machine.
            Start("PrinterService", "ExportPrinterName", "Export", "ExportMethod", "FTP", "FolderName", "out",
                "Port", port, "UseSSL", useSsl, "UseSSH", useSsh);

            Assert.True(Support.WaitFor(() => File.Exists(Path.Combine(folder, name))));
            // The file can exist before its upload ends, so its text is waited for as well.
            Assert.True(Support.WaitFor(() => File.ReadAllText(Path.Combine(folder, name)) == "%PDF export"));
        }

        [Fact]
        public void Missing_ExportMethod_is_logged_as_an_error()
        {
            Queue("Export", "c.pdf", "%PDF c");
            Start("PrinterService", "ExportPrinterName", "Export", "ExportMethod", "");

            Assert.True(Support.WaitFor(() => Support.EventLogText(_events).Contains("Missing AppSettings ExportMethod")));
        }
    }
}
