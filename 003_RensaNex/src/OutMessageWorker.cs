/*
 * Sends queued outgoing messages to their configured destinations over the FTP variants, a shared
 * folder or an HL7 connection. It works either against the EMR database or, when no connection
 * string is given, through the OutMessageService client. Run picks the data source and hands a
 * possibly null data context to ProcessMessages, and every data helper branches on that null to
 * choose the service or the database. ProcessMessages walks the pending IDs in order, re-reads
 * each message, resolves its destination, calls SendOutMessage and writes the outcome back through
 * UpdateOutMessage. A failed send blocks the rest of that destination, and of its group, for the
 * remainder of the pass.
 */
using Lib;
using RensaNex.OutMessageService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace RensaNex
{
    public class OutMessageWorker
    {
        private string _connectionString;
        private string _domainName;
        /// <summary>
        /// Created on the first HL7 send and reused for every later HL7 message handled by this
        /// worker.
        /// </summary>
        private HL7 _hl7Client;

        /// <summary>
        /// Messages are logged only when their level is at most this value; with 2, errors (0),
        /// sent notices (1) and progress lines (2) all reach the event log.
        /// </summary>
        public static int _logFilter = 2;
        /// <summary>
        /// Master switch, checked before the level filter.
        /// </summary>
        private static bool _log = true;

        /// <summary>
        /// Builds a worker for one pass and blocks until ProcessMessages returns or cancellation
        /// surfaces as an OperationCanceledException.
        /// </summary>
        public static void Run(string connStr, string domName, CancellationToken cancellationToken)
        {
            var worker = new OutMessageWorker(connStr, domName);
            worker.Run(cancellationToken);
        }

        private OutMessageWorker(string connStr, string domName)
        {
            _connectionString = connStr;
            _domainName = domName;
        }

        public void Run(CancellationToken cancellationToken)
        {
            // A blank connection string selects service mode: the null context makes every helper
            // call the service client instead of the database.
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                // use the 24 server  oms service instead of interacting with the db directly
                ProcessMessages(null, cancellationToken);
                return;
            }

            // The context lives for the whole pass, so entities loaded by GetOutMessageByID stay
            // tracked and the SubmitChanges in UpdateOutMessage can save them.
            using (var dc = new EMRDataContext(_connectionString))
            {
                ProcessMessages(dc, cancellationToken);
            }
        }

        /// <summary>
        /// Entries go to the event log under the OutMessageProcessorService source, prefixed with
        /// the domain name and a space when one is set.
        /// </summary>
        private void Log(string message, int level)
        {
            if (_log && level <= _logFilter)
                System.Diagnostics.EventLog.WriteEntry("OutMessageProcessorService", (_domainName == null ? "" : _domainName + " ") + message);
        }

        /// <summary>
        /// Database mode returns the IDs of messages with no Sent time and a nonzero StatusID,
        /// oldest Created first; a failed message keeps Sent null and so comes back on the next
        /// pass.
        /// </summary>
        private static int[] GetPendingMessageIDs(EMRDataContext dc)
        {
            if (dc == null)
            {
                //call the service
                using (var service = new OutMessageServiceClient())
                {
                    return service.GetPendingMessageIDs();
                }
            }

            return dc.OutMessages
                .Where(o => o.Sent == null && o.StatusID != 0)
                .OrderBy(a => a.Created)
                .Select(o => o.OutMessageID)
                .ToArray();
        }

        /// <summary>
        /// Service mode copies the service's OutgoingMessage field by field into a detached
        /// OutMessage; database mode returns the tracked entity, or null when the ID is not found.
        /// </summary>
        private static OutMessage GetOutMessageByID(EMRDataContext dc, int id)
        {
            if (dc == null)
            {
                //call the service
                using (var service = new OutMessageServiceClient())
                {
                    //convert the IOutgoingMessage to an OutMessage
                    var og = service.GetMessageByID(id);
                    return new OutMessage()
                    {
                        Created = og.Created,
                        Destination = og.Destination,
                        FileName = og.FileName,
                        OutMessageID = og.ID,
                        Parameters = og.Parameters,
                        Path = og.Path,
                        Raw = og.Raw,
                        ReferenceID = og.ReferenceID,
                        ReturnMessage = og.ReturnMessage,
                        Sent = og.Sent,
                        StatusID = og.StatusID,
                        Text = og.Text,
                        Type = og.Type
                    };
                }
            }

            return dc.OutMessages.FirstOrDefault(o => o.OutMessageID == id);
        }

        /// <summary>
        /// In service mode Text and Raw are not copied, so only the remaining fields go back in the
        /// update; in database mode the changes already made on the tracked entity are saved by
        /// SubmitChanges.
        /// </summary>
        private static void UpdateOutMessage(EMRDataContext dc, OutMessage msg)
        {
            if (dc == null)
            {
                var og = new OutgoingMessage()
                {
                    Created = msg.Created,
                    Destination = msg.Destination,
                    FileName = msg.FileName,
                    ID = msg.OutMessageID,
                    Parameters = msg.Parameters,
                    Path = msg.Path,
                    ReferenceID = msg.ReferenceID,
                    ReturnMessage = msg.ReturnMessage,
                    Sent = msg.Sent,
                    StatusID = msg.StatusID,
                    Type = msg.Type
                };

                //call the service
                using (var service = new OutMessageServiceClient())
                {
                    service.UpdateOutgoingMessage(og);
                }
            }
            else
                dc.SubmitChanges();
        }

        private void ProcessMessages(EMRDataContext dc, CancellationToken cancellationToken)
        {
            Log("Processing Messages", 2);
            try
            {
                // Both lists last only for this pass: the names of destinations that failed, and
                // the group IDs of those destinations.
                var inactiveDestinations = new List<string>();
                var failedDestinationGroups = new List<int?>();

                if (cancellationToken.IsCancellationRequested)
                    cancellationToken.ThrowIfCancellationRequested();

                // IDs are fetched once up front and handled in the order returned.
                var pending = GetPendingMessageIDs(dc);

                Log($"{pending.Count()} OutMessages to Process", 2);
                foreach (int id in pending)
                {
                    if (cancellationToken.IsCancellationRequested)
                        cancellationToken.ThrowIfCancellationRequested();

                    //need to get the single message in 3.0 since we can not be sure that all the same message after sendign a message otherwise
                    var msg = GetOutMessageByID(dc, id);

                    // A message that can no longer be found is passed over without logging.
                    if (msg != null)
                    {
                        // Matching is by destination name, the same value added to
                        // inactiveDestinations after a failure.
                        if (inactiveDestinations.Contains(msg.Destination))
                        {
                            Log($"Skipping OutMessageID:{msg.OutMessageID} because of failed destination {msg.Destination}", 2);
                            continue;
                        }

                        //send each message
                        Log("Processing OutMessage " + msg.OutMessageID.ToString(), 2);
                        bool shouldProcess;
                        // shouldProcess false means the destination's status says to hold it; the
                        // message is then left untouched, with nothing logged, and stays pending
                        // for a later pass.
                        var dest = GetDestination(dc, msg.Destination, out shouldProcess);

                        if (shouldProcess)
                        {
                            if (dest != null)
                            {
                                string msgResult;
                                DateTime uploadTime;
                                // A destination without a group shares no group with another, so
                                // only its own failure (inactiveDestinations) skips it.
                                if (dest.GroupID.HasValue && failedDestinationGroups.Contains(dest.GroupID))
                                {
                                    Log($"Skipping OutMessageID:{msg.OutMessageID} because of failed destination group {dest.GroupID.Value}", 2);
                                    continue;
                                }
                                else if (SendOutMessage(dc, dest, msg.OutMessageID, msg.Text, msg.Raw, msg.Path, msg.FileName, msg.Parameters, cancellationToken, out msgResult, out uploadTime))
                                {
                                    // Success records the upload time, which for file methods may
                                    // have moved forward while waiting for a free time-stamped
                                    // name, and sets StatusID 2.
                                    msg.Sent = uploadTime;
                                    msg.ReturnMessage = msgResult;
                                    msg.StatusID = 2;

                                    UpdateOutMessage(dc, msg);
                                    Log($"OutMessage {msg.OutMessageID} sent", 1);
                                }
                                else
                                {
                                    // Failure saves the result text but leaves Sent null, so the
                                    // message stays pending; later messages for the same name or
                                    // group are skipped for the rest of this pass.
                                    msg.ReturnMessage = msgResult;
                                    UpdateOutMessage(dc, msg);

                                    Log($"OutMessage {msg.OutMessageID} failed to send by {(dest.Method ?? "hl7")}\r\nResult Message:{(msgResult == null ? "N/A" : msgResult)}\r\nSkipping Destination {dest.Name} and GroupID {(dest.GroupID.HasValue ? dest.GroupID.Value.ToString() : "NULL")}", 0);
                                    inactiveDestinations.Add(dest.Name);
                                    // A null GroupID can be added here but never matches, since
                                    // the group check above requires HasValue.
                                    failedDestinationGroups.Add(dest.GroupID);

                                    continue;
                                }
                            }
                            else
                                Log("No destination found for OutMessage " + msg.OutMessageID.ToString(), 0);
                        }
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged and rethrown so the caller of Run sees it.
                Log("Task Canceled", 0);
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other exception ends the pass: it is logged at level 0 and swallowed,
                // leaving the remaining IDs for the next pass.
                if (ex.InnerException == null)
                {
                    Log("Exception thrown in ProcessMessages\r\nMessage:\r\n" + ex.Message + "\r\n" + ex.StackTrace, 0);
                }
                else
                {
                    Log("Exception thrown in ProcessMessages\r\nMessage:\r\n" + ex.Message + "\r\nInnerException Message\r\n" + ex.InnerException.Message +"\r\n"+ ex.StackTrace, 0);
                }
            }
        }

        /// <summary>
        /// Returns true when the transport reports success; returnMsg carries the transport's
        /// result text, and sentDateTime the time used for any time-stamped file name. Every
        /// exception is caught below and turned into false, including a cancellation thrown during
        /// the file-name wait, which ProcessMessages then meets at its next token check.
        /// </summary>
        private bool SendOutMessage(EMRDataContext dc, OutboundDestination dest, int messageID, string msgText, byte[] raw, string path, string filename, string parameters, CancellationToken cancellationToken, out string returnMsg, out DateTime sentDateTime)
        {
            sentDateTime = DateTime.Now;
            try
            {
                // Method is compared lowercased; a null or unrecognised method falls to the HL7
                // branch.
                switch ((dest.Method ?? "").ToLower())
                {
                    case "ftp":
                    case "sftp":
                    case "ftps":
                    case "stupidftp":

                        //ftp upload requires full file path
                        if (!string.IsNullOrEmpty(path))
                            filename = path.TrimEnd('/') + "/" + filename;

                        // Folder goes in front of path, giving Folder/path/filename; for example,
                        // folder "out/", path "a" and file "x.txt" give "out/a/x.txt".
                        if (!string.IsNullOrEmpty(dest.Folder))
                            filename = dest.Folder.TrimEnd('/') + "/" + filename;

                        //check file Name Time Stamp
                        string newFileName = null;
                        string error;
                        // Only a name with a [U...] placeholder is checked against the server; a
                        // fixed name passes through unchanged with no existence check.
                        if (DynamicFileNameProcessor(filename, sentDateTime, out newFileName))
                        {
                            bool? exist = null;
                            //if filename is time related it will require a check with the server every wait
                            while ((exist = FileNameExists(dest, newFileName, out error)) == true)
                            {
                                // Each retry waits ten seconds, checks cancellation, then
                                // regenerates the name from the new current time, until the server
                                // reports the name free.
                                System.Threading.Thread.Sleep(10000); //wait 10 sec

                                if (cancellationToken.IsCancellationRequested)
                                    cancellationToken.ThrowIfCancellationRequested();

                                sentDateTime = DateTime.Now;
                                DynamicFileNameProcessor(filename, sentDateTime, out newFileName);
                            }

                            // Null means the existence check itself failed; its error becomes the
                            // result and nothing is uploaded.
                            if (exist == null)
                            {
                                returnMsg = error;
                                return false;
                            }
                        }

                        // Non-empty Raw bytes take priority over Text.
                        if (raw == null || raw.Length == 0)
                        {
                            return FTP.FtpUpload(dest.Method, dest.Server, dest.Port, dest.UserName, dest.Password, newFileName, msgText, out returnMsg);
                        }
                        else
                        {
                            return FTP.FtpUpload(dest.Method, dest.Server, dest.Port, dest.UserName, dest.Password, newFileName, raw, out returnMsg);
                        }

                    case "sharedfolder":
                        //build the server file path
                        filename = BuildSharedFolderPath(dest, path, filename);

                        //check file Name Time Stamp
                        if (DynamicFileNameProcessor(filename, sentDateTime, out newFileName))
                        {
                            bool? exist = null;
                            //if filename is time related it will require a check with the server every wait
                            while ((exist = FileNameExists(dest, newFileName, out error)) == true)
                            {
                                System.Threading.Thread.Sleep(10000); //wait 10 sec

                                if (cancellationToken.IsCancellationRequested)
                                    cancellationToken.ThrowIfCancellationRequested();

                                sentDateTime = DateTime.Now;
                                DynamicFileNameProcessor(filename, sentDateTime, out newFileName);
                            }

                            if (exist == null)
                            {
                                returnMsg = error;
                                return false;
                            }
                        }

                        // Credentials are used only when both user name and password are set;
                        // otherwise the write runs under the process's own identity.
                        if (raw == null || raw.Length == 0)
                        {
                            if (!string.IsNullOrEmpty(dest.UserName) && !string.IsNullOrEmpty(dest.Password))
                            {
                                return SharedDriveFileTransfer.Send(newFileName, msgText, out returnMsg, dest.Server, dest.UserName, dest.Password);
                            }
                            else
                            {
                                return SharedDriveFileTransfer.Send(newFileName, msgText, out returnMsg);
                            }
                        }
                        else if (!string.IsNullOrEmpty(dest.UserName) && !string.IsNullOrEmpty(dest.Password))
                        {
                            return SharedDriveFileTransfer.Send(newFileName, raw, out returnMsg, dest.Server, dest.UserName, dest.Password);
                        }
                        else
                        {
                            return SharedDriveFileTransfer.Send(newFileName, raw, out returnMsg);
                        }
                    case "hl7":
                    case "hl7lto":
                    default:

                        // A FileNameMsgID parameter replaces [FilePlaceHolder] in the text with
                        // another message's file name before sending.
                        if (parameters != null && parameters.Contains("FileNameMsgID"))
                            msgText = ReplaceFileNamePlaceHolder(dc, msgText, parameters);

                        // Without a port the HL7 send fails with a null result, which
                        // ProcessMessages logs as N/A.
                        if (dest.Port != null)
                        {
                            if (_hl7Client == null)
                                _hl7Client = new HL7();

                            // An acknowledgement is requested when the method name is longer than
                            // three characters: "hl7lto" gives true, "hl7" or a missing method
                            // gives false, and any other long unrecognised name also gives true.
                            bool ack = (dest.Method ?? "").Length > 3;
                            return _hl7Client.Send(messageID, msgText, dest.Server, dest.Port.Value, ack, out returnMsg);
                        }
                        else
                        {
                            returnMsg = null;
                            return false;
                        }
                }
            }
            catch (Exception ex)
            {
                // For a wrapped exception the result text carries the inner message instead of the
                // stack trace.
                if (ex.InnerException == null)
                {
                    returnMsg = "Exception thrown Message:\r\n" + ex.Message + "\r\n" + ex.StackTrace;
                }
                else
                {
                    returnMsg = "Exception thrown Message:\r\n" + ex.Message + "\r\n" + "InnerException Message\r\n" + ex.InnerException.Message;
                }

                return false;
            }
        }

        /// <summary>
        /// Prefixes are added innermost first, giving Server\Folder\path\filename, with trailing
        /// backslashes trimmed from each part so none doubles; for example, server \\srv, folder
        /// out, path a and file x.txt give \\srv\out\a\x.txt.
        /// </summary>
        private static string BuildSharedFolderPath(OutboundDestination dest, string path, string filename)
        {
            if (!string.IsNullOrEmpty(path))
                filename = path.TrimEnd('\\') + "\\" + filename;

            if (!string.IsNullOrEmpty(dest.Folder))
                filename = dest.Folder.TrimEnd('\\') + "\\" + filename;

            if (!string.IsNullOrEmpty(dest.Server))
                filename = dest.Server.TrimEnd('\\') + "\\" + filename;
            return filename;
        }

        /// <summary>
        /// Looks up the first destination with this name and a nonzero StatusID. The two modes
        /// differ: through the service a StatusID of 1 returns the destination with shouldProcess
        /// false, while in the database a StatusID of 2 returns null with shouldProcess false. No
        /// match returns null with shouldProcess true.
        /// </summary>
        private static OutboundDestination GetDestination(EMRDataContext dc, string dest, out bool shouldProcess)
        {
            if (dc == null)
            {
                //call the service
                using (var service = new OutMessageServiceClient())
                {
                    var og = service.GetAllOutboundDestinations().FirstOrDefault(o => o.Name == dest && o.StatusID != 0);
                    if (og != null)
                    {
                        //convert to OutboundDestination
                        OutboundDestination outDest = new OutboundDestination()
                        {
                            Folder = og.Folder,
                            GroupID = og.GroupID,
                            Method = og.Method,
                            Name = og.Name,
                            Password = og.Password,
                            Port = og.Port,
                            Server = og.Server,
                            StatusID = og.StatusID,
                            URL = og.URL,
                            UserName = og.UserName
                        };
                        if (og.StatusID == 1)
                        {
                            shouldProcess = false;
                            return outDest;
                        }
                        else
                        {
                            shouldProcess = true;
                            return outDest;
                        }
                    }
                    else
                    {
                        shouldProcess = true;
                        return null;
                    }
                }
            }

            var ret = dc.OutboundDestinations.FirstOrDefault(o => o.Name == dest && o.StatusID != 0);
            if (ret != null && ret.StatusID == 2)
            {
                shouldProcess = false;
                return null;
            }
            else
            {
                shouldProcess = true;
                return ret;
            }
        }


        /// <summary>
        /// FileName patterns and corresponding processing rules [U:dateFormat]
        /// </summary>
        private static bool DynamicFileNameProcessor(string fileName, DateTime uploadTime, out string newFileName)
        {
            // Matches [U], [U:fmt] or [Ufmt], where fmt uses only y, M, m, D, d, H, h, s and
            // underscores; [U:] with no letters also matches and takes the default format.
            const string pattern = @"\[U\:?(?<dateFormat>[yMmDdHhs_]+)?\]";
            var match = Regex.Match(fileName, pattern);
            if (match.Success)
            {
                // Every placeholder in the name is replaced using the format of the first match.
                // With no format, the time is written as yyyyMMddHHmmss.
                if (match.Groups[@"dateFormat"] != null && !string.IsNullOrEmpty(match.Groups[@"dateFormat"].Value))
                    newFileName = Regex.Replace(fileName, pattern, uploadTime.ToString(match.Groups[@"dateFormat"].Value));
                else
                    newFileName = Regex.Replace(fileName, pattern, uploadTime.ToString("yyyyMMddHHmmss"));

                // True tells callers that the name depends on the time and must be checked for
                // collisions.
                return true;
            }

            newFileName = fileName;

            return false;
        }

        /// <summary>
        /// Checks if the full pathFileName is already exists or not. Returns null if unable to check due to some erros.
        /// </summary>
        private static bool? FileNameExists(OutboundDestination dest, string filename, out string error)
        {
            error = null;

            bool? value = null;

            // Methods other than the FTP variants and sharedfolder get null with a null error;
            // SendOutMessage only calls this from those two branches.
            switch ((dest.Method ?? "").ToLower())
            {
                case "ftp":
                case "sftp":
                case "ftps":
                case "stupidftp":
                    value = FTP.FileNameExists(dest.Method, dest.Server, dest.Port, dest.UserName, dest.Password, filename, out error);
                    break;
                case "sharedfolder":
                    value = SharedDriveFileTransfer.FileNameExists(filename, dest.Server, dest.UserName, dest.Password, out error);
                    break;

            }
            return value;
        }

        /// <summary>
        /// Reads a message ID from the parameters and takes that message's file name, prefixed with
        /// its shared-folder path when enabled. It applies the message's Sent time to any [U]
        /// placeholder and puts the result in place of every [FilePlaceHolder] in the text.
        /// </summary>
        private static string ReplaceFileNamePlaceHolder(EMRDataContext dc, string msgTxt, string parameter)
        {
            if (parameter.Contains("FileNameMsgID"))
            {
                // Splitting on ':' and ';' turns "A:1;FileNameMsgID:42" into A, 1, FileNameMsgID,
                // 42, and the scan below returns 42.
                var prms = parameter.Split(':', ';');
                int? id = null;
                if (prms.Length > 2)
                {
                    bool nextOne = false;
                    foreach (var prm in prms)
                    {
                        // The token after FileNameMsgID must parse as an integer; if it doesn't,
                        // the scan goes on looking for a later FileNameMsgID.
                        if (nextOne)
                        {
                            int tmpID;
                            if (int.TryParse(prm, out tmpID))
                            {
                                id = tmpID;
                                break;
                            }
                            else
                                nextOne = false;
                        }
                        if (prm == "FileNameMsgID")
                            nextOne = true;
                    }
                }
                else if (prms.Length == 2 && int.TryParse(prms[1], out int tmpID))
                {
                    // Reached with exactly two parts, as in "FileNameMsgID:42"; the second part is
                    // parsed without checking the first. A single part yields no ID, and the text
                    // comes back unchanged.
                    id = tmpID;
                }

                if (id != null)
                {
                    var msg = GetOutMessageByID(dc, id.Value);
                    if (msg != null)
                    {
                        string fileName = msg.FileName;
                        bool includePath = false;

                        if (dc != null)
                        {
                            // Only the exact values "True" or "true" turn path inclusion on, and
                            // the database setting must also have a nonzero StatusID.
                            var include = dc.SvrSettings.FirstOrDefault(o => o.Name == "plexusintraopoutboundHL7-IncludePath" && o.StatusID != 0);
                            if (include != null && (include.Value == "True" || include.Value == "true"))
                                includePath = true;
                        }
                        else
                        {
                            //if called from web service
                            var include = System.Configuration.ConfigurationManager.AppSettings["plexusintraopoutboundHL7-IncludePath"];
                            // In service mode the same key is read from the application settings
                            // instead.
                            includePath = include == "True" || include == "true";
                        }

                        if (includePath)
                        {
                            bool shouldProcess;
                            // A destination that GetDestination returns as null leaves the bare
                            // file name.
                            var outDest = GetDestination(dc, msg.Destination, out shouldProcess);
                            if (outDest != null)
                            {
                                // Compared case-insensitively, as in SendOutMessage. Only shared
                                // folders get a full path here.
                                if ((outDest.Method ?? "").ToLower() == "sharedfolder")
                                    fileName = BuildSharedFolderPath(outDest, msg.Path, fileName);
                            }
                        }

                        string newFileName;
                        // Sent.Value requires the referenced message to have been sent; without a
                        // Sent time this throws, and SendOutMessage reports the send as failed.
                        DynamicFileNameProcessor(fileName, msg.Sent.Value, out newFileName);
                        // Each backslash becomes \E\, the HL7 escape sequence for the escape
                        // character, so a Windows path survives in the message.
                        msgTxt = msgTxt.Replace("[FilePlaceHolder]", newFileName.Replace(@"\", @"\E\"));
                    }
                }
            }

            return msgTxt;
        }
    }
}
