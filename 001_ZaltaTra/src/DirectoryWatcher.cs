using System.IO;
using System.Text;
using System;
using ZenreRo.Interface;
using System.Threading;
using System.ServiceModel;
using System.Linq;
using System.Diagnostics;
using System.Net.Mail;
using System.Configuration;

namespace ZaltaTra
{
    /// <summary>
    /// A wrapper around the FileSystemWatcher class
    /// </summary>
    public class DirectoryWatcher
    {
        /// <summary>
        /// The directory path, default path for failed uploads is in this folder under failed subfolder
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Gets or sets the endpoint to send every ne wfile to
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Gets or sets the upload type, currently can be CCDUpload/GenericFileUpload
        /// </summary>
        public string UploadType { get; set; }

        /// <summary>
        /// Specifies how many times to try to open a file before throwing a timeout exception
        /// </summary>
        private int _retryCount { get; set; }

        /// <summary>
        /// Specifies the amount of time (ms) to sleep before trying to reopen a file.
        /// </summary>
        private int _retrySleep { get; set; }

        /// <summary>
        /// Gets or sets the number of days to cleanup files
        /// </summary>
        public int? DeleteAge { get; set; }

        /// <summary>
        /// Gets or sets the archive path
        /// </summary>
        public string ArchivePath { get; set; }

        /// <summary>
        /// Gets or sets the number of days to archive files
        /// </summary>
        public int? ArchiveAge { get; set; }

        /// <summary>
        /// Gets or sets the fullpath to the log file
        /// </summary>
        public string LogFileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether files should be deleted from the folder after the have been uploaded
        /// </summary>
        public bool DeleteOnUpload { get; set; }

        /// <summary>
        /// Gets or sets the list of email triggers
        /// </summary>
        public string EmailTriggers { get; set; }
        
        /// <summary>
        /// Gets or sets ; deliniated list of emails to notify
        /// </summary>
        public string EmailAddresses { get; set; }

        /// <summary>
        /// Gets or sets the number of hours of no files to trigger an email notification 
        /// </summary>
        public int? NoFileAlertTime { get; set; }

        /// <summary>
        /// Stores the last time a new file was fond for email notification purposes
        /// </summary>
        private DateTime? _lastFileCreated = null;

        /// <summary>
        /// Stores the service start time for email notification purposes
        /// </summary>
        private DateTime _watcherStart = DateTime.Now;

        /// <summary>
        /// Set once a no-file alert is sent and cleared by the next created file. It limits the
        /// alert to one email per quiet period.
        /// </summary>
        private bool _isFailedState = false;

        private static readonly int RETRY_COUNT_DEFAULT = 20;
        private static readonly int RETRY_SLEEP_DEFAULT = 500;
        private FileSystemWatcher _watcher = null;
        /// <summary>
        /// Null until the first age scan, so the first call after start always scans.
        /// </summary>
        private DateTime? _lastAgeCheck = null;

        private DirectoryWatcher(string path, string url, string uploadType, string retryCount, string retrySleep, string delAge, string archivePath, string archAge, string logFile, string deleteOnUpload, string emailTriggers,string emailaddresses,string noFileAlertTime)
        {
            _watcherStart = DateTime.Now;
            this.Path = path;
            this.URL = url;
            this.UploadType = uploadType;
            int tmp;
            // Unparsable or missing retry values fall back to the defaults, 20 attempts and 500
            // ms.
            if (int.TryParse(retryCount, out tmp))
            {
                this._retryCount = tmp;
            }
            else
            {
                this._retryCount = RETRY_COUNT_DEFAULT;
            }

            if (int.TryParse(retrySleep, out tmp))
            {
                this._retrySleep = tmp;
            }
            else
            {
                this._retrySleep = RETRY_SLEEP_DEFAULT;
            }
            if (int.TryParse(delAge, out tmp))
            {
                this.DeleteAge = tmp;
            }
            else
            {
                this.DeleteAge = null;
            }
            // Archiving is on only when both the age parses and a path is given. Otherwise both
            // fields are null, so ArchiveAge non-null always implies ArchivePath non-null.
            if (int.TryParse(archAge, out tmp) && !string.IsNullOrEmpty(archivePath))
            {
                this.ArchiveAge = tmp;
                this.ArchivePath = archivePath;
            }
            else
            {
                this.ArchiveAge = null;
                this.ArchivePath = null;
            }
            this.LogFileName = logFile;
            // Only "true" in any letter case turns deleting on. Any other value or null means off.
            this.DeleteOnUpload = (deleteOnUpload != null && deleteOnUpload.ToLower() == "true");

            this.EmailTriggers = emailTriggers;
            this.EmailAddresses = emailaddresses;

            if (int.TryParse(noFileAlertTime, out tmp))
            {
                this.NoFileAlertTime = tmp;
            }
            else
            {
                this.NoFileAlertTime = null;
            }
        }


        /// <summary>
        /// Creates a directory watcher for a given folder
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static DirectoryWatcher CreateDirectoryWatcher(Directory dir)
        {
            return CreateDirectoryWatcher(dir.Path, dir.Destination, dir.UploadType, dir.RetryCount, dir.RetrySleep, dir.DeleteAge, dir.ArchivePath, dir.ArchiveAge, dir.LogFileName, dir.DeleteOnUpload, dir.EmailTriggers,dir.EmailAddresses,dir.NoFileAlertTime);
        }

        /// <summary>
        /// Creates a directory watcher for a given folder
        /// </summary>
        /// <param name="path"></param>
        /// <param name="url"></param>
        /// <param name="retryCount"></param>
        /// <param name="retrySleep"></param>
        /// <returns></returns>
        private static DirectoryWatcher CreateDirectoryWatcher(string path, string url, string uploadType, string retryCount, string retrySleep, string delAge, string archivePath, string archAge, string logFile, string deleteOnUpload, string emailTriggers,string emailaddresses,string noFileAlertTime)
        {
            // Returns null when the folder does not exist, so callers must check the result before
            // use.
            if (System.IO.Directory.Exists(path))
            {
                return new DirectoryWatcher(path, url, uploadType, retryCount, retrySleep, delAge, archivePath, archAge, logFile, deleteOnUpload, emailTriggers,emailaddresses,noFileAlertTime);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Updates the current watcher if there are any changes
        /// </summary>
        /// <param name="newDir"></param>
        /// <param name="updated"></param>
        /// <returns></returns>
        public bool UpdateWatcher(Directory newDir, out string updated)
        {
            // Applies only the settings that differ and returns one "old->new" line per change in
            // updated. Path is not compared, and a running listener is not restarted.
            StringBuilder log = new StringBuilder();
            bool updatedWatcher = false;
            // These defaults match the constructor's, so an unparsable value that was already
            // defaulted is not reported as a change.
            int retryCount = RETRY_COUNT_DEFAULT;
            int retrySleep = RETRY_SLEEP_DEFAULT;
            int? archiveAge = null;
            int? deleteAge = null;
            int? noFileAlert = null;
            int tmp;

            if (int.TryParse(newDir.RetryCount, out tmp))
            {
                retryCount = tmp;
            }
            if (int.TryParse(newDir.RetrySleep, out tmp))
            {
                retrySleep = tmp;
            }
            if (int.TryParse(newDir.ArchiveAge, out tmp))
            {
                archiveAge = tmp;
            }
            if (int.TryParse(newDir.DeleteAge, out tmp))
            {
                deleteAge = tmp;
            }
            if (int.TryParse(newDir.NoFileAlertTime, out tmp))
            {
                noFileAlert = tmp;
            }
            if (URL != newDir.Destination)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("URL:{0}->{1}", URL, newDir.Destination));
                URL = newDir.Destination;
            }
            if (UploadType != newDir.UploadType)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("UploadType:{0}->{1}", UploadType, newDir.UploadType));
                UploadType = newDir.UploadType;
            }
            if (_retryCount != retryCount)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("Retry Count:{0}->{1}", _retryCount, retryCount));
                _retryCount = retryCount;
            }
            if (_retrySleep != retrySleep)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("Retry Sleep:{0}->{1}", _retrySleep, retrySleep));
                _retrySleep = retrySleep;
            }
            // If the new age or path is missing, archiving is switched off. If it was off and both
            // are now given, it is switched on. If it stays on, age and path are updated
            // separately.
            if ((ArchivePath ?? "") != (newDir.ArchivePath ?? "") || ArchiveAge != archiveAge)
            {//there is a change in Archive path or age
                if (this.ArchiveAge != null)
                {//Current watcher has archive on
                    //new value could be:null/0(on-)->null(off-),null(on-)->different aka different path/different age
                    if (archiveAge == null || string.IsNullOrEmpty(newDir.ArchivePath))
                    {//in either case it's turned off
                        updatedWatcher = true;
                        log.AppendLine(string.Format("Archiving:{0}, {1} days->Off", ArchivePath, ArchiveAge.Value));
                        this.ArchiveAge = null;
                        this.ArchivePath = null;
                    }

                }
                // This runs after the switch-off block, so ArchiveAge may just have been cleared
                // here.
                if (ArchiveAge == null && archiveAge != null && !string.IsNullOrEmpty(newDir.ArchivePath))
                {//was off (current watcher) and now is turned on
                    updatedWatcher = true;
                    log.AppendLine(string.Format("Archiving:Off->{0}, {1} days", newDir.ArchivePath, archiveAge));
                    this.ArchiveAge = archiveAge;
                    this.ArchivePath = newDir.ArchivePath;
                }
                else if (!string.IsNullOrEmpty(newDir.ArchivePath) && archiveAge != null)
                {//case if it's on and stays on
                    if (ArchiveAge != null && archiveAge != null && (ArchiveAge.Value != archiveAge.Value))
                    {//if they're on and the age changes
                        updatedWatcher = true;
                        log.AppendLine(string.Format("Archiving age:{0}->{1} days", ArchiveAge.Value, archiveAge.Value));
                        this.ArchiveAge = archiveAge;
                    }
                    if ((ArchivePath ?? "") != (newDir.ArchivePath ?? ""))
                    {//if the path changed
                        updatedWatcher = true;
                        log.AppendLine(string.Format("Archiving Path:{0}->{1}", ArchivePath, newDir.ArchivePath));
                        this.ArchivePath = newDir.ArchivePath;
                    }
                }
            }
            if (DeleteAge != deleteAge)
            {
                updatedWatcher = true;
                // A null age is logged as "Off", meaning no deletion by age.
                log.AppendLine(string.Format("Delete age:{0}->{1} days", (DeleteAge.HasValue ? DeleteAge.Value.ToString() : "Off"), (deleteAge.HasValue ? deleteAge.Value.ToString() : "Off")));
                this.DeleteAge = deleteAge;
            }
            if (this.LogFileName != newDir.LogFileName)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("LogFile:{0}->{1}", (string.IsNullOrEmpty(this.LogFileName) ? "Off" : this.LogFileName), (string.IsNullOrEmpty(newDir.LogFileName) ? "Off" : newDir.LogFileName)));
                this.LogFileName = newDir.LogFileName;
            }
            // Uses the same "true" rule as the constructor, so an unchanged value compares equal.
            bool newDel = (newDir.DeleteOnUpload != null && newDir.DeleteOnUpload.ToLower() == "true");
            if (newDel != DeleteOnUpload)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("DeleteOnUpload:{0}->{1}", DeleteOnUpload, newDel));
                DeleteOnUpload = newDel;
            }

            if (EmailTriggers != newDir.EmailTriggers)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("EmailTriggers:{0}->{1}", EmailTriggers, newDir.EmailTriggers));
                EmailTriggers = newDir.EmailTriggers;
            }
            if (EmailAddresses != newDir.EmailAddresses)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("EmailAddresses:{0}->{1}", EmailAddresses, newDir.EmailAddresses));
                EmailAddresses = newDir.EmailAddresses;
            }

            if (NoFileAlertTime != noFileAlert)
            {
                updatedWatcher = true;
                log.AppendLine(string.Format("NoFile AlertTime:{0}->{1} hours", (NoFileAlertTime.HasValue ? NoFileAlertTime.Value.ToString() : "null"), (noFileAlert.HasValue ? noFileAlert.Value.ToString() : "null")));
                NoFileAlertTime = noFileAlert;
            }

            updated = log.ToString();
            return updatedWatcher;
        }

        /// <summary>
        /// Starts the watcher
        /// </summary>
        public void StartListener()
        {
            // Restarting resets the no-file timer base.
            _watcherStart = DateTime.Now;
            // A second start replaces the old watcher rather than adding another handler.
            if (_watcher != null)
            {//stop the watcher and create a new one if it already exists
                this.StopListener();
            }
            // Without a URL no watcher is created, so the folder is still checked for ages but no
            // files are sent.
            if (!string.IsNullOrEmpty(this.URL))
            {
                _watcher = new FileSystemWatcher();

                _watcher.Path = this.Path;
                _watcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime;

                // Only creations are handled. Renames and later writes to an existing file do not
                // trigger an upload.
                _watcher.Created += new FileSystemEventHandler(_watcher_Created);

                _watcher.EnableRaisingEvents = true;
                EventLog.WriteEntry("FileForwarderService", "Listener Started");
            }
        }

        /// <summary>
        /// Event handler for the file created event
        /// </summary>
        /// <param name="sender">The FileSystemWatcher that triggered the event</param>
        /// <param name="e">Event Details</param>
        private void _watcher_Created(object sender, FileSystemEventArgs e)
        {
            // Set before the log-file check, so creating the log file also resets the no-file
            // timer.
            _lastFileCreated = DateTime.Now;
            try
            {
                //Files could be streaming in or anything with the ending being LogFile will not
                //be accepted and avoid finally sending each line of the logfile
                if (e.FullPath != this.LogFileName)
                {
                    EventLog.WriteEntry("FileForwarderService", string.Format("File found Path:{0}\tName:{1}", e.FullPath, e.Name));
                    WriteToLogFile(string.Format("File found Path:{0}\tName:{1}", e.FullPath, e.Name));
                    byte[] file = GetFileBytes(e.FullPath, _retryCount, _retrySleep);
                    Exception error;
                    if (SendFile(this.URL, this.UploadType, file, out error))
                    {
                        WriteToLogFile(string.Format("File {0} sent to {1}", e.FullPath, this.URL));
                        if (this.DeleteOnUpload)
                        {
                            File.Delete(e.FullPath);
                            WriteToLogFile(string.Format("Deleted {0} after uploading", e.FullPath));
                        }
                    }
                    else
                    {
                        string msg = string.Format("File {0} sent FAILED to {1}", e.FullPath, this.URL);

                        
                        if (error != null)
                        {
                            if (error.InnerException == null)
                            {
                                msg += "\r\n" + string.Format("Excetion Thrown\r\nMessage:{0}\r\nStackTrace:{1}", error.Message, error.StackTrace);
                            }
                            else
                            {
                                msg += "\r\n" + string.Format("Excetion Thrown\r\nMessage:{0}\r\nStackTrace:{1}\r\nInner Exception Message:{2}\r\nInner StackTrace:{3}", error.Message, error.StackTrace, error.InnerException.Message, error.InnerException.StackTrace);
                            }
                        }
                        WriteToLogFile(msg);
                        SendEmail(EmailTriggerEvents.UnableToSend, msg);
                        // Failed files are moved aside only when DeleteOnUpload is on. Otherwise
                        // they stay in the watched folder. The moved name keeps the original name
                        // and adds a timestamp and ".failed", so repeated failures of the same
                        // name do not collide unless they happen within the same second.
                        if (this.DeleteOnUpload)
                        {
                            if (!System.IO.Directory.Exists(this.Path + "\\Failed"))
                            {
                                System.IO.Directory.CreateDirectory(this.Path + "\\Failed");
                            }
                            string failedFileName = e.Name + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".failed";
                            WriteToLogFile(string.Format("Moving to failed folder and renaming to {0} ", failedFileName));
                            System.IO.File.Move(e.FullPath, this.Path + "\\Failed\\" + failedFileName);
                        }
                        
                    }
                }
                // Any created file clears the failed state, including the log file when it is
                // first created. The recovery email goes out under the NoNewFiles trigger.
                if (_isFailedState)
                {
                    SendEmail(EmailTriggerEvents.NoNewFiles, "A file has been received. This returns the service to a non-failed state");
                    _isFailedState = false;
                }
            }
            catch (Exception ex)
            {
                string msg = "";
                if (ex.InnerException == null)
                {
                    msg = string.Format("Path:{0}\tName:{1}\r\n{2}\r\n{3}", e.FullPath, e.Name, ex.Message, ex.StackTrace);
                }
                else
                {
                    msg = string.Format("Path:{0}\tName:{1}\r\n{2}\r\n{3}\r\nInnerException Msg:{4}\r\n{5}", e.FullPath, e.Name, ex.Message, ex.StackTrace, ex.InnerException.Message, ex.InnerException.StackTrace);
                }
                EventLog.WriteEntry("FileForwarderService", msg);
                WriteToLogFile(msg);
                SendEmail(EmailTriggerEvents.UnableToOpenFile, msg);
            }
        }

        /// <summary>
        /// Stops the watcher
        /// </summary>
        public void StopListener()
        {
            if (_watcher != null)
            {
                // Detach the handler before disposing so no further events reach this instance.
                _watcher.Created -= new FileSystemEventHandler(_watcher_Created);
                _watcher.Dispose();
                _watcher = null;
            }
        }

        /// <summary>
        /// Checks the folder for files older than what they need to be
        /// </summary>
        public void CheckFileAges()
        {
            if (!_isFailedState)
            {
                // The no-file period is measured from the last created file, or from listener
                // start if none has arrived yet. For example, with NoFileAlertTime 24 and a start
                // at 08:00, the alert fires on the first check at or after 08:00 the next day.
                // _isFailedState keeps it from repeating on every later check.
                if (this.NoFileAlertTime != null && DateTime.Now.Subtract(_lastFileCreated ?? _watcherStart).TotalHours >= this.NoFileAlertTime.Value)
                {
                    SendEmail(EmailTriggerEvents.NoNewFiles, "\r\nNo files received since " + (_lastFileCreated ?? _watcherStart));
                    _isFailedState = true;
                }
            }
            // Ages are checked at most once per day: the scan runs again on the first call of a
            // later day than the last check's.
            if (_lastAgeCheck != null && DateTime.Today.Subtract(_lastAgeCheck.Value.Date).Days < 1)
            {
                return;
            }
            if (this.ArchiveAge != null || this.DeleteAge != null)
            {
                // The check time is stored only when archiving or deleting is configured, so
                // otherwise the scan is retried on every call.
                _lastAgeCheck = DateTime.Now;
                DirectoryInfo dir = new DirectoryInfo(this.Path);
                WriteToLogFile("Checking Ages");
                // GetFiles is not recursive, so the Failed and archive subfolders are not scanned
                // by this loop.
                foreach (FileInfo fi in dir.GetFiles())
                {
                    //don't touch the logfile
                    if (fi.FullName != this.LogFileName)
                    {
                        if (this.ArchiveAge != null)
                        {
                            // Only the creation dates are compared, not the times. With ArchiveAge
                            // 7, a file created at any time on the 1st is moved on the 8th or
                            // later. An age of 0 moves every file.
                            if (fi.CreationTime.Date.AddDays(this.ArchiveAge.Value) <= DateTime.Today)
                            {//time to archive
                                // ArchivePath is relative to the watched folder. Leading
                                // backslashes are trimmed only when building the move and cleanup
                                // paths, not for this existence check.
                                if (!System.IO.Directory.Exists(this.Path + "\\" + this.ArchivePath))
                                {
                                    System.IO.Directory.CreateDirectory(this.Path + "\\" + this.ArchivePath);
                                }
                                WriteToLogFile(string.Format("Moving file {0} to {1} Created:{2}", fi.Name, this.ArchivePath, fi.CreationTime));
                                string archiveFile = this.Path + "\\" + this.ArchivePath.TrimStart(new char[] { '\\' }) + "\\" + fi.Name;
                                // An archived file of the same name is kept: this one gets a
                                // timestamp added, as failed files do.
                                if (File.Exists(archiveFile))
                                {
                                    archiveFile += "." + DateTime.Now.ToString("yyyyMMddHHmmss");
                                }
                                fi.MoveTo(archiveFile);
                            }
                        }
                        else if (this.DeleteAge != null)
                        {
                            if (fi.CreationTime.Date.AddDays(this.DeleteAge.Value) <= DateTime.Today)
                            {
                                WriteToLogFile(string.Format("Deleting file {0} Created:{1}", fi.Name, fi.CreationTime));
                                fi.Delete();
                            }
                        }
                    }
                }
                // Files in the archive keep their creation time, so DeleteAge counts from
                // creation, not from when the file was archived. Until a file is archived there
                // is no archive folder to clean up.
                if (this.ArchiveAge != null && this.DeleteAge != null)
                {//check the archive folder and clean up old files
                    DirectoryInfo archiveDir = new DirectoryInfo(this.Path + "\\" + this.ArchivePath.TrimStart(new char[] { '\\' }));
                    foreach (System.IO.FileInfo fi in archiveDir.Exists ? archiveDir.GetFiles() : new System.IO.FileInfo[0])
                    {
                        //don't touch the logfile
                        if (fi.FullName != this.LogFileName)
                        {
                            if (fi.CreationTime.Date.AddDays(this.DeleteAge.Value) <= DateTime.Today)
                            {
                                WriteToLogFile(string.Format("Deleting file {0} Created:{1}", fi.Name, fi.CreationTime));
                                fi.Delete();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to get the text of a file
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <param name="retryCount">Number of times to try to open the file</param>
        /// <param name="retrySleep">ms to sleep before attempting again</param>
        /// <returns>The file text</returns>
        private static string GetFileText(string filePath, int retryCount, int retrySleep)
        {
            Exception inner = null;
            for (int i = 0; i < retryCount; i++)
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    try
                    {
                        // Opening with FileShare.None fails while another process still holds the
                        // file, so this open is a test for whether the writer has finished. The
                        // handle is closed at once and the file is then read separately.
                        File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                        return File.ReadAllText(filePath);
                    }
                    catch (Exception ex)
                    {
                        inner = ex;
                        Thread.Sleep(retrySleep);
                    }
                }
            }
            throw new TimeoutException("File took too long to be released", inner);
        }

        /// <summary>
        /// Attempts to read the bytes of a file
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <param name="retryCount">Number of times to try to open the file</param>
        /// <param name="retrySleep">ms to sleep before attempting again</param>
        /// <returns>A bytearray of the filebytes</returns>
        private static byte[] GetFileBytes(string filePath, int retryCount, int retrySleep)
        {
            Exception inner = null;
            for (int i = 0; i < retryCount; i++)
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    try
                    {
                        // Opening with FileShare.None fails while another process still holds the
                        // file, so this open is a test for whether the writer has finished. The
                        // handle is closed at once and the file is then read separately.
                        File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                        return File.ReadAllBytes(filePath);
                    }
                    catch (Exception ex)
                    {
                        inner = ex;
                        // Only a failed open or read waits here. If the file does not exist, the
                        // loop uses up its attempts without sleeping. With the defaults of 20
                        // attempts and 500 ms, a locked file is waited on for about 10 seconds
                        // before giving up.
                        Thread.Sleep(retrySleep);
                    }
                }
            }
            // This is reached after retryCount attempts. A retryCount of zero or less throws at
            // once with a null inner exception. The caller's catch reports this as
            // UnableToOpenFile.
            throw new TimeoutException("File took too long to be released", inner);
        }

        /// <summary>
        /// Sends a file to the endpoint using the interface client
        /// </summary>
        /// <param name="interfaceEndpoint">Interface endpoint</param>
        /// <param name="bytes">The file to send</param>
        /// <param name="retry">If the IIS is recycling we should retry once</param>
        /// <returns>True if sent</returns>
        private static bool SendFile(string interfaceEndpoint,string uploadType, byte[] bytes, out Exception error, bool retry = true)
        {
            bool success = false;
            error = null;
            InterfaceClient client = null;
            try
            {
                client = new InterfaceClient();
                client.Endpoint.Address = new EndpointAddress(interfaceEndpoint);

                if (String.IsNullOrEmpty(uploadType))
                {
                    string file = Encoding.UTF8.GetString(bytes);
                    // Without an upload type, the bytes are decoded as UTF-8 text and sent as a
                    // CCD upload. A service return of 0 counts as success, and any other value is
                    // a failure with a null error.
                    success = client.CCDUpload(file) == 0;
                }
                else
                {
                    success = client.GenericFileUpload(uploadType, bytes) == 0;
                }
            }
            catch (Exception ex)
            {
                if (retry)
                {
                    // The nested call passes retry=false, so an upload is tried at most twice. The
                    // error from the second try is the one handed back.
                    return SendFile(interfaceEndpoint, uploadType, bytes, out error, false);
                }
                else
                {
                    EventLog.WriteEntry("FileForwarderService", "Upload Type:" + (string.IsNullOrEmpty(uploadType) ? "N/A" : uploadType) + "\r\n" + ex.Message + ex.StackTrace, EventLogEntryType.Error);
                    error = ex;
                }
            }
            finally
            {
                // A faulted channel must be aborted, because Close would throw. An opened one is
                // closed normally. A client whose constructor threw is null.
                if (client?.State == CommunicationState.Faulted)
                {
                    client.Abort();
                }
                else if (client?.State == CommunicationState.Opened)
                {
                    client.Close();
                }
            }
            return success;
        }

        /// <summary>
        /// Writes to the logfile if one is set
        /// </summary>
        /// <param name="message"></param>
        private void WriteToLogFile(string message)
        {
            // Logging is skipped when no log file is set. Write failures go to the event log and
            // are not rethrown, so logging never stops an upload or a move.
            if (!string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(this.LogFileName))
            {
                try
                {
                    File.AppendAllLines(this.LogFileName, new string[] { string.Format("{0}-{1}", DateTime.Now.ToString("yyyyMMdd HHmmss"), message) });
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("FileForwarderService", "ExceptionThrown trying to write to log file:" + this.LogFileName + "\r\n" + ex.Message + ex.StackTrace, EventLogEntryType.Error);
                }
            }
        }

        private void SendEmail(EmailTriggerEvents e, string message)
        {
            // A send is tried twice. Only the second failure is recorded, in the event log.
            if (ShouldSend(e))
            {
                try
                {
                    SendEmail(this.EmailAddresses, message, this.Path);
                }
                catch (Exception)
                {
                    try
                    {
                        SendEmail(this.EmailAddresses, message, this.Path);
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("FileForwarderService", "ExceptionThrown trying to send email to " + this.EmailAddresses + "\r\n" + ex.Message + ex.StackTrace, EventLogEntryType.Error);
                    }
                }
            }
        }
        private static void SendEmail(string sendTo, string message, string path)
        {
            string from = "no_reply_file_forwarder@mailer.example";
            MailMessage mail = new MailMessage();
            mail.From = new MailAddress(from);
            // Addresses are separated by ';'. Empty entries from doubled or trailing separators
            // are dropped.
            foreach (string r in sendTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                mail.To.Add(new MailAddress(r));
            }
            mail.Subject = "Message from the FileForwarder Service";
            mail.Body = path + "\r\n" + message;

            SmtpClient client = new SmtpClient();
            client.Port = 25;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.UseDefaultCredentials = false;
            // SmtpHost, when set, is the host. Otherwise isQA is compared case-sensitively, so only
            // exactly "true" selects the QA host.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("SmtpHost")))
            {
                client.Host = ConfigurationManager.AppSettings.Get("SmtpHost");
            }
            else if (ConfigurationManager.AppSettings.Get("isQA") == "true")
            {
                client.Host = "192.168.28.4";
            }
            else
            {
                client.Host = "192.168.228.21";
            }
            using (mail)
            using (client)
            {
                client.Send(mail);
            }
        }

        private bool ShouldSend(EmailTriggerEvents e)
        {
            // Both a trigger list and addresses are needed. Triggers match by substring of the
            // event name anywhere in the list.
            if (!string.IsNullOrEmpty(this.EmailTriggers) && !string.IsNullOrEmpty(this.EmailAddresses))
            {
                switch (e)
                {
                    case EmailTriggerEvents.NoNewFiles:
                        return this.EmailTriggers.Contains("NoNewFiles");
                    case EmailTriggerEvents.UnableToOpenFile:
                        return this.EmailTriggers.Contains("UnableToOpenFile");
                    case EmailTriggerEvents.UnableToSend:
                        return this.EmailTriggers.Contains("UnableToSend");
                }
            }
            return false;
        }
        private enum EmailTriggerEvents
        {
            NoNewFiles,
            UnableToOpenFile,
            UnableToSend
        }
    }
}
