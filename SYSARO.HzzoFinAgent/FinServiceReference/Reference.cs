#pragma warning disable 1591

namespace SYSARO.HzzoFinAgent.FinServiceReference {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetCapitationCalculations", WrapperNamespace="https://e-usluge.hzzo.hr/ews/finance", IsWrapped=true)]
    internal partial class GetCapitationCalculationsRequest {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string HealthcareInstitutionCode;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string UnitCode;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ControlDateFrom;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ControlDateTo;
        
        /// <remarks/>
        public GetCapitationCalculationsRequest() {
        }
        
        /// <remarks/>
        public GetCapitationCalculationsRequest(string HealthcareInstitutionCode, string UnitCode, string ControlDateFrom, string ControlDateTo) {
            this.HealthcareInstitutionCode = HealthcareInstitutionCode;
            this.UnitCode = UnitCode;
            this.ControlDateFrom = ControlDateFrom;
            this.ControlDateTo = ControlDateTo;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetCapitationCalculationsResponse", WrapperNamespace="https://e-usluge.hzzo.hr/ews/finance", IsWrapped=true)]
    internal partial class GetCapitationCalculationsResponse {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public CapitationCalculations GetCapitationCalculationsResult;
        
        /// <remarks/>
        public GetCapitationCalculationsResponse() {
        }
        
        /// <remarks/>
        public GetCapitationCalculationsResponse(CapitationCalculations GetCapitationCalculationsResult) {
            this.GetCapitationCalculationsResult = GetCapitationCalculationsResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSpecificationForInvoiceRecap", WrapperNamespace="https://e-usluge.hzzo.hr/ews/finance", IsWrapped=true)]
    internal partial class GetSpecificationForInvoiceRecapRequest {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string HealthcareInstitutionCode;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string UnitCode;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string DateReceivedFrom;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string DateReceivedTo;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=4)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string InvoiceType;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=5)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string InvoiceNumber;
        
        /// <remarks/>
        public GetSpecificationForInvoiceRecapRequest() {
        }
        
        /// <remarks/>
        public GetSpecificationForInvoiceRecapRequest(string HealthcareInstitutionCode, string UnitCode, string DateReceivedFrom, string DateReceivedTo, string InvoiceType, string InvoiceNumber) {
            this.HealthcareInstitutionCode = HealthcareInstitutionCode;
            this.UnitCode = UnitCode;
            this.DateReceivedFrom = DateReceivedFrom;
            this.DateReceivedTo = DateReceivedTo;
            this.InvoiceType = InvoiceType;
            this.InvoiceNumber = InvoiceNumber;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSpecificationForInvoiceRecapResponse", WrapperNamespace="https://e-usluge.hzzo.hr/ews/finance", IsWrapped=true)]
    internal partial class GetSpecificationForInvoiceRecapResponse {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public SpecificationForInvoicesRecap GetSpecificationForInvoiceRecapResult;
        
        /// <remarks/>
        public GetSpecificationForInvoiceRecapResponse() {
        }
        
        /// <remarks/>
        public GetSpecificationForInvoiceRecapResponse(SpecificationForInvoicesRecap GetSpecificationForInvoiceRecapResult) {
            this.GetSpecificationForInvoiceRecapResult = GetSpecificationForInvoiceRecapResult;
        }
    }
}

#pragma warning restore 1591
