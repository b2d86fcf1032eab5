/*
 * Windows service that runs one HL7Listener per configured port, each on its own thread, and keeps
 * them in Hl7Listeners keyed by port. A five-minute timer rereads the ports setting so that newly
 * added ports start without a restart, while ports already present, including ones since removed
 * from the setting, keep running. Start, the timer, stop and the listener threads all touch the
 * dictionary only while holding a lock on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ZenreRo
{
    public partial class HL7Service : ServiceBase
    {
        public Dictionary<int, HL7Listener> Hl7Listeners;
        public Timer Timer;

        public HL7Service()
        {
            InitializeComponent();
        }



        protected override void OnStart(string[] args)
        {
            Hl7Listeners = new Dictionary<int, HL7Listener>();
            // 5 * 60 * 1000 ms, so setup reruns every five minutes while the service runs.
            Timer = new Timer(5 * 60 * 1000);
            Timer.Elapsed += Timer_Elapsed;
            Timer.AutoReset = true;
            Timer.Start();
            lock (Hl7Listeners)
            {
                SetupHL7Listeners();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (Hl7Listeners)
            {
                // A pass that was already due when the service stopped starts nothing.
                if (Timer.Enabled)
                {
                    SetupHL7Listeners();
                }
            }
        }

        private void SetupHL7Listeners()
        {
            ConfigurationManager.RefreshSection("appSettings");
            // Opened again, since under Mono RefreshSection leaves the cached settings as they were.
            var ports = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["ports"]?.Value;
            // Without a ports setting the service listens on 9400; entries that are not integers
            // are skipped.
            if (string.IsNullOrEmpty(ports)) { ports = "9400"; }
            var portsToConnect = ports.Split(',');
            int port;
            foreach (var p in portsToConnect)
            {
                if (int.TryParse(p, out port) && !Hl7Listeners.ContainsKey(port))
                {
                    Log("Starting HL7 Listener for port " + port);
                    // 3 is the MSH field number that workers read as the facility code.
                    var listener = new HL7Listener(port, 3);
                    Hl7Listeners[port] = listener;
                    // Run returns when the port cannot be bound (or at stop): the port is dropped, so
                    // that a later pass tries it again.
                    var listenerThread = new Thread(() =>
                    {
                        listener.Run();
                        lock (Hl7Listeners)
                        {
                            // Removed only if the entry still holds this instance, so a listener
                            // registered later for the same port is kept.
                            if (Hl7Listeners.TryGetValue(listener.Port, out var current) && current == listener)
                            {
                                Hl7Listeners.Remove(listener.Port);
                            }
                        }
                    });
                    listenerThread.Start();
                }
            }
        }

        protected override void OnStop()
        {
            lock (Hl7Listeners)
            {
                // Listener threads that return during this loop block on the lock, so the
                // dictionary is not changed while it is being enumerated.
                Timer.Stop();
                foreach (var l in Hl7Listeners)
                {
                    l.Value.Stop();
                }
            }
        }

        private void Log(string message)
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine(message);
            }
            else
            {
                // EventLog here is ServiceBase's own log for this service, not the static class
                // that HL7Listener uses.
                EventLog.WriteEntry(message, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Console run: start, wait five seconds, keep running until Enter is pressed, then stop.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            OnStart(args);
            Thread.Sleep(5000);
            Console.ReadLine();
            OnStop();
        }
    }
}
