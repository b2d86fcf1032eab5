namespace ZenreRo.Interface {
    using System.ServiceModel;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class InterfaceClient : ClientBase<IInterface>, IInterface {

        public InterfaceClient() {
        }

        public int HL7MessageUpload(string[] messages) {
            return base.Channel.HL7MessageUpload(messages);
        }

        public int CCDUpload(string message) {
            return base.Channel.CCDUpload(message);
        }

        public int GenericFileUpload(string uploadType, byte[] bytes) {
            return base.Channel.GenericFileUpload(uploadType, bytes);
        }

        public int MeditechScheduleUpload(string[] messages) {
            return base.Channel.MeditechScheduleUpload(messages);
        }

        public int MeditechDemoUpload(string[] messages) {
            return base.Channel.MeditechDemoUpload(messages);
        }

        public int DalnobexEyeScheduleUpload(string[] messages) {
            return base.Channel.DalnobexEyeScheduleUpload(messages);
        }

        public int UploadPatientVisit(Visit[] messages) {
            return base.Channel.UploadPatientVisit(messages);
        }

        public int UploadSchedule(string[] messages) {
            return base.Channel.UploadSchedule(messages);
        }

        public int UploadDemo(string[] messages) {
            return base.Channel.UploadDemo(messages);
        }

        public int UploadDocumentByChunk(System.Guid documentGuid, byte[] bytes) {
            return base.Channel.UploadDocumentByChunk(documentGuid, bytes);
        }

        public int AppendDocumentByChunk(System.Guid documentGuid, byte[] bytes) {
            return base.Channel.AppendDocumentByChunk(documentGuid, bytes);
        }

        public int EndUploadDocumentByChunk(System.Guid documentGuid, string hash, string type, int fileTypeId) {
            return base.Channel.EndUploadDocumentByChunk(documentGuid, hash, type, fileTypeId);
        }

        public int UploadScheduleBinary(byte[] bytes) {
            return base.Channel.UploadScheduleBinary(bytes);
        }
    }
}
