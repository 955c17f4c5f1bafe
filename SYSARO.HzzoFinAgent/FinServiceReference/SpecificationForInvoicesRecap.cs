#pragma warning disable 1591

namespace SYSARO.HzzoFinAgent.FinServiceReference {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance")]
    public partial class SpecificationForInvoicesRecap {
        
        private string deliveryCriteriaField;
        
        private string healthcareInstitutionCodeField;
        
        private string identificationCertificateField;
        
        private string identificationCertificateAbstractField;
        
        private SpecificationInvoiceRecap[] invoicesField;
        
        private string requestedOnField;
        
        private int responseCodeField;
        
        private bool responseCodeFieldSpecified;
        
        private string responseMessageField;
        
        private SignatureType signatureField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=0)]
        public string DeliveryCriteria {
            get {
                return this.deliveryCriteriaField;
            }
            set {
                this.deliveryCriteriaField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=1)]
        public string HealthcareInstitutionCode {
            get {
                return this.healthcareInstitutionCodeField;
            }
            set {
                this.healthcareInstitutionCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=2)]
        public string IdentificationCertificate {
            get {
                return this.identificationCertificateField;
            }
            set {
                this.identificationCertificateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=3)]
        public string IdentificationCertificateAbstract {
            get {
                return this.identificationCertificateAbstractField;
            }
            set {
                this.identificationCertificateAbstractField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true, Order=4)]
        public SpecificationInvoiceRecap[] Invoices {
            get {
                return this.invoicesField;
            }
            set {
                this.invoicesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=5)]
        public string RequestedOn {
            get {
                return this.requestedOnField;
            }
            set {
                this.requestedOnField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public int ResponseCode {
            get {
                return this.responseCodeField;
            }
            set {
                this.responseCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ResponseCodeSpecified {
            get {
                return this.responseCodeFieldSpecified;
            }
            set {
                this.responseCodeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=7)]
        public string ResponseMessage {
            get {
                return this.responseMessageField;
            }
            set {
                this.responseMessageField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", Order=8)]
        public SignatureType Signature {
            get {
                return this.signatureField;
            }
            set {
                this.signatureField = value;
            }
        }
    }
}

#pragma warning restore 1591
