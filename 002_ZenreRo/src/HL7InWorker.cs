/*
 * Serves one accepted TCP connection. Connected reads MLLP-framed HL7 messages from the socket in
 * a loop and passes each one that starts with MSH to ProcessMessage. It then writes back an
 * acknowledgement unless the SendACK setting is "false". ProcessMessage builds delivery targets
 * from the facilityMappings setting and narrows them by the sender's facility code or by a
 * configured sub-code field. It then either pushes the message to each remaining URL through the
 * WCF client in SendMsgToFacility, or hands it to the listener's dead-letter log. The listener
 * supplies the facility-code field number, the port and the logs; Stop closes the socket so that a
 * blocked read ends and Connected raises Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using MinedexHL7;
using ZenreRo.Interface;

namespace ZenreRo
{
    public class HL7InWorker
    {
        /// <summary>
        /// Owned by this worker: closed at the end of Connected or by Stop, and read in
        /// ProcessMessage for the sender's address in dead-letter entries.
        /// </summary>
        private readonly TcpClient _client;
        /// <summary>
        /// Cleared by Stop but checked only between messages, so a read that is already blocked
        /// ends only when the socket is closed.
        /// </summary>
        private bool _continue;
        private readonly HL7Listener _hl7Listener;

        /// <summary>
        /// One delivery target parsed from facilityMappings: Code is a facility code or "*" for a
        /// catch-all, and Url is the endpoint. The sub-code fields are filled only for targets that
        /// the subCodeSegment setting applies to and are left empty otherwise.
        /// </summary>
        private struct ConnectionMap
        {
            public readonly string Code;
            public readonly string Url;
            public readonly string SubCodeValue;
            public readonly string SubCodeSegment;
            public readonly string SubCodeFieldSequence;

            public ConnectionMap(string code, string url, string subCodeValue, string subCodeSegment, string subCodeFieldSequence)
            {
                Url = url;
                Code = code;
                SubCodeValue = subCodeValue;
                SubCodeSegment = subCodeSegment;
                SubCodeFieldSequence = subCodeFieldSequence;
            }
        }

        public HL7InWorker(TcpClient acceptedClient, HL7Listener listener)
        {
            _client = acceptedClient;
            _continue = true;
            _hl7Listener = listener;
        }

        public event EventHandler Disconnected;

        /// <summary>
        /// Runs on its own thread for the life of the connection. Any read or write exception,
        /// including the read timeout, leaves the loop through the catch; the socket is then closed
        /// and Disconnected is raised.
        /// </summary>
        public void Connected()
        {
            var stream = _client.GetStream();
            // After ten minutes (600000 ms) without data, ReadByte throws and the connection ends;
            // an ACK write that stalls fails after 5 seconds.
            stream.ReadTimeout = 600000;
            stream.WriteTimeout = 5000;

            try{
                while (_continue)
                {
                    // A fresh buffer for each message, so bytes of one frame never carry into the
                    // next.
                    var memoStream = new MemoryStream();
                    int c = 0;
                    //wait for a message
                    while ((c = stream.ReadByte()) != 0x0B){
                        // Bytes before the 0x0B start byte are discarded; -1 means the peer closed
                        // the stream.
                        if(c == -1){
                            break;
                        }
                    }
                    // Copies the body up to the 0x1C end byte. The c != -1 test skips reading when
                    // the wait above already hit end of stream, and stray 0x0B bytes inside the
                    // body are dropped.
                    while (c != -1 && (c = stream.ReadByte()) != -1 && c != 0x1C){
                        if (c != 0x0B){
                            memoStream.WriteByte((byte)c);
                        }
                    }
                    // End of stream before or inside a frame: the partial message is discarded and
                    // the connection closes.
                    if (c == -1){
                        break;
                    }

                    // Consumes the single byte that MLLP framing places after the end marker;
                    // anything else before the next 0x0B is skipped by the wait loop anyway.
                    if (c == 0x1C){
                        stream.ReadByte();
                    }

                    memoStream.Position = 0;

                    var readBuffer = new byte[memoStream.Length];
                    memoStream.Read(readBuffer, 0, (int)memoStream.Length);
                    // Encoding.ASCII turns any byte above 127 into '?'.
                    var messageText = Encoding.ASCII.GetString(readBuffer);
                    // Frames whose text does not begin with MSH are dropped, with no ACK and no
                    // dead-letter entry.
                    if (messageText.StartsWith("MSH"))
                    {
                        var hl7 = ProcessMessage(messageText);
                        // Only the exact string "false" turns ACKs off, so a missing setting or
                        // "False" still sends them. The ACK is built from the returned HL7 object
                        // even when import or routing failed.
                        if (ConfigurationManager.AppSettings["SendACK"] != "false")
                        {
                            var ackMessage = hl7.CreateAck();
                            stream.Write(ackMessage, 0, ackMessage.Length);
                            stream.Flush();
                        }
                    }
                }
            }
            catch (Exception ex){
                _hl7Listener.WriteEntry("Error while listening for HL7: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
            Thread.Sleep(1000);
            stream.Close();
            _client.Close();
            // Lets the listener remove this worker from its Workers list; the event is raised on
            // this worker's thread.
            Disconnected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Parses the message, chooses targets and delivers it, and always returns the HL7 object.
        /// A message that fails Import is neither delivered nor dead-lettered. An exception while
        /// reading settings or routing is logged, and the message is dead-lettered together with
        /// that exception.
        /// </summary>
        public HL7 ProcessMessage(string messageText)
        {
            var hl7 = new HL7();
            string facilityCode = null;
            try
            {
                if (hl7.Import(messageText))
                {
                    // A CodeFieldSequence of 0 gives an empty facility code, so the fallback
                    // filter below matches "*" targets and any entry written with an empty code.
                    facilityCode = _hl7Listener.CodeFieldSequence == 0 ? "" : hl7.Get("MSH", _hl7Listener.CodeFieldSequence);
                    var connections = ConfigurationManager.AppSettings["facilityMappings"];
                    var subCodeValue = ConfigurationManager.AppSettings["subCodeValue"];
                    var subCodeSegment = ConfigurationManager.AppSettings["subCodeSegment"];
                    var subCodeFieldSequence = ConfigurationManager.AppSettings["subCodeFieldSequence"];
                    string[] subCodeSegmentParts = null;
                    if (!string.IsNullOrEmpty(subCodeSegment))
                    {
                        subCodeSegmentParts = subCodeSegment.Split('|');
                    }

                    List<ConnectionMap> hl7ConnectionMaps = new List<ConnectionMap>();
                    foreach (string c in connections.Split(','))
                    {
                        string url = c;
                        string fc = "*";
                        if (c.Contains('|')){
                            var codeAndUrl = c.Split('|');
                            url = codeAndUrl[1];
                            fc = codeAndUrl[0].Trim();
                        }
                        string mapSubCodeValue = string.Empty;
                        string mapSubCodeFieldSequence = string.Empty;
                        string mapSubCodeSegment = string.Empty;
                        // subCodeSegment is either "segment", which applies to every target, or
                        // "code|segment", which applies only to targets whose code matches
                        // ignoring case.
                        if (subCodeSegmentParts != null){
                            var subCodeSegmentCount = subCodeSegmentParts.Count();
                            if (subCodeSegmentCount > 1 && subCodeSegmentParts[0].ToLower() == fc.ToLower()){
                                mapSubCodeValue = subCodeValue;
                                mapSubCodeFieldSequence = subCodeFieldSequence;
                                mapSubCodeSegment = subCodeSegmentParts[1];
                            }
                            else if (subCodeSegmentCount == 1){
                                mapSubCodeValue = subCodeValue;
                                mapSubCodeFieldSequence = subCodeFieldSequence;
                                mapSubCodeSegment = subCodeSegmentParts[0];
                            }
                        }
                       
                        hl7ConnectionMaps.Add(new ConnectionMap(fc, url, mapSubCodeValue, mapSubCodeSegment, mapSubCodeFieldSequence));
                    }

                    var isSubCodeFacility = false;
                    // Two-part form: read the configured field of the named segment, and if it
                    // matches any comma-separated subCodeValue entry ignoring case, keep only
                    // targets with the configured code. For example, subCodeSegment "B|PV1",
                    // subCodeFieldSequence "3", subCodeValue "x,y" and a PV1 field 3 of "Y" leave
                    // only code-B targets, and the facility code is then not used.
                    if (subCodeSegmentParts != null && subCodeSegmentParts.Count() > 1 && hl7ConnectionMaps.Any(h => h.Code.ToLower() == subCodeSegmentParts[0].ToLower()))
                    {
                        if (!string.IsNullOrEmpty(subCodeFieldSequence) && !string.IsNullOrEmpty(subCodeValue))
                        {
                            var segmentType = subCodeSegmentParts[1];
                            var valueToCompareInHL7 = GetMatchingSegmentValueFor(hl7, subCodeFieldSequence, segmentType);
                            if(!string.IsNullOrEmpty(valueToCompareInHL7) &&  subCodeValue.Split(',').Any(v => v.ToLower() == valueToCompareInHL7.ToLower()))
                            {
                                isSubCodeFacility = true;
                                hl7ConnectionMaps = hl7ConnectionMaps.Where(h => h.Code.ToLower() == subCodeSegmentParts[0].ToLower()).ToList();
                            }
                        }
                    }else if(subCodeSegmentParts != null && subCodeSegmentParts.Count()== 1 && !string.IsNullOrEmpty(subCodeFieldSequence) && !string.IsNullOrEmpty(subCodeValue))
                    {
                        var segmentType = subCodeSegmentParts[0];
                        // One-part form: subCodeValue holds "value|code" pairs. A trimmed field
                        // value equal to a pair's value (case-sensitive) keeps the targets whose
                        // code equals that pair's code ignoring case; for example, "01|A,02|B"
                        // with a field of "02" keeps code-B targets.
                        var valueToCompareInHL7 = GetMatchingSegmentValueFor(hl7, subCodeFieldSequence, segmentType).Trim();
                        if (!string.IsNullOrEmpty(valueToCompareInHL7))
                        {
                            var splitsubCodes = subCodeValue.Split(',');
                            if (splitsubCodes.Any(o => o.Contains('|')))
                            {
                                // Once any entry contains '|', every entry needs one: an entry
                                // without it, or a repeated value, throws here and the message
                                // goes to the catch below.
                                var facilities = splitsubCodes.Select(o => o.Split('|')).ToDictionary(t => t[0].Trim(), t => t[1].Trim());
                               
                                if (facilities.Any(o=>o.Key == valueToCompareInHL7))
                                {
                                    isSubCodeFacility = true;
                                    hl7ConnectionMaps = hl7ConnectionMaps.Where(h => h.Code.ToLower() == facilities[valueToCompareInHL7].ToLower()).ToList();
                                }
                            }
                        }
                    }
                    
                    // No sub-code match: fall back to an exact, case-sensitive match on the
                    // facility code, plus every "*" target.
                    if (!isSubCodeFacility)
                    {
                        hl7ConnectionMaps = hl7ConnectionMaps.Where(o => o.Code == facilityCode || o.Code == "*").ToList();
                    }
                    // A sub-code match can also leave the list empty; an empty list, whatever the
                    // cause, goes to the dead-letter log.
                    if (hl7ConnectionMaps.Any())
                    {
                        SendMsgToFacility(messageText, hl7, facilityCode, hl7ConnectionMaps);
                    }
                    else if (_client != null)
                    {
                        _hl7Listener.WriteDeadLetter(DateTime.Now, hl7.MessageType, _client.Client.RemoteEndPoint.ToString(), hl7.Get("MSH", 9), facilityCode, _hl7Listener.Port, messageText);
                    }
                }
            }
            catch (Exception ex){
                _hl7Listener.WriteEntry(ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                if (_client != null)
                {
                    _hl7Listener.WriteDeadLetter(DateTime.Now, hl7.MessageType, _client.Client.RemoteEndPoint.ToString(), hl7.Get("MSH", 9), facilityCode, _hl7Listener.Port, messageText, ex);
                }
            }
            return hl7;
        }

        /// <summary>
        /// subCodeFieldSequence is "field" or "field,repetition", and the 1-based repetition is
        /// made 0-based for Get, while 0 is passed unchanged. For example, "3,2" calls Get(segment,
        /// 3, 1). A non-numeric part makes int.Parse throw, which ProcessMessage catches.
        /// </summary>
        private string GetMatchingSegmentValueFor(HL7 hl7, string subCodeFieldSequence, string segmentType)
        {
            string valueToCompareInHL7 = string.Empty;
            var subCodeValues = subCodeFieldSequence.Split(',');
            int subCodeIndex = 0, subCodeIteration = 0;
            if(subCodeValues.Length == 1)
            {
                subCodeIndex = int.Parse(subCodeValues[0]);
                valueToCompareInHL7 = hl7.Get(segmentType, subCodeIndex);
            }
            else if(subCodeValues.Length > 1)
            {
                subCodeIndex = int.Parse(subCodeValues[0]);
                subCodeIteration = int.Parse(subCodeValues[1]);
                valueToCompareInHL7 = hl7.Get(segmentType, subCodeIndex, subCodeIteration > 0 ? subCodeIteration - 1 : subCodeIteration);
            }
            return valueToCompareInHL7;
        }

        /// <summary>
        /// Delivers the raw text to each target in list order, using a new client per URL, and
        /// skips targets with a blank URL. A failed upload is logged and dead-lettered for that
        /// target alone, and the remaining targets are still tried, so one message can be both
        /// delivered and dead-lettered.
        /// </summary>
        private void SendMsgToFacility(string messageText, HL7 hl7, string facilityCode, List<ConnectionMap> hl7ConnectionMaps)
        {
            foreach (var connectionMap in hl7ConnectionMaps)
            {
                if (!string.IsNullOrWhiteSpace(connectionMap.Url))
                {
                    InterfaceClient pushHl7ToEmr = null;
                    try
                    {
                        pushHl7ToEmr = new InterfaceClient();
                        pushHl7ToEmr.Endpoint.Address = new EndpointAddress(connectionMap.Url);
                        // Sends a one-element array holding the unparsed message text.
                        pushHl7ToEmr.HL7MessageUpload(new[] { messageText });
                    }
                    catch (Exception ex)
                    {
                        if (_client != null)
                        {
                            _hl7Listener.WriteEntry(ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                            _hl7Listener.WriteDeadLetter(DateTime.Now, hl7.MessageType, _client.Client.RemoteEndPoint.ToString(), hl7.Get("MSH", 9), facilityCode, _hl7Listener.Port, messageText, ex);
                        }
                    }
                    finally{
                        if (pushHl7ToEmr != null){
                            // A faulted channel is aborted rather than closed, because Close on a
                            // faulted WCF client throws; clients in any other state are left as
                            // they are.
                            switch (pushHl7ToEmr.State){
                                case CommunicationState.Opened:
                                    pushHl7ToEmr.Close();
                                    break;
                                case CommunicationState.Faulted:
                                    pushHl7ToEmr.Abort();
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from the listener's thread. Closing the client makes the read blocked in
        /// Connected fail, so that thread leaves through its catch and raises Disconnected.
        /// </summary>
        internal void Stop()
        {
            _continue = false;
            try{
                _client?.Close();
            }
            catch (Exception ex){
                _hl7Listener.WriteEntry("Failed to stop worker: " + ex.Message + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
