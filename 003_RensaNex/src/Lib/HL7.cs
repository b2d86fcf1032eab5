using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Lib
{
    /// <summary>
    /// Sends HL7 messages over TCP in MLLP frames (0x0B, message, 0x1C 0x0D).
    /// </summary>
    public class HL7
    {
        private const int AckTimeout = 30000;

        /// <summary>
        /// Sends one message. With ack, the answering frame is read and the send succeeds only on
        /// an MSA of AA or CA; returnMsg is then its text. A socket error is false with its message.
        /// </summary>
        public bool Send(int messageID, string msgText, string server, int port, bool ack, out string returnMsg)
        {
            try
            {
                using (var client = new TcpClient(server, port))
                {
                    var stream = client.GetStream();
                    var frame = Encoding.ASCII.GetBytes("\x0B" + msgText + "\x1C\r");
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();
                    if (!ack)
                    {
                        returnMsg = "Message " + messageID + " sent";
                        return true;
                    }

                    stream.ReadTimeout = AckTimeout;
                    var answer = new MemoryStream();
                    int c;
                    while ((c = stream.ReadByte()) != -1 && c != 0x1C)
                    {
                        if (c != 0x0B)
                            answer.WriteByte((byte)c);
                    }
                    returnMsg = Encoding.ASCII.GetString(answer.ToArray());
                    var ackMessage = new MinedexHL7.HL7();
                    var code = ackMessage.Import(returnMsg) ? ackMessage.Get("MSA", 1) : "";
                    return code == "AA" || code == "CA";
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                returnMsg = ex.Message;
                return false;
            }
        }
    }
}
