// Stand-in for the out-message web service: the contract of 003's OutMessageServiceClient, backed
// by OutMessages.xml in the output folder (messages and destinations), which it loads at start and
// writes back on each update.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using RensaNex.OutMessageService;

namespace Stubs
{
    [DataContract(Namespace = "")]
    public class OutMessageStore
    {
        [DataMember(Order = 0)]
        public List<OutgoingDestination> Destinations = new List<OutgoingDestination>();

        [DataMember(Order = 1)]
        public List<OutgoingMessage> Messages = new List<OutgoingMessage>();

        public static OutMessageStore Load(string file)
        {
            if (!File.Exists(file))
                return new OutMessageStore();
            using (var stream = File.OpenRead(file))
                return (OutMessageStore)new DataContractSerializer(typeof(OutMessageStore)).ReadObject(stream);
        }

        public void Save(string file)
        {
            // Written whole beside the file, then put in its place, so that a reader meanwhile gets
            // either the old file or the new one, never part of each.
            var written = file + ".new";
            using (var stream = File.Create(written))
                new DataContractSerializer(typeof(OutMessageStore)).WriteObject(stream, this);
            if (File.Exists(file))
                File.Replace(written, file, null);
            else
                File.Move(written, file);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class OutMessageStandIn : IOutMessageService
    {
        private readonly string _file;
        private readonly OutMessageStore _store;

        public OutMessageStandIn(string output)
        {
            _file = Path.Combine(output, "OutMessages.xml");
            _store = OutMessageStore.Load(_file);
        }

        public int[] GetPendingMessageIDs()
        {
            return _store.Messages.Where(m => m.Sent == null && m.StatusID != 0).OrderBy(m => m.Created).Select(m => m.ID).ToArray();
        }

        public OutgoingMessage GetMessageByID(int id)
        {
            return _store.Messages.FirstOrDefault(m => m.ID == id);
        }

        public void UpdateOutgoingMessage(OutgoingMessage message)
        {
            var stored = _store.Messages.First(m => m.ID == message.ID);
            message.Text = stored.Text;
            message.Raw = stored.Raw;
            _store.Messages[_store.Messages.IndexOf(stored)] = message;
            _store.Save(_file);
        }

        public OutgoingDestination[] GetAllOutboundDestinations()
        {
            return _store.Destinations.ToArray();
        }
    }
}
