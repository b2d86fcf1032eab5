/*
 * Listens on one TCP port and starts an HL7InWorker on its own thread for each accepted
 * connection, keeping live workers in a list guarded by _workersLock. Run opens two append-mode
 * files for the port, then blocks in the accept loop until Stop or a bind failure. Stop ends the
 * loop, stops each worker and closes the files. Workers call back into WriteEntry for diagnostics
 * and into WriteDeadLetter for messages they could not deliver.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZenreRo
{
    public class HL7Listener
    {
        private const string EventSource = "ZenreRo";
        /// <summary>
        /// Cleared by Stop; the accept loop sees it only after Stop has closed the listener socket
        /// and AcceptTcpClient has returned or thrown.
        /// </summary>
        private bool _continue;
        private TcpListener _tcpListener;
        /// <summary>
        /// Null until the port is bound. Entries are added on the accept thread and removed by each
        /// worker's Disconnected handler, both under _workersLock.
        /// </summary>
        public List<HL7InWorker> Workers;
        private readonly object _workersLock = new object();

        private StreamWriter _logs;
        private StreamWriter _deadLetters;

        public int Port { get; }
        /// <summary>
        /// Field number in MSH that workers read as the facility code; 0 disables the lookup.
        /// </summary>
        public int CodeFieldSequence { get; }

        public HL7Listener(int listenerPort, int codeField)
        {
            _continue = true;
            Port = listenerPort;
            CodeFieldSequence = codeField;
        }

        public void Run()
        {
            OpenLog();
            StartListener();
        }

        private void OpenLog()
        {
            var logLocation = ConfigurationManager.AppSettings["logLocation"] ?? AppDomain.CurrentDomain.BaseDirectory;
            // deadLetterLog-{port}.txt gets one summary line per undelivered message, and
            // deadLetters-{port}.txt gets the raw message text followed by a blank line. Both are
            // appended to across restarts.
            _logs = File.AppendText(Path.Combine(logLocation, $"deadLetterLog-{Port}.txt"));
            _deadLetters = File.AppendText(Path.Combine(logLocation, $"deadLetters-{Port}.txt"));
        }

        private void CloseLog()
        {
            _logs?.Close();
            _deadLetters?.Close();
        }

        private void StartListener()
        {
            try
            {
                _tcpListener = new TcpListener(IPAddress.Any, Port);
                _tcpListener.Start();
            }
            catch (Exception ex)
            {
                // On a bind failure the files are closed and Run returns, which lets the service
                // drop this listener and try the port again later.
                WriteEntry("Unable to listen to Port " + Port + " " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                CloseLog();
                return;
            }

            Workers = new List<HL7InWorker>();


            while (_continue)
            {
                try
                {
                    //wait for a connection
                    var client = _tcpListener.AcceptTcpClient();

                    WriteEntry("TcpClient connected: " + client.Client.RemoteEndPoint, System.Diagnostics.EventLogEntryType.Information);

                    var hl7In = new HL7InWorker(client, this);
                    hl7In.Disconnected += worker_Disconnected;
                    var workerThread = new Thread(hl7In.Connected);
                    // Held until the worker is added, so that its removal cannot come first.
                    lock (_workersLock)
                    {
                        workerThread.Start();
                        Workers.Add(hl7In);
                    }
                }
                catch (Exception ex)
                {
                    // After Stop closes the listener, AcceptTcpClient throws and ends up here; the
                    // loop then sees _continue cleared and exits.
                    WriteEntry("Could not start listener: " + ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        private void worker_Disconnected(object sender, EventArgs e)
        {
            lock (_workersLock)
            {
                Workers.Remove((HL7InWorker) sender);
            }
        }

        public void WriteEntry(string msg, EventLogEntryType type)
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine(msg);
            }
            else
            {
                // Outside console mode, messages go to the Windows event log under the source
                // "ZenreRo".
                EventLog.WriteEntry(EventSource, msg, type);
            }
        }

        /// <summary>
        /// Called from worker threads. The raw message goes to the dead-letter file, and a line
        /// with its control id, type, source address, facility code, port and receive time goes to
        /// the log file. The exception and one level of inner exception follow when given, and both
        /// writers are flushed on every call.
        /// </summary>
        public void WriteDeadLetter(DateTime received, string type, string source, string controlId, string facilityCode, int port, string msg, Exception ex = null)
        {
            _deadLetters.WriteLine(msg);
            _deadLetters.WriteLine();
            _deadLetters.Flush();
            _logs.WriteLine("Unable to deliver message with id: " + controlId + " type: " + type + " source:" + source + " facilityCode: " + facilityCode + " port:" + port + " received: " + received);
            if (ex != null)
            {
                _logs.WriteLine("\t Exception: " + ex.Message);
                _logs.WriteLine(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    _logs.WriteLine("\t Inner Exception: " + ex.InnerException.Message);
                    _logs.WriteLine(ex.InnerException.StackTrace);
                }
                _logs.WriteLine();
            }
            _logs.Flush();
        }

        public void Stop()
        {
            try
            {
                WriteEntry("Stopping", System.Diagnostics.EventLogEntryType.Information);
                _continue = false;
                _tcpListener?.Stop();
                lock (_workersLock)
                {
                    // Holding the lock stops worker removals from changing the list during
                    // ForEach; each worker's Disconnected handler waits until it is released.
                    Workers?.ForEach(w => w.Stop());
                }
            }
            catch (Exception ex)
            {
                WriteEntry("Error while stopping service: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                // The files are closed even if stopping a worker throws.
                CloseLog();
            }
        }
    }
}
