namespace RensaNex.OutMessageService {
    using System.ServiceModel;


    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "OutMessageService.IOutMessageService")]
    public interface IOutMessageService {

        [OperationContract(Action = "http://tempuri.org/IOutMessageService/GetPendingMessageIDs", ReplyAction = "http://tempuri.org/IOutMessageService/GetPendingMessageIDsResponse")]
        int[] GetPendingMessageIDs();

        [OperationContract(Action = "http://tempuri.org/IOutMessageService/GetMessageByID", ReplyAction = "http://tempuri.org/IOutMessageService/GetMessageByIDResponse")]
        OutgoingMessage GetMessageByID(int id);

        [OperationContract(Action = "http://tempuri.org/IOutMessageService/UpdateOutgoingMessage", ReplyAction = "http://tempuri.org/IOutMessageService/UpdateOutgoingMessageResponse")]
        void UpdateOutgoingMessage(OutgoingMessage message);

        [OperationContract(Action = "http://tempuri.org/IOutMessageService/GetAllOutboundDestinations", ReplyAction = "http://tempuri.org/IOutMessageService/GetAllOutboundDestinationsResponse")]
        OutgoingDestination[] GetAllOutboundDestinations();
    }


    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class OutMessageServiceClient : ClientBase<IOutMessageService>, IOutMessageService {

        public OutMessageServiceClient() {
        }

        public int[] GetPendingMessageIDs() {
            return base.Channel.GetPendingMessageIDs();
        }

        public OutgoingMessage GetMessageByID(int id) {
            return base.Channel.GetMessageByID(id);
        }

        public void UpdateOutgoingMessage(OutgoingMessage message) {
            base.Channel.UpdateOutgoingMessage(message);
        }

        public OutgoingDestination[] GetAllOutboundDestinations() {
            return base.Channel.GetAllOutboundDestinations();
        }
    }
}
