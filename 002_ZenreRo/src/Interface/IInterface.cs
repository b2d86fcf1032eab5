namespace ZenreRo.Interface {
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "Interface.IInterface")]
    public interface IInterface {
        /// <summary>
        /// Upload the HL7 ADT Messages | Minedex.ADT.HL7.Message.Upload
        /// </summary>
        /// <param name="messages">HL7 messages</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/HL7MessageUpload", ReplyAction = "http://tempuri.org/IInterface/HL7MessageUploadResponse")]
        int HL7MessageUpload(string[] messages);
        
        /// <summary>
        /// Upload the CCD Messages (UNTESTED) | Minedex.CCD.Upload
        /// </summary>
        /// <param name="message">XML CCD data</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/CCDUpload", ReplyAction = "http://tempuri.org/IInterface/CCDUploadResponse")]
        int CCDUpload(string message);

        /// <summary>
        /// Upload any type of generic file | Minedex.Generic.File.Upload
        /// </summary>
        /// <param name="uploadType">Can be: 1 = SCHEDULE, 2 = DEMO, 3 = CTG, 4 = PDF, 5 = XLS.</param>
        /// <param name="bytes">The bytes of the file.</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/GenericFileUpload", ReplyAction = "http://tempuri.org/IInterface/GenericFileUploadResponse")]
        int GenericFileUpload(string uploadType, byte[] bytes);

        /// <summary>
        /// Upload the Meditech Encounter Messages | V: Minedex.ADT.Meditech.Schedule.Upload
        /// </summary>
        /// <param name="messages">HL7 messages</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/MeditechScheduleUpload", ReplyAction = "http://tempuri.org/IInterface/MeditechScheduleUploadResponse")]
        int MeditechScheduleUpload(string[] messages);


        /// <summary>
        /// Upload the Meditech Demo Messages | V: Minedex.ADT.Meditech.Demo.Upload
        /// </summary>
        /// <param name="messages">HL7 messages</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/MeditechDemoUpload", ReplyAction = "http://tempuri.org/IInterface/MeditechDemoUploadResponse")]
        int MeditechDemoUpload(string[] messages);

        /// <summary>
        /// Upload the Dalnobex Eye Encounter Messages | V: Minedex.ADT.DalnobexEye.Schedule.Upload
        /// </summary>
        /// <param name="messages">HL7 messages</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/DalnobexEyeScheduleUpload", ReplyAction = "http://tempuri.org/IInterface/DalnobexEyeScheduleUploadResponse")]
        int DalnobexEyeScheduleUpload(string[] messages);

        /// <summary>
        /// Upload the patient visit info to the Minedex v6 database
        /// </summary>
        /// <param name="messages">List of visits</param>
        /// <returns>Standard return codes</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/UploadPatientVisit", ReplyAction = "http://tempuri.org/IInterface/UploadPatientVisitResponse")]
        int UploadPatientVisit(Visit[] messages);

        /// <summary>
        /// Upload the Ortho Schedule Messages
        /// </summary>
        /// <param name="messages">Ortho Schedule messages</param>
        /// <returns>Response code</returns>

        [OperationContract(Action = "http://tempuri.org/IInterface/UploadSchedule", ReplyAction = "http://tempuri.org/IInterface/UploadScheduleResponse")]
        int UploadSchedule(string[] messages);

        /// <summary>
        /// Upload the Ortho Deomo Messages
        /// </summary>
        /// <param name="messages">Ortho Demo messages</param>
        /// <returns>Response code</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/UploadDemo", ReplyAction = "http://tempuri.org/IInterface/UploadDemoResponse")]
        int UploadDemo(string[] messages);


        /// <summary>
        /// Start Upload the document by chunk to the Minedex v6 database
        /// </summary>
        /// <param name="bytes">Document data in bytes</param>
        /// <param name="documentGuid">Document GUID</param>
        /// <returns>Standard return codes</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/UploadDocumentByChunk", ReplyAction = "http://tempuri.org/IInterface/UploadDocumentByChunkResponse")]
        int UploadDocumentByChunk(System.Guid documentGuid, byte[] bytes);

        /// <summary>
        /// Append the Document by chunk to the Minedex v6 database
        /// </summary>
        /// <param name="bytes">Document data in bytes</param>
        /// <param name="documentGuid">Document GUID</param>
        /// <returns>Standard return codes</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/AppendDocumentByChunk", ReplyAction = "http://tempuri.org/IInterface/AppendDocumentByChunkResponse")]
        int AppendDocumentByChunk(System.Guid documentGuid, byte[] bytes);

        /// <summary>
        /// End Upload the Document by chunk to the Minedex v6 database
        /// </summary>
        /// <param name="documentGuid">Document GUID</param>
        /// <param name="hash">Document Hash</param>
        /// <param name="type">Document Type</param>
        /// <param name="fileTypeId">File Type ID</param>
        /// <returns>Standard return codes</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/EndUploadDocumentByChunk", ReplyAction = "http://tempuri.org/IInterface/EndUploadDocumentByChunkResponse")]
        int EndUploadDocumentByChunk(System.Guid documentGuid, string hash, string type, int fileTypeId);
       
        /// <summary>
        /// Upload the Schedule Data in Byte format to the Minedex v6 database
        /// </summary>
        /// <param name="bytes">chunk Data in bytes</param>
        /// <returns>Standard return codes</returns>
        [OperationContract(Action = "http://tempuri.org/IInterface/UploadScheduleBinary", ReplyAction = "http://tempuri.org/IInterface/UploadScheduleBinaryResponse")]
        int UploadScheduleBinary(byte[] bytes);

    }
}
