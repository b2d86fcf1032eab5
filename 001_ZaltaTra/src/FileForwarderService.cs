/*
 * Runs as a Windows service that forwards files from watched folders, with one DirectoryWatcher
 * per folder listed in an XML directories file. On start it deserializes that file into a
 * DirectoriesList, adds a watcher keyed by each entry's Path and starts it, then starts an
 * auto-reset timer. Each tick re-reads the file, adds watchers for new paths, asks existing ones
 * to apply changed settings, stops and removes watchers whose paths disappeared, and runs
 * CheckFileAges on each remaining watcher. The Watchers dictionary is shared by the timer thread
 * and OnStop, and the tick holds a lock on it while it works. Log writes to the console when
 * running interactively and to the service's event log otherwise.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Xml.Serialization;
using Timer = System.Timers.Timer;

namespace ZaltaTra
{
    /// <summary>
    /// Watches the folders listed in the directories file (appSettings "DirectoriesFile") and
    /// re-reads that file every minute.
    /// </summary>
    public class FileForwarderService : ServiceBase
    {
        /// <summary>
        /// Keyed by Directory.Path. A folder that did not exist never becomes a key, so each tick
        /// tries AddWatcher again and logs it as missing again.
        /// </summary>
        public Dictionary<string, DirectoryWatcher> Watchers;
        /// <summary>
        /// Public, and the tests shorten its Interval after the service has started.
        /// </summary>
        public Timer Timer;

        public FileForwarderService()
        {
            ServiceName = "FileForwarderService";
        }

        protected override void OnStart(string[] args)
        {
            Watchers = new Dictionary<string, DirectoryWatcher>();
            foreach (var dir in ReadDirectories())
            {
                AddWatcher(dir);
            }
            // 60 * 1000 ms gives one tick a minute. Elapsed runs on a thread-pool thread, so a
            // slow tick can overlap the next one; the lock below serializes them.
            Timer = new Timer(60 * 1000);
            Timer.Elapsed += Timer_Elapsed;
            Timer.AutoReset = true;
            Timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (Watchers)
            {
                // If reading or parsing the directories file throws, the whole tick is logged and
                // skipped, the current watchers keep running, and the next tick tries again.
                try
                {
                    var dirs = ReadDirectories();
                    foreach (var dir in dirs)
                    {
                        DirectoryWatcher watcher;
                        string updated;
                        // A path that is not yet a key gets a new watcher. For a known path,
                        // UpdateWatcher reports whether its settings changed and describes the
                        // change in updated; the tests expect text such as "URL:old->new" there.
                        if (!Watchers.TryGetValue(dir.Path, out watcher))
                        {
                            AddWatcher(dir);
                        }
                        else if (watcher.UpdateWatcher(dir, out updated))
                        {
                            Log("Updated " + dir.Path + "\r\n" + updated, EventLogEntryType.Information);
                        }
                    }
                    // ToList copies the stale keys first, because removing from a Dictionary while
                    // enumerating its Keys throws. Paths are compared with a case-sensitive !=, so
                    // a path whose case changes is added as new and the old key is stopped.
                    foreach (var path in Watchers.Keys.Where(p => dirs.All(d => d.Path != p)).ToList())
                    {
                        Log("Stopping " + path, EventLogEntryType.Information);
                        Watchers[path].StopListener();
                        Watchers.Remove(path);
                    }
                    foreach (var watcher in Watchers.Values)
                    {
                        // Each watcher has its own try, so one folder that fails its age check
                        // does not stop the checks on the folders after it.
                        try
                        {
                            watcher.CheckFileAges();
                        }
                        catch (Exception ex)
                        {
                            Log(watcher.Path + "\r\n" + ex.Message + ex.StackTrace, EventLogEntryType.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.Message + ex.StackTrace, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Throws if the setting is missing or the file cannot be opened or parsed. In OnStart the
        /// exception escapes the start; in a tick it is caught and logged.
        /// </summary>
        private static List<Directory> ReadDirectories()
        {
            using (var file = File.OpenRead(ConfigurationManager.AppSettings["DirectoriesFile"]))
            {
                return ((DirectoriesList)new XmlSerializer(typeof(DirectoriesList)).Deserialize(file)).Directories;
            }
        }

        private void AddWatcher(Directory dir)
        {
            var watcher = DirectoryWatcher.CreateDirectoryWatcher(dir);
            // A null watcher means the folder is absent. It is logged and left out of Watchers.
            if (watcher == null)
            {
                Log("Directory " + dir.Path + " does not exist", EventLogEntryType.Error);
                return;
            }
            // The indexer overwrites any watcher already stored under the same path.
            Watchers[dir.Path] = watcher;
            watcher.StartListener();
        }

        protected override void OnStop()
        {
            // Timer is still null if OnStart threw before creating it.
            Timer?.Stop();
            foreach (var watcher in Watchers.Values)
            {
                watcher.StopListener();
            }
        }

        private void Log(string message, EventLogEntryType type)
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine(message);
            }
            else
            {
                EventLog.WriteEntry(message, type);
            }
        }
    }
}
