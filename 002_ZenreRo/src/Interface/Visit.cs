namespace ZenreRo.Interface {
    using System.Diagnostics;
    using System.Runtime.Serialization;
    using System;
    using System.ComponentModel;
    
    


    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Visit", Namespace="http://schemas.datacontract.org/2004/07/Parsers")]
    public class Visit : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime dOSField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string diagnosisField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string firstNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string lastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string locationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string mRNField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string middleNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Patient patientField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string procedureField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string surgeonCodeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string surgeonFirstNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string surgeonLastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string surgeonMiddleNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string visitTypeField;
        
        [System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime DOS {
            get {
                return this.dOSField;
            }
            set {
                if ((this.dOSField.Equals(value) != true)) {
                    this.dOSField = value;
                    this.RaisePropertyChanged("DOS");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Diagnosis {
            get {
                return this.diagnosisField;
            }
            set {
                if ((object.ReferenceEquals(this.diagnosisField, value) != true)) {
                    this.diagnosisField = value;
                    this.RaisePropertyChanged("Diagnosis");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FirstName {
            get {
                return this.firstNameField;
            }
            set {
                if ((object.ReferenceEquals(this.firstNameField, value) != true)) {
                    this.firstNameField = value;
                    this.RaisePropertyChanged("FirstName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastName {
            get {
                return this.lastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.lastNameField, value) != true)) {
                    this.lastNameField = value;
                    this.RaisePropertyChanged("LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Location {
            get {
                return this.locationField;
            }
            set {
                if ((object.ReferenceEquals(this.locationField, value) != true)) {
                    this.locationField = value;
                    this.RaisePropertyChanged("Location");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MRN {
            get {
                return this.mRNField;
            }
            set {
                if ((object.ReferenceEquals(this.mRNField, value) != true)) {
                    this.mRNField = value;
                    this.RaisePropertyChanged("MRN");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MiddleName {
            get {
                return this.middleNameField;
            }
            set {
                if ((object.ReferenceEquals(this.middleNameField, value) != true)) {
                    this.middleNameField = value;
                    this.RaisePropertyChanged("MiddleName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Patient Patient {
            get {
                return this.patientField;
            }
            set {
                if ((object.ReferenceEquals(this.patientField, value) != true)) {
                    this.patientField = value;
                    this.RaisePropertyChanged("Patient");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Procedure {
            get {
                return this.procedureField;
            }
            set {
                if ((object.ReferenceEquals(this.procedureField, value) != true)) {
                    this.procedureField = value;
                    this.RaisePropertyChanged("Procedure");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SurgeonCode {
            get {
                return this.surgeonCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.surgeonCodeField, value) != true)) {
                    this.surgeonCodeField = value;
                    this.RaisePropertyChanged("SurgeonCode");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SurgeonFirstName {
            get {
                return this.surgeonFirstNameField;
            }
            set {
                if ((object.ReferenceEquals(this.surgeonFirstNameField, value) != true)) {
                    this.surgeonFirstNameField = value;
                    this.RaisePropertyChanged("SurgeonFirstName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SurgeonLastName {
            get {
                return this.surgeonLastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.surgeonLastNameField, value) != true)) {
                    this.surgeonLastNameField = value;
                    this.RaisePropertyChanged("SurgeonLastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SurgeonMiddleName {
            get {
                return this.surgeonMiddleNameField;
            }
            set {
                if ((object.ReferenceEquals(this.surgeonMiddleNameField, value) != true)) {
                    this.surgeonMiddleNameField = value;
                    this.RaisePropertyChanged("SurgeonMiddleName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string VisitType {
            get {
                return this.visitTypeField;
            }
            set {
                if ((object.ReferenceEquals(this.visitTypeField, value) != true)) {
                    this.visitTypeField = value;
                    this.RaisePropertyChanged("VisitType");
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
}
