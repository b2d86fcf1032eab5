/*
 * Windows service that, on its own thread, passes each configured connection string and its name
 * to OutMessageWorker.Run in turn, then waits up to a minute and repeats. OnStart creates the
 * cancellation source and thread that OnStop cancels and joins, so OnStop relies on OnStart having
 * run.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace RensaNex
{
    /// <summary>
    /// Runs OutMessageWorker for every connection string (its name being the domain), then waits a
    /// minute, until stopped.
    /// </summary>
    public class OutMessageProcessorService : ServiceBase
    {
        private CancellationTokenSource _cancellation;
        private Thread _thread;

        public OutMessageProcessorService()
        {
            ServiceName = "OutMessageProcessorService";
        }

        protected override void OnStart(string[] args)
        {
            _cancellation = new CancellationTokenSource();
            _thread = new Thread(() => Process(_cancellation.Token));
            _thread.Start();
        }

        private void Process(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (ConnectionStringSettings connection in ConfigurationManager.ConnectionStrings)
                {
                    try
                    {
                        OutMessageWorker.Run(connection.ConnectionString, connection.Name, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the thread at once, skipping the remaining connections
                        // and the wait.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with the connection name, and the loop moves
                        // on, so one failing connection does not stop the others.
                        EventLog.WriteEntry(connection.Name + " " + ex.Message + ex.StackTrace, EventLogEntryType.Error);
                    }
                }
                // Waiting on the token's handle instead of sleeping lets a stop request wake the
                // thread immediately, not after up to a minute.
                cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMinutes(1));
            }
        }

        protected override void OnStop()
        {
            _cancellation.Cancel();
            // Blocks until the running worker notices cancellation and returns, so the service
            // reports stopped only after processing has ended.
            _thread.Join();
        }
    }
}
