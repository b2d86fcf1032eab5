// Helpers shared by the four test projects: settings, folders, waiting, the event log and the
// services' own start and stop.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Support
    {
        private static readonly string ConfigFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        private static readonly string OriginalConfig = File.ReadAllText(ConfigFile);

        static Support()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.WriteAllText(ConfigFile, OriginalConfig);
        }

        /// <summary>
        /// Sets appSettings ("key", "value", ...) on top of the test project's App.config, as the
        /// program would read them at its start.
        /// </summary>
        public static void SetAppSettings(params string[] keysAndValues)
        {
            EditAppSettings(keysAndValues);
            // Mono's RefreshSection does nothing: dropping its cached configuration makes the next
            // read open the file again.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(system, null);
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Writes appSettings ("key", "value", ...) on top of the test project's App.config into
        /// the config file, as an edit of a running program's config file would.
        /// </summary>
        public static void EditAppSettings(params string[] keysAndValues)
        {
            var doc = XDocument.Parse(OriginalConfig);
            var settings = doc.Root.Element("appSettings");
            for (var i = 0; i < keysAndValues.Length; i += 2)
            {
                var add = settings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == keysAndValues[i]);
                if (add == null)
                    settings.Add(add = new XElement("add", new XAttribute("key", keysAndValues[i])));
                add.SetAttributeValue("value", keysAndValues[i + 1]);
            }
            doc.Save(ConfigFile);
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "suite-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static bool WaitFor(Func<bool> done, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (done())
                    return true;
            }
            return done();
        }

        /// <summary>
        /// The files in folder whose names start with prefix, as text.
        /// </summary>
        public static string[] Files(string folder, string prefix = "")
        {
            return Directory.GetFiles(folder, prefix + "*").OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// Sends the event log to a new folder (MONO_EVENTLOG_TYPE) and returns it.
        /// </summary>
        public static string NewEventLog()
        {
            var folder = NewFolder();
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            return folder;
        }

        public static string EventLogText(string folder)
        {
            return string.Join("\n", Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories)
                .Select(f => File.ReadAllText(f).Replace("\0", "")));
        }

        public static void Start(ServiceBase service) => Call(service, "OnStart", new object[] { new string[0] });

        public static void Stop(ServiceBase service) => Call(service, "OnStop");

        private static void Call(ServiceBase service, string name, params object[] args)
        {
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
