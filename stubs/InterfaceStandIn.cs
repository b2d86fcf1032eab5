// Stand-in for the Interface web service (an EMR's upload service), with the operations that the
// programs call. Each call is stored as a file named after the operation and the path it was
// sent to (its path and query, so that "...?FAC1" tells one mapping from another), and
// answered with 0.
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs
{
    [ServiceContract(Name = "IInterface", Namespace = "http://tempuri.org/")]
    public interface IInterfaceStandIn
    {
        [OperationContract(Action = "http://tempuri.org/IInterface/HL7MessageUpload", ReplyAction = "http://tempuri.org/IInterface/HL7MessageUploadResponse")]
        int HL7MessageUpload(string[] messages);

        [OperationContract(Action = "http://tempuri.org/IInterface/CCDUpload", ReplyAction = "http://tempuri.org/IInterface/CCDUploadResponse")]
        int CCDUpload(string message);

        [OperationContract(Action = "http://tempuri.org/IInterface/GenericFileUpload", ReplyAction = "http://tempuri.org/IInterface/GenericFileUploadResponse")]
        int GenericFileUpload(string uploadType, byte[] bytes);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, AddressFilterMode = AddressFilterMode.Any)]
    public class InterfaceStandIn : IInterfaceStandIn
    {
        private readonly string _output;

        public InterfaceStandIn(string output)
        {
            _output = output;
        }

        public int HL7MessageUpload(string[] messages)
        {
            foreach (var message in messages)
                Save("HL7MessageUpload", Encoding.ASCII.GetBytes(message));
            return 0;
        }

        public int CCDUpload(string message)
        {
            Save("CCDUpload", Encoding.UTF8.GetBytes(message));
            return 0;
        }

        public int GenericFileUpload(string uploadType, byte[] bytes)
        {
            Save("GenericFileUpload-" + uploadType, bytes);
            return 0;
        }

        private void Save(string operation, byte[] content)
        {
            var to = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
            Program.Save(_output, operation + "-" + Regex.Replace(to.Trim('/'), "[^A-Za-z0-9]+", "_"), content);
        }
    }
}
