/*
 * xUnit tests of HL7Service over real TCP sockets, plus direct tests of the HL7 parser. Each
 * listener test sets appSettings (ports, logLocation, then facility mappings, sub-code routing or
 * SendACK as flat key/value pairs) and starts the service on its own port from 9411 to 9416.
 * Messages are framed with 0x0B before and 0x1C 0x0D after. Tests check the framed
 * acknowledgement, the uploads that stubs record in _received, the dead-letter files in _logs, and
 * how the service reacts to edited port settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MinedexHL7;
using Tests;
using Xunit;

namespace ZenreRo.Tests
{
    public class ListenerTests : IDisposable
    {
        private const string Url = Stubs.Program.InterfaceAddress;
        private readonly string _received = Support.NewFolder();
        private readonly string _logs = Support.NewFolder();
        private readonly IDisposable _stubs;
        private readonly HL7Service _service = new HL7Service();

        public ListenerTests()
        {
            _stubs = Stubs.Program.Start(_received);
        }

        public void Dispose()
        {
            _stubs.Dispose();
            Support.Stop(_service);
        }

        private void Start(int port, params string[] settings)
        {
            // Settings are a flat sequence of key, value pairs; the extra pairs follow ports and
            // logLocation.
            Support.SetAppSettings(new[] { "ports", port.ToString(), "logLocation", _logs }.Concat(settings).ToArray());
            Support.Start(_service);
        }

        private static string Message(string facility, string controlId, string pv1 = "")
        {
            // With HL7.Get's numbering (piece 0 is the segment name), facility is MSH piece 3, the
            // type ADT^A01 is piece 8, controlId is piece 9, and pv1 is PV1 piece 3.
            return $"MSH|^~\\&|LAB|{facility}|EMR|HOSP|20240101120000||ADT^A01|{controlId}|P|2.3\rPID|1||123\rPV1|1|I|{pv1}\r";
        }

        private static TcpClient Connect(int port)
        {
            TcpClient client = null;
            // The listener may not be accepting yet right after start, so the connection is
            // retried until it succeeds or WaitFor gives up.
            Support.WaitFor(() => { try { client = new TcpClient("127.0.0.1", port); } catch (SocketException) { } return client != null; });
            // A 30-second read timeout makes a missing answer fail the test instead of hanging it.
            client.GetStream().ReadTimeout = 30000;
            return client;
        }

        private static void Write(TcpClient client, string message)
        {
            var frame = Encoding.ASCII.GetBytes("\x0B" + message + "\x1C\r");
            client.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Sends one MLLP frame and returns the answering frame.
        /// </summary>
        private static string Send(int port, string message)
        {
            using (var client = Connect(port))
            {
                Write(client, message);
                var answer = new StringBuilder();
                // The reply is read one byte at a time until it ends with the closing frame bytes.
                while (!answer.ToString().EndsWith("\x1C\r"))
                    answer.Append((char)client.GetStream().ReadByte());
                return answer.ToString();
            }
        }

        [Fact]
        public void Message_is_uploaded_to_each_url_of_its_facility_and_acknowledged()
        {
            // FAC1 maps to two URLs, so one message is uploaded twice; FAC2's URL receives
            // nothing.
            Start(9411, "facilityMappings", $"FAC1|{Url}?A,FAC1|{Url}?B,FAC2|{Url}?C");

            var ack = Send(9411, Message("FAC1", "CTL1"));

            // CreateAck builds its MSH from the incoming pieces 4, 5, 2, 3, so the original sender
            // LAB|FAC1 becomes the receiver, after EMR|HOSP.
            Assert.StartsWith("\x0BMSH|^~\\&|EMR|HOSP|LAB|FAC1|", ack);
            // The MSA segment echoes the control id CTL1.
            Assert.Contains("\rMSA|AA|CTL1\r\x1C\r", ack);
            Assert.True(Support.WaitFor(() => Support.Files(_received).Length == 2));
            Assert.Contains("|CTL1|P|2.3", Support.Files(_received, "HL7MessageUpload-Interface_A").Single());
            Assert.Contains("|CTL1|P|2.3", Support.Files(_received, "HL7MessageUpload-Interface_B").Single());
        }

        [Fact]
        public void Bare_url_takes_every_facility_and_SendACK_false_sends_no_ack()
        {
            // A mapping with no "FACILITY|" part catches messages from any facility.
            Start(9412, "facilityMappings", $"{Url}?ALL", "SendACK", "false");

            using (var client = Connect(9412))
            {
                Write(client, Message("ANY", "CTL2"));
                Assert.True(Support.WaitFor(() => Support.Files(_received, "HL7MessageUpload-Interface_ALL").Length == 1));
                Thread.Sleep(500);
                // Half a second after the upload no bytes are waiting, which shows that no ACK was
                // sent.
                Assert.Equal(0, client.Available);
            }
        }

        [Theory]
        [InlineData("FAC1|PV1", "3", "WEST,EAST", "EAST", "NORTH")]
        [InlineData("PV1", "3,2", "EAST|FAC1,WEST|FAC1", "X~EAST", "EAST")]
        public void Sub_code_routes_by_another_field(string segment, string fieldSequence, string values, string matching, string other)
        {
            Start(9413, "facilityMappings", $"FAC1|{Url}?SUB,FAC2|{Url}?MAIN",
                "subCodeSegment", segment, "subCodeFieldSequence", fieldSequence, "subCodeValue", values);

            Send(9413, Message("FAC2", "CTL3", matching));
            Send(9413, Message("FAC2", "CTL4", other));

            Assert.True(Support.WaitFor(() => Support.Files(_received).Length == 2));
            Assert.Contains("|CTL3|", Support.Files(_received, "HL7MessageUpload-Interface_SUB").Single());
            Assert.Contains("|CTL4|", Support.Files(_received, "HL7MessageUpload-Interface_MAIN").Single());
        }

        [Fact]
        public void Unmapped_or_failed_message_is_written_as_dead_letter()
        {
            // FAC9 has no mapping, and FAC1's only URL is expected to fail, so both messages end
            // up as dead letters.
            Start(9414, "facilityMappings", "FAC1|http://127.0.0.1:8799/Closed");

            Send(9414, Message("FAC9", "CTL5"));
            Send(9414, Message("FAC1", "CTL6"));
            // The settings are changed without restarting, and CTL7 is handled with them. The
            // non-numeric field sequence "x" still gets an AA ack, but dead-letters CTL7 with a
            // number-parse exception.
            Support.SetAppSettings("ports", "9414", "logLocation", _logs, "facilityMappings", "FAC1|http://127.0.0.1:8799/Closed",
                "subCodeSegment", "PV1", "subCodeFieldSequence", "x", "subCodeValue", "A");
            Assert.Contains("MSA|AA|CTL7", Send(9414, Message("FAC1", "CTL7")));

            // The dead-letter files are read only after the service has stopped.
            Support.Stop(_service);
            var letters = File.ReadAllText(Path.Combine(_logs, "deadLetters-9414.txt"));
            var log = File.ReadAllText(Path.Combine(_logs, "deadLetterLog-9414.txt"));
            // Line endings are normalized on both sides, because the stored letter may use "\r\n"
            // where the message used "\r".
            Assert.Contains(Message("FAC9", "CTL5").Replace("\r", Environment.NewLine), letters.Replace("\r\n", "\r").Replace("\r", Environment.NewLine));
            Assert.Contains("|CTL6|", letters);
            Assert.Contains("Unable to deliver message with id: CTL5 type: ADT^A01", log);
            Assert.Contains("facilityCode: FAC9 port:9414", log);
            Assert.Matches("id: CTL6 .*\\s+\t Exception: ", log);
            Assert.Matches("id: CTL7 .*\\s+\t Exception: Input string", log);
        }

        [Fact]
        public void Refresh_picks_up_added_port_and_stop_ends_listeners_and_workers()
        {
            var events = Support.NewEventLog();
            // Occupying 9416 makes the service's first attempt to listen on it fail.
            var busy = new TcpListener(IPAddress.Loopback, 9416);
            busy.Start();
            Start(9415);
            using (var open = Connect(9415))
            {
                // Port 9416 is added to the running settings, and the 100 ms timer lets the
                // refresh notice it quickly.
                Support.EditAppSettings("ports", "9415,9416", "logLocation", _logs);
                _service.Timer.Interval = 100;
                Assert.True(Support.WaitFor(() => Support.EventLogText(events).Contains("Unable to listen to Port 9416")));
                busy.Stop();
                // Once the port is freed, a later refresh listens on it; Connect's retries cover
                // the wait.
                Assert.Contains("MSA|AA|CTL8", Send(9416, Message("FAC1", "CTL8")));

                Support.Stop(_service);

                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9415));
                // After stop, new connections are refused, and the connection opened earlier reads
                // end-of-stream (-1).
                Assert.Equal(-1, open.GetStream().ReadByte());
            }
        }
    }

    public class HL7Tests
    {
        [Fact]
        public void HL7_reads_fields_and_repetitions_and_refuses_other_text()
        {
            var hl7 = new HL7();
            // Text that does not start with "MSH|" is refused.
            Assert.False(hl7.Import("PID|1||123\r"));
            Assert.True(hl7.Import("MSH|^~\\&|LAB|FAC1|EMR|HOSP|20240101120000||ADT^A01|CTL8|P|2.3\rPV1|1|I|A~B\r"));

            Assert.Equal("FAC1", hl7.Get("MSH", 3));
            Assert.Equal("ADT^A01", hl7.MessageType);
            // PV1 piece 3 is "A~B", so repetition 1 is "B" and repetition 2 is missing, which
            // gives "".
            Assert.Equal("B", hl7.Get("PV1", 3, 1));
            Assert.Equal("", hl7.Get("PV1", 3, 2));
            Assert.Equal("", hl7.Get("PV1", 9));
            Assert.Equal("", hl7.Get("ZZZ", 1));
        }
    }
}
