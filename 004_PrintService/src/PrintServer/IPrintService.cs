namespace PrintService.PrintServer {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="PrintServer.IPrintService")]
    public interface IPrintService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintService/GetNextPrintJob", ReplyAction="http://tempuri.org/IPrintService/GetNextPrintJobResponse")]
        PrintService.PrintServer.PrintJob GetNextPrintJob(PrintServer.PrinterInfo[] supportedPrinters);
    }
}
