/*
 * End-to-end tests for OutMessageProcessorService. Each test fills an OutMessageStore through
 * Destination and Message, then Run saves it to OutMessages.xml, starts the stubs on that folder
 * and starts the service. Stored reads the saved file back, Sent polls it until a message has a
 * send time, and the assertions check files on disk or the text captured by the local HL7
 * receiver. Dispose stops the service, the stubs and the listener, so every test must call Run
 * before it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RensaNex.OutMessageService;
using Stubs;
using Tests;
using Xunit;

namespace RensaNex.Tests
{
    public class DeliveryTests : IDisposable
    {
        /// <summary>
        /// Folders where the FTP and SFTP test servers keep uploaded files; the FTP test reads its
        /// results from paths under these.
        /// </summary>
        private const string FtpRoot = "/tmp/suite-servers/ftp", SftpHome = "/home/suite";
        private readonly string _received = Support.NewFolder();
        private readonly string _share = Support.NewFolder();
        private readonly OutMessageStore _store = new OutMessageStore();
        private readonly OutMessageProcessorService _service = new OutMessageProcessorService();
        /// <summary>
        /// Raw text of each frame the receiver accepted, in arrival order; it is locked because the
        /// receiver thread writes to it.
        /// </summary>
        private readonly List<string> _hl7 = new List<string>();
        private IDisposable _stubs;
        private TcpListener _listener;

        public void Dispose()
        {
            Support.Stop(_service);
            _stubs.Dispose();
            _listener?.Stop();
        }

        private OutgoingDestination Destination(string name, string method, string folder = null, string server = null, int? port = null, int? group = null)
        {
            // Destinations start with StatusID 2; the failure test sets one to 1 and expects its
            // message to stay unsent.
            var destination = new OutgoingDestination { Name = name, Method = method, Folder = folder, Server = server, Port = port, GroupID = group, StatusID = 2 };
            _store.Destinations.Add(destination);
            return destination;
        }

        private OutgoingMessage Message(int id, string destination, string fileName, string text, string path = null)
        {
            // Created is now plus id minutes, so the created order follows the id: message 1 is
            // one minute older than message 2, which the ordering assertion relies on.
            var message = new OutgoingMessage { ID = id, Destination = destination, FileName = fileName, Text = text, Path = path, StatusID = 1, Created = DateTime.Now.AddMinutes(id) };
            _store.Messages.Add(message);
            return message;
        }

        private void Run()
        {
            // Stored reads this same file, so the assertions see the state saved here as it has
            // been changed since the service started.
            _store.Save(Path.Combine(_received, "OutMessages.xml"));
            _stubs = Stubs.Program.Start(_received);
            Support.Start(_service);
        }

        private OutgoingMessage Stored(int id)
        {
            try
            {
                // Single throws when the id is missing or appears twice, and that exception is not
                // caught here.
                return OutMessageStore.Load(Path.Combine(_received, "OutMessages.xml")).Messages.Single(m => m.ID == id);
            }
            catch (Exception ex) when (ex is IOException || ex is System.Runtime.Serialization.SerializationException)
            {
                // A read or parse error returns null, so WaitFor keeps polling instead of the test
                // failing.
                return null;
            }
        }

        private OutgoingMessage Sent(int id)
        {
            OutgoingMessage stored = null;
            // Polls with a limit of 40 until Sent is set; on timeout, the last ReturnMessage
            // becomes the failure text.
            Assert.True(Support.WaitFor(() => (stored = Stored(id))?.Sent != null, 40), stored?.ReturnMessage);
            Assert.Equal(2, stored.StatusID);
            return stored;
        }

        /// <summary>
        /// An HL7 receiver on port 9431 that answers each message with an ACK, AE for "REJECT".
        /// </summary>
        private void Receive()
        {
            // Loopback port 9431 is the port that every HL7 destination in these tests points at.
            _listener = new TcpListener(IPAddress.Loopback, 9431);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = _listener.AcceptTcpClient())
                        {
                            var stream = client.GetStream();
                            var text = new StringBuilder();
                            // Reads byte by byte up to the 0x1C end marker and drops the 0x0B
                            // start byte; the carriage return after 0x1C is left unread.
                            for (int c; (c = stream.ReadByte()) != 0x1C;)
                                text.Append(c == 0x0B ? "" : ((char)c).ToString());
                            lock (_hl7)
                                _hl7.Add(text.ToString());
                            var hl7 = new MinedexHL7.HL7();
                            hl7.Import(text.ToString());
                            var ack = Encoding.ASCII.GetString(hl7.CreateAck());
                            // Any message containing REJECT gets AE in place of AA, so the sender
                            // receives a negative acknowledgement.
                            var bytes = Encoding.ASCII.GetBytes(text.ToString().Contains("REJECT") ? ack.Replace("MSA|AA", "MSA|AE") : ack);
                            // A write error, for example when the sender did not wait for the ack,
                            // is ignored so the loop keeps accepting.
                            try { stream.Write(bytes, 0, bytes.Length); } catch (IOException) { }
                        }
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void Pending_messages_go_to_shared_folders_in_created_order_and_are_marked_sent()
        {
            var unc = Path.GetFileName(_share);
            Directory.CreateDirectory(Path.Combine(_share, "p"));
            Destination("share", "SharedFolder", _share);
            // Its method differs in case from "SharedFolder", so method matching is expected to
            // ignore case; this destination also carries login data.
            var withLogin = Destination("unc", "sharedfolder", $@"suite-tests\{unc}", @"\\tmp");
            withLogin.UserName = @"DOMAIN\user";
            withLogin.Password = "secret";
            Message(2, "share", "a.txt", "A", "p");
            // Message 1 has no text, only raw bytes including 0 and 255, which must arrive byte
            // for byte.
            Message(1, "unc", "b.bin", null).Raw = new byte[] { 0, 1, 255 };
            // Message 3 is already sent and message 4 has status 0, so neither may be delivered.
            Message(3, "share", "c.txt", "C").Sent = DateTime.Now;
            Message(4, "share", "d.txt", "D").StatusID = 0;
            Run();

            Assert.Equal("OK", Sent(2).ReturnMessage);
            // Message 1 is older, so it must be sent no later than message 2 even though it was
            // added after it.
            Assert.True(Sent(1).Sent <= Sent(2).Sent);
            Assert.Equal("A", File.ReadAllText(Path.Combine(_share, "p", "a.txt")));
            Assert.Equal(new byte[] { 0, 1, 255 }, File.ReadAllBytes(Path.Combine(_share, "b.bin")));
            Assert.False(File.Exists(Path.Combine(_share, "c.txt")) || File.Exists(Path.Combine(_share, "d.txt")));
        }

        [Fact]
        public void Timestamped_file_name_takes_the_send_time_and_waits_while_it_exists()
        {
            var start = DateTime.Now;
            // Takes the names for the next nine seconds, e.g. r_101500 to r_101508 when the test
            // starts at 10:15:00, so the send must wait for a free second, hence the bound of
            // start plus 9 seconds.
            for (var s = 0; s < 9; s++)
                File.WriteAllText(Path.Combine(_share, $"r_{start.AddSeconds(s):HHmmss}.txt"), "taken");
            Destination("share", "sharedfolder", _share);
            Message(1, "share", "r_[U:HHmmss].txt", "R");
            // [U] without a format is expected to expand to yyyyMMddHHmmss.
            Message(2, "share", "n_[U].txt", "N");
            Run();

            var sent = Sent(1).Sent.Value;
            Assert.True(sent >= start.AddSeconds(9));
            Assert.Equal("R", File.ReadAllText(Path.Combine(_share, $"r_{sent:HHmmss}.txt")));
            Assert.Equal("N", File.ReadAllText(Path.Combine(_share, $"n_{Sent(2).Sent:yyyyMMddHHmmss}.txt")));
        }

        [Fact]
        public void Ftp_ftps_and_sftp_deliver_to_folder_path_and_file()
        {
            var name = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(FtpRoot, "out", "a"));
            // Each message id equals its destination's stub port, so the results are looked up by
            // port.
            foreach (var (method, port) in new[] { ("ftp", 2121), ("ftps", 2990), ("sftp", 2222) })
            {
                var destination = Destination(method, method, "out/", "127.0.0.1", port);
                destination.UserName = "suite";
                destination.Password = "suitepass";
                // sftp gets no message path, so its file lands directly in out/ under the SFTP
                // home, while ftp and ftps files go to out/a.
                Message(port, method, $"{method}-{name}-[U:yyyyMMdd].txt", method.ToUpper(), method == "sftp" ? null : "a");
            }
            Run();

            foreach (var port in new[] { 2121, 2990, 2222 })
                Sent(port);
            // All three file names use the date of the ftp send, so the sends are expected to fall
            // on the same day.
            var date = Stored(2121).Sent.Value.ToString("yyyyMMdd");
            Assert.Equal("FTP", File.ReadAllText($"{FtpRoot}/out/a/ftp-{name}-{date}.txt"));
            Assert.Equal("FTPS", File.ReadAllText($"{FtpRoot}/out/a/ftps-{name}-{date}.txt"));
            Assert.Equal("SFTP", File.ReadAllText($"{SftpHome}/out/sftp-{name}-{date}.txt"));
        }

        [Fact]
        public void Hl7_is_sent_with_or_without_ack_and_gets_the_other_message_file_name()
        {
            Receive();
            Destination("docs", "SharedFolder", "docs", @"\\srv");
            Destination("lab", "hl7", server: "127.0.0.1", port: 9431);
            Destination("labAck", "HL7LTO", server: "127.0.0.1", port: 9431);
            // Message 1 is already sent; its Sent time fills the [U:yyyyMMdd] part of the file
            // name that message 2 refers to.
            Message(1, "docs", "doc_[U:yyyyMMdd].pdf", null).Sent = new DateTime(2024, 1, 2);
            // FileNameMsgID:1 points message 2 at message 1's resolved path, which replaces
            // [FilePlaceHolder] with each backslash written as \E\.
            Message(2, "lab", null, "MSH|^~\\&|A|B|C|D|1||ORU^R01|M2|P|2.3\rOBX|1|RP|[FilePlaceHolder]\r").Parameters = "A:1;FileNameMsgID:1";
            Message(3, "labAck", null, "MSH|^~\\&|A|B|C|D|1||ORU^R01|M3|P|2.3\r");
            Run();

            // Plain hl7 returns the fixed sent text, while HL7LTO waits for the receiver's ack,
            // which echoes the control id M3.
            Assert.Equal("Message 2 sent", Sent(2).ReturnMessage);
            Assert.Contains("MSA|AA|M3", Sent(3).ReturnMessage);
            Assert.Contains(@"OBX|1|RP|\E\\E\srv\E\docs\E\doc_20240102.pdf", _hl7.First());
        }

        [Fact]
        public void Failed_delivery_stays_pending_and_skips_its_destination_and_group()
        {
            Receive();
            // Both destinations are in group 5: once message 1 is rejected, message 2 to the same
            // destination and message 3 to the other group member must not be tried.
            Destination("reject", "hl7lto", server: "127.0.0.1", port: 9431, group: 5);
            Destination("sameGroup", "hl7lto", server: "127.0.0.1", port: 9431, group: 5);
            Destination("paused", "sharedfolder", _share).StatusID = 1;
            Destination("share", "sharedfolder", _share);
            Destination("alone", "hl7lto", server: "127.0.0.1", port: 9431);
            // Message 0 is rejected too, but its destination has no group, so only that
            // destination is blocked; the two received frames are messages 0 and 1.
            Message(0, "alone", null, "MSH|^~\\&|A|B|C|D|1||ORU^R01|REJECT0|P|2.3\r");
            Message(1, "reject", null, "MSH|^~\\&|A|B|C|D|1||ORU^R01|REJECT|P|2.3\r");
            Message(2, "reject", null, "MSH|^~\\&|A|B|C|D|1||ORU^R01|M2|P|2.3\r");
            Message(3, "sameGroup", null, "MSH|^~\\&|A|B|C|D|1||ORU^R01|M3|P|2.3\r");
            Message(4, "paused", "d.txt", "D");
            Message(5, "share", "e.txt", "E");
            Run();

            // Message 5 being sent shows that delivery still reached the ungrouped share
            // destination after the failures.
            Sent(5);
            var failed = Stored(1);
            Assert.Contains("MSA|AE|REJECT", failed.ReturnMessage);
            Assert.Null(failed.Sent);
            // A failed message keeps StatusID 1 and no Sent time but records the negative ack.
            Assert.Equal(1, failed.StatusID);
            Assert.All(new[] { 2, 3, 4 }, id => Assert.True(Stored(id).Sent == null && Stored(id).ReturnMessage == null));
            Assert.Equal(2, _hl7.Count);
        }
    }
}
