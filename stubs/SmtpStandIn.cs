// Stand-in for the mail server: a plain SMTP server on 127.0.0.1 that takes HELO/EHLO, MAIL,
// RCPT, DATA and QUIT and stores each message (its envelope, then its data) as a "Mail-" file.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SmtpStandIn : IDisposable
    {
        private readonly string _output;
        private readonly TcpListener _listener;

        public SmtpStandIn(string output, int port)
        {
            _output = output;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Converse(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private void Converse(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                var envelope = new StringBuilder();
                writer.WriteLine("220 127.0.0.1 stand-in");
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    var command = line.Split(' ')[0].ToUpperInvariant();
                    switch (command)
                    {
                        case "HELO":
                        case "EHLO":
                            envelope.Clear();
                            // EHLO gets one 250 line with no extensions listed, unlike a full SMTP
                            // server, so a client sees no AUTH or STARTTLS offered.
                            writer.WriteLine("250 127.0.0.1");
                            break;
                        case "MAIL":
                        case "RCPT":
                            envelope.AppendLine(line);
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder(envelope.ToString()).AppendLine();
                            for (string text; (text = reader.ReadLine()) != null && text != ".";)
                                data.AppendLine(text.StartsWith(".") ? text.Substring(1) : text);
                            Program.Save(_output, "Mail", Encoding.ASCII.GetBytes(data.ToString()));
                            envelope.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            // RSET, NOOP and VRFY land here too and get 502, although RFC 5321 has
                            // servers implement them.
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
