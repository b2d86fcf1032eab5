using System;
using System.Linq;
using System.Text;

namespace MinedexHL7
{
    /// <summary>
    /// A parsed HL7 v2 message: segments split on carriage returns, fields on '|', repetitions on '~'.
    /// </summary>
    public class HL7
    {
        private const char StartBlock = (char)0x0B;
        private const string EndBlock = "\x1C\r";
        private string[][] _segments = new string[0][];

        /// <summary>
        /// MSH-9, e.g. "ADT^A01".
        /// </summary>
        public string MessageType => Get("MSH", 8);

        /// <summary>
        /// Reads the message text. Returns false for text that is not an MSH-led HL7 message.
        /// </summary>
        public bool Import(string message)
        {
            if (message == null || !message.StartsWith("MSH|"))
            {
                return false;
            }
            _segments = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('|'))
                .ToArray();
            return true;
        }

        /// <summary>
        /// The field-th piece of the first segment named segment, the name being piece 0; "" when missing.
        /// </summary>
        public string Get(string segment, int field)
        {
            var fields = _segments.FirstOrDefault(s => s[0] == segment);
            return fields != null && field >= 0 && field < fields.Length ? fields[field] : "";
        }

        /// <summary>
        /// The iteration-th repetition (0 for the first) of a field; "" when missing.
        /// </summary>
        public string Get(string segment, int field, int iteration)
        {
            var repetitions = Get(segment, field).Split('~');
            return iteration >= 0 && iteration < repetitions.Length ? repetitions[iteration] : "";
        }

        /// <summary>
        /// An MLLP-framed ACK (AA) to this message, its sender and receiver swapped.
        /// </summary>
        public byte[] CreateAck()
        {
            var trigger = Get("MSH", 8, 0).Split('^').ElementAtOrDefault(1);
            var ack = new StringBuilder();
            ack.Append(string.Join("|", "MSH", "^~\\&", Get("MSH", 4), Get("MSH", 5), Get("MSH", 2), Get("MSH", 3),
                DateTime.Now.ToString("yyyyMMddHHmmss"), "", "ACK" + (string.IsNullOrEmpty(trigger) ? "" : "^" + trigger),
                "ACK" + Get("MSH", 9), Get("MSH", 10), Get("MSH", 11))).Append('\r');
            ack.Append("MSA|AA|").Append(Get("MSH", 9)).Append('\r');
            return Encoding.ASCII.GetBytes(StartBlock + ack.ToString() + EndBlock);
        }
    }
}
