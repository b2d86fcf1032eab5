// Stand-ins for the outside servers that the four services call (README.md lists them).
// They all run at once on 127.0.0.1 and write what they receive into the folder named on the
// command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public const string InterfaceAddress = "http://127.0.0.1:8701/Interface";
        public const int SmtpPort = 25;
        public const string OutMessageServiceAddress = "http://127.0.0.1:8702/OutMessageService";
        public const string PrintServerAddress = "http://127.0.0.1:8703/PrintServer";

        static void Main(string[] args)
        {
            var output = args.Length > 0 ? args[0] : "stub-output";
            using (Start(output))
            {
                Console.WriteLine("Stand-ins running, writing to " + Path.GetFullPath(output));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Starts every stand-in; disposing the result stops them.
        /// </summary>
        public static IDisposable Start(string outputFolder)
        {
            Directory.CreateDirectory(outputFolder);
            var standIns = new StandIns();
            standIns.Host(new InterfaceStandIn(outputFolder), typeof(IInterfaceStandIn), InterfaceAddress);
            standIns.Add(new SmtpStandIn(outputFolder, SmtpPort));
            standIns.Host(new OutMessageStandIn(outputFolder), typeof(RensaNex.OutMessageService.IOutMessageService), OutMessageServiceAddress);
            standIns.Host(new PrintServerStandIn(outputFolder), typeof(PrintService.PrintServer.IPrintService), PrintServerAddress);
            return standIns;
        }

        /// <summary>
        /// Writes one received item as a new file in the output folder.
        /// </summary>
        public static void Save(string outputFolder, string name, byte[] content)
        {
            lock (typeof(Program))
            {
                var path = Path.Combine(outputFolder, $"{name}-{DateTime.Now:yyyyMMddHHmmssfff}");
                for (var n = 1; File.Exists(path); n++)
                    path = Path.Combine(outputFolder, $"{name}-{DateTime.Now:yyyyMMddHHmmssfff}-{n}");
                File.WriteAllBytes(path, content);
            }
        }

        private class StandIns : IDisposable
        {
            private readonly List<IDisposable> _running = new List<IDisposable>();

            public void Add(IDisposable standIn)
            {
                _running.Add(standIn);
            }

            public void Host(object service, Type contract, string address)
            {
                var host = new ServiceHost(service);
                var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                host.AddServiceEndpoint(contract, binding, address);
                host.Open();
                _running.Add(host);
            }

            public void Dispose()
            {
                _running.ForEach(r => r.Dispose());
            }
        }
    }
}
