/*
 * End-to-end xUnit tests of FileForwarderService. Each test instance gets fresh folders, a fresh
 * event log and stubs started on _received, where received uploads and mails appear as files that
 * Support.Files filters by name. Start writes Directories.xml, points the DirectoriesFile setting
 * at it, starts the service and shortens its timer so ticks come quickly. Files are placed by
 * moving them in, either finished or still held open. Assertions poll with Support.WaitFor, and
 * Dispose stops the stubs and then the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Tests;
using Xunit;

namespace ZaltaTra.Tests
{
    public class WatcherTests : IDisposable
    {
        private const string Url = Stubs.Program.InterfaceAddress;
        /// <summary>
        /// xUnit builds a new instance for each test, so these folders and this log are never
        /// shared between tests.
        /// </summary>
        private readonly string _received = Support.NewFolder();
        private readonly string _root = Support.NewFolder();
        private readonly string _events = Support.NewEventLog();
        private readonly IDisposable _stubs;
        /// <summary>
        /// Started through Support.Start instead of the service control manager.
        /// </summary>
        private readonly FileForwarderService _service = new FileForwarderService();

        public WatcherTests()
        {
            _stubs = Stubs.Program.Start(_received);
        }

        public void Dispose()
        {
            _stubs.Dispose();
            Support.Stop(_service);
        }

        private string Folder(string name)
        {
            return System.IO.Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        }

        /// <summary>
        /// A Directory element of the directories file for the folder name under the test's root.
        /// </summary>
        private string Dir(string name, string attributes)
        {
            // The log file sits beside the folder and is named after it plus ".log", which is why
            // the tests read folder + ".log".
            return $"<Directory Path=\"{Path.Combine(_root, name)}\" LogFileName=\"{Path.Combine(_root, name + ".log")}\" {attributes}/>";
        }

        private void WriteDirectories(params string[] directories)
        {
            // Matches the DirectoriesList/Directories shape that the service's XmlSerializer
            // reads. Rewriting the file while the service runs is picked up on the next tick.
            File.WriteAllText(Path.Combine(_root, "Directories.xml"), $"<DirectoriesList><Directories>{string.Concat(directories)}</Directories></DirectoriesList>");
        }

        private void Start(params string[] directories)
        {
            WriteDirectories(directories);
            Support.SetAppSettings("DirectoriesFile", Path.Combine(_root, "Directories.xml"));
            Support.Start(_service);
            // Must come after Support.Start, because OnStart creates a new 60-second Timer.
            // Setting Interval on a running System.Timers.Timer restarts its countdown, so ticks
            // then come every 300 ms.
            _service.Timer.Interval = 300;
        }

        /// <summary>
        /// Moves a finished file into folder, as a file arrives from another program.
        /// </summary>
        private void Drop(string folder, string name, string text)
        {
            // The file is written outside the watched folder and then moved in, so it appears
            // there complete in a single step.
            File.WriteAllText(Path.Combine(_root, name), text);
            File.Move(Path.Combine(_root, name), Path.Combine(folder, name));
        }

        /// <summary>
        /// Moves a file into folder while still holding it open, as its writer would.
        /// </summary>
        private FileStream Hold(string folder, string name)
        {
            // FileShare.None keeps the service from opening the moved file until the returned
            // stream is disposed. The UTF-8 bytes include "é", so the upload shows whether the
            // encoding survives.
            var writer = new FileStream(Path.Combine(_root, name), FileMode.Create, FileAccess.Write, FileShare.None);
            var text = System.Text.Encoding.UTF8.GetBytes("<a>é</a>");
            writer.Write(text, 0, text.Length);
            writer.Flush();
            File.Move(Path.Combine(_root, name), Path.Combine(folder, name));
            return writer;
        }

        private string[] Mails(int count)
        {
            // Waits until at least count mail files exist, then returns all of them in the order
            // Support.Files gives.
            Assert.True(Support.WaitFor(() => Support.Files(_received, "Mail").Length >= count));
            return Support.Files(_received, "Mail");
        }

        [Fact]
        public void New_file_is_read_when_released_uploaded_logged_and_deleted()
        {
            var ccd = Folder("ccd");
            var pdf = Folder("pdf");
            // ccd retries 50 times, 100 ms apart, so about 5 s, which outlasts the 1 s hold below,
            // and it deletes after upload. pdf has UploadType 4, which routes it to
            // GenericFileUpload-4, and it keeps its file because DeleteOnUpload is not set.
            Start(Dir("ccd", $"Destination=\"{Url}?ccd\" DeleteOnUpload=\"true\" RetryCount=\"50\" RetrySleep=\"100\""),
                Dir("pdf", $"Destination=\"{Url}?pdf\" UploadType=\"4\""));

            using (Hold(ccd, "a.xml"))
                Thread.Sleep(1000);
            Drop(pdf, "b.pdf", "%PDF");

            // Two uploads must arrive, and a.xml must be gone because of DeleteOnUpload.
            Assert.True(Support.WaitFor(() => Support.Files(_received).Length == 2 && !File.Exists(Path.Combine(ccd, "a.xml"))));
            Assert.Equal("<a>é</a>", Support.Files(_received, "CCDUpload-Interface_ccd").Single());
            Assert.Equal("%PDF", Support.Files(_received, "GenericFileUpload-4-Interface_pdf").Single());
            Assert.True(File.Exists(Path.Combine(pdf, "b.pdf")));
            Assert.Contains($"Deleted {Path.Combine(ccd, "a.xml")} after uploading", File.ReadAllText(ccd + ".log"));
            Assert.Contains($"File {Path.Combine(pdf, "b.pdf")} sent to {Url}?pdf", File.ReadAllText(pdf + ".log"));
        }

        [Fact]
        public void Failed_upload_is_emailed_and_moved_to_Failed_and_locked_file_is_reported()
        {
            var dir = Folder("out");
            // The upload to the closed address is expected to fail after 3 tries. The address list
            // contains an empty entry between ";;", and both real recipients must still receive
            // the mail.
            Start(Dir("out", "Destination=\"http://127.0.0.1:8799/Closed\" DeleteOnUpload=\"true\" RetryCount=\"3\" RetrySleep=\"100\" " +
                "EmailTriggers=\"UnableToSend,UnableToOpenFile\" EmailAddresses=\"ops@example.com;;it@example.com\""));

            Drop(dir, "a.txt", "a");
            var mail = Mails(1).Single();
            Assert.Contains("RCPT TO:<ops@example.com>", mail);
            Assert.Contains("RCPT TO:<it@example.com>", mail);
            Assert.Contains($"File {Path.Combine(dir, "a.txt")} sent FAILED to http://127.0.0.1:8799/Closed", mail);
            Assert.True(Support.WaitFor(() => !File.Exists(Path.Combine(dir, "a.txt"))));
            // The failed file is moved into a Failed subfolder and renamed with a 14-digit stamp
            // and ".failed".
            Assert.Matches(@"^a\.txt\.\d{14}\.failed$", Path.GetFileName(System.IO.Directory.GetFiles(Path.Combine(dir, "Failed")).Single()));
            Assert.Contains("sent FAILED", File.ReadAllText(dir + ".log"));

            // b.txt stays locked beyond the retries, which triggers the UnableToOpenFile mail as
            // the second mail.
            using (Hold(dir, "b.txt"))
                Assert.Contains("File took too long to be released", Mails(2).Last());
        }

        [Fact]
        public void CheckFileAges_archives_deletes_and_alerts_once_until_a_file_comes()
        {
            var archived = Folder("archived");
            var deleted = Folder("deleted");
            var quiet = Folder("quiet");
            var fresh = Folder("fresh");
            Folder("archived/old");
            // Ages come from last write times set that many days back. For archived (ArchiveAge 2,
            // DeleteAge 5), a3 at 3 days moves into old and a0 stays. In old, a9 at 9 days is
            // deleted and a4 at 4 days is kept. old/a3 already holds the name a3, so one of the
            // two files carries a 14-digit suffix. For deleted (DeleteAge 2), d3 goes and d1
            // stays.
            foreach (var (folder, name, days) in new[] { (archived, "a3", 3), (archived, "a0", 0), (archived, "old/a9", 9), (archived, "old/a4", 4), (archived, "old/a3", 1), (deleted, "d3", 3), (deleted, "d1", 1) })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
                File.SetLastWriteTime(Path.Combine(folder, name), DateTime.Now.AddDays(-days));
            }
            Start(Dir("archived", "ArchivePath=\"old\" ArchiveAge=\"2\" DeleteAge=\"5\""),
                Dir("deleted", "DeleteAge=\"2\""),
                Dir("quiet", $"Destination=\"{Url}?quiet\" NoFileAlertTime=\"0\" EmailTriggers=\"NoNewFiles\" EmailAddresses=\"ops@example.com\""),
                Dir("fresh", "ArchivePath=\"old\" ArchiveAge=\"2\" DeleteAge=\"5\""));

            // NoFileAlertTime 0 makes quiet alert on the first tick.
            Assert.Contains("No files received since", Mails(1).Single());
            Assert.Equal(new[] { "a0" }, System.IO.Directory.GetFiles(archived).Select(Path.GetFileName));
            Assert.Matches(@"^a3 a3\.\d{14} a4$", string.Join(" ", System.IO.Directory.GetFiles(Path.Combine(archived, "old")).Select(Path.GetFileName).OrderBy(f => f)));
            Assert.Equal(new[] { "d1" }, System.IO.Directory.GetFiles(deleted).Select(Path.GetFileName));
            Thread.Sleep(1000);
            // After about three more 300 ms ticks there is still one mail, so the alert is sent
            // once and not on every tick.
            Assert.Single(Support.Files(_received, "Mail"));
            // fresh has no files to age and must produce no event-log entry naming its path.
            Assert.DoesNotContain(fresh, Support.EventLogText(_events));

            Drop(quiet, "q.txt", "q");
            // A file arriving in quiet clears the alert and sends a second mail saying so.
            Assert.Contains("returns the service to a non-failed state", Mails(2)[1]);
        }

        [Fact]
        public void Edited_directories_file_updates_adds_and_drops_watchers_and_missing_folder_is_skipped()
        {
            var kept = Folder("kept");
            var dropped = Folder("dropped");
            var added = Folder("added");
            // missing is never created, so only two watchers start and the third is logged as
            // absent.
            Start(Dir("kept", $"Destination=\"{Url}?one\""), Dir("dropped", $"Destination=\"{Url}?dropped\""), Dir("missing", $"Destination=\"{Url}?missing\""));

            // The rewrite changes kept's URL from ?one to ?two, drops dropped and missing, and
            // adds added.
            WriteDirectories(Dir("kept", $"Destination=\"{Url}?two\""), Dir("added", $"Destination=\"{Url}?added\""));
            Assert.True(Support.WaitFor(() => Support.EventLogText(_events).Contains($"URL:{Url}?one->{Url}?two")));
            Assert.True(Support.WaitFor(() => Support.EventLogText(_events).Contains("Stopping " + dropped)));
            Drop(kept, "k.txt", "k");
            Drop(dropped, "d.txt", "d");
            Drop(added, "n.txt", "n");

            // Exactly two uploads: d.txt stays unsent because its watcher was stopped.
            Assert.True(Support.WaitFor(() => Support.Files(_received).Length == 2));
            // With no UploadType, kept's file goes to CCDUpload at the new ?two URL.
            Assert.Equal("k", Support.Files(_received, "CCDUpload-Interface_two").Single());
            Assert.Equal("n", Support.Files(_received, "CCDUpload-Interface_added").Single());
            Assert.Contains($"Directory {Path.Combine(_root, "missing")} does not exist", Support.EventLogText(_events));
        }
    }
}
