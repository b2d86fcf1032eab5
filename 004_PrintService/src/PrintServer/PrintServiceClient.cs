namespace PrintService.PrintServer {

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PrintJob", Namespace="http://schemas.datacontract.org/2004/07/PrintServer")]
    [System.SerializableAttribute()]
    public partial class PrintJob : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string exportFileNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] fileDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int numCopiesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int printJobIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string printerNameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExportFileName {
            get {
                return this.exportFileNameField;
            }
            set {
                if ((object.ReferenceEquals(this.exportFileNameField, value) != true)) {
                    this.exportFileNameField = value;
                    this.RaisePropertyChanged("ExportFileName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] FileData {
            get {
                return this.fileDataField;
            }
            set {
                if ((object.ReferenceEquals(this.fileDataField, value) != true)) {
                    this.fileDataField = value;
                    this.RaisePropertyChanged("FileData");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NumCopies {
            get {
                return this.numCopiesField;
            }
            set {
                if ((this.numCopiesField.Equals(value) != true)) {
                    this.numCopiesField = value;
                    this.RaisePropertyChanged("NumCopies");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PrintJobID {
            get {
                return this.printJobIDField;
            }
            set {
                if ((this.printJobIDField.Equals(value) != true)) {
                    this.printJobIDField = value;
                    this.RaisePropertyChanged("PrintJobID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PrinterName {
            get {
                return this.printerNameField;
            }
            set {
                if ((object.ReferenceEquals(this.printerNameField, value) != true)) {
                    this.printerNameField = value;
                    this.RaisePropertyChanged("PrinterName");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PrinterInfo", Namespace="http://schemas.datacontract.org/2004/07/PrintServer")]
    [System.SerializableAttribute()]
    public partial class PrinterInfo : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string printerNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string statusField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PrinterName {
            get {
                return this.printerNameField;
            }
            set {
                if ((object.ReferenceEquals(this.printerNameField, value) != true)) {
                    this.printerNameField = value;
                    this.RaisePropertyChanged("PrinterName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Status {
            get {
                return this.statusField;
            }
            set {
                if ((object.ReferenceEquals(this.statusField, value) != true)) {
                    this.statusField = value;
                    this.RaisePropertyChanged("Status");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class PrintServiceClient : System.ServiceModel.ClientBase<PrintService.PrintServer.IPrintService>, PrintService.PrintServer.IPrintService {
        
        public PrintServiceClient() {
        }
        
        public PrintService.PrintServer.PrintJob GetNextPrintJob(PrintService.PrintServer.PrinterInfo[] supportedPrinters) {
            return base.Channel.GetNextPrintJob(supportedPrinters);
        }
    }
}
