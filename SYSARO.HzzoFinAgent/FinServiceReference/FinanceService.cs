/*
 * Describes the finance service's SOAP contract with its two operations and a client whose binding
 * follows the address scheme. It also declares the XML types that responses are read into.
 * FinAgent calls the operations through IFinanceService, and each client method hands its request
 * to the ClientBase channel. The binding is built before the base constructor runs; the
 * constructor then adds a client certificate only if that binding uses transport security.
 * Serialization order comes from each property's Order value, so those values must follow the
 * order of the elements in the service's XML.
 */
#pragma warning disable 1591

namespace SYSARO.HzzoFinAgent.FinServiceReference {
    
    /// <summary>
    /// The namespace must match the service's XML namespace for requests and replies to be
    /// understood.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance", ConfigurationName="FinServiceReference.IFinanceService")]
    internal interface IFinanceService {
        
        /// <summary>
        /// Action must equal the SOAP action the service expects, and ReplyAction "*" accepts a
        /// reply with any action. XmlSerializerFormat makes the XmlSerializer read messages and
        /// faults, which is why the data types carry Xml attributes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="https://e-usluge.hzzo.hr/ews/finance/IFinanceService/GetCapitationCalculations", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<GetCapitationCalculationsResponse> GetCapitationCalculationsAsync(GetCapitationCalculationsRequest request);
        
        /// <summary>
        /// Same settings as the capitation operation, for the recap call.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="https://e-usluge.hzzo.hr/ews/finance/IFinanceService/GetSpecificationForInvoiceRecap", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<GetSpecificationForInvoiceRecapResponse> GetSpecificationForInvoiceRecapAsync(GetSpecificationForInvoiceRecapRequest request);
    }
    
    /// <summary>
    /// The client of the finance service. An http address goes without security; over https the
    /// client certificate with the given thumbprint, where one is given, is taken from the
    /// current user's store.
    /// </summary>
    internal partial class FinanceServiceClient : System.ServiceModel.ClientBase<IFinanceService>, IFinanceService {
        
        /// <summary>
        /// CreateBinding runs inside the base call, so the security mode is fixed before this body
        /// reads it back.
        /// </summary>
        public FinanceServiceClient(string address, string? certThumbprint) :
                base(CreateBinding(address, certThumbprint), new System.ServiceModel.EndpointAddress(address)) {
            // A thumbprint with an http address is ignored, because that binding has security mode
            // None. A blank thumbprint adds no certificate even over https.
            if (!string.IsNullOrWhiteSpace(certThumbprint) && System.ServiceModel.BasicHttpSecurityMode.Transport == ((System.ServiceModel.BasicHttpBinding)this.Endpoint.Binding).Security.Mode) {
                // The certificate is looked up by thumbprint in the current user's personal (My)
                // store.
                this.ClientCredentials.ClientCertificate.SetCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                    System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, certThumbprint);
            }
        }
        
        /// <summary>
        /// Hands the request to the channel that ClientBase opens for the endpoint.
        /// </summary>
        public System.Threading.Tasks.Task<GetCapitationCalculationsResponse> GetCapitationCalculationsAsync(GetCapitationCalculationsRequest request) {
            return base.Channel.GetCapitationCalculationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetSpecificationForInvoiceRecapResponse> GetSpecificationForInvoiceRecapAsync(GetSpecificationForInvoiceRecapRequest request) {
            return base.Channel.GetSpecificationForInvoiceRecapAsync(request);
        }
        
        private static System.ServiceModel.BasicHttpBinding CreateBinding(string address, string? certThumbprint) {
            // The scheme test ignores case. Any address not starting with https: gets a binding
            // with no security.
            var https = address.StartsWith("https:", System.StringComparison.OrdinalIgnoreCase);
            var binding = new System.ServiceModel.BasicHttpBinding(https ? System.ServiceModel.BasicHttpSecurityMode.Transport : System.ServiceModel.BasicHttpSecurityMode.None);
            // Certificate authentication is requested only when a thumbprint is given. An https
            // address without one keeps transport security with the binding's default credential
            // type.
            if (https && !string.IsNullOrWhiteSpace(certThumbprint)) {
                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Certificate;
            }
            return binding;
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance")]
    public partial class CapitationCalculations {
        
        /// <summary>
        /// Nullable elements may arrive as nil and are then null. FinAgent assumes this code is
        /// present.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=0)]
        public string? HealthcareInstitutionCode { get; set; }
        
        /// <summary>
        /// The calculations arrive as an XML array; a nil or missing array is null, which FinAgent
        /// treats as empty.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true, Order=1)]
        public CapitationCalculation[]? Calculations { get; set; }
        
        /// <summary>
        /// Kept as text; FinAgent parses it only when present.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=2)]
        public string? RequestedOn { get; set; }
        
        /// <summary>
        /// Not nullable, so a missing element leaves 0.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public int ResponseCode { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=4)]
        public string? ResponseMessage { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance")]
    public partial class CapitationCalculation {
        
        /// <summary>
        /// Each element is read in the position given by Order; a different element order from the
        /// service would leave values unread.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)] public string? UnitCode { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=1)] public string? BT10 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=2)] public string? BT23 { get; set; }
        /// <summary>
        /// Dates are text here; FinAgent parses them with the invariant culture and fails on a
        /// missing one.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)] public string? ControlDate { get; set; }
        /// <summary>
        /// Month and year are numbers passed to the record unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)] public short CalculationMonth { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=5)] public short CalculationYear { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=6)] public string? CalculationTypeCode { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=7)] public string? CalculationDateFrom { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=8)] public string? CalculationDateTo { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=9)] public string? MedicalActivityCode { get; set; }
        /// <summary>
        /// A missing amount reads as 0.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=10)] public decimal Amount { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://e-usluge.hzzo.hr/ews/finance")]
    public partial class SpecificationInvoiceRecap {
        
        /// <summary>
        /// FinAgent builds each recap's unit id from this code and the response's institution code.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)] public string? UnitCode { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=1)] public string? BT10 { get; set; }
        /// <summary>
        /// FinAgent maps the number to RecapInvoiceType and also keeps it raw; null stays null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=2)] public short? InvoiceType { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=3)] public string? DocumentDate { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(Order=4)] public string? DateReceived { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=5)] public string? BT23 { get; set; }
        /// <summary>
        /// FinAgent maps this text through ToRecapStatus and also keeps the raw text.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=6)] public string? Status { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=7)] public decimal? Amount1 { get; set; }
        /// <summary>
        /// The VAT groups 2 to 5 each hold a rate and net, VAT and gross amounts, and FinAgent
        /// turns each group into one VatRecap.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=8)] public short? VatRate2 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=9)] public decimal? NetAmount2 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=10)] public decimal? VatAmount2 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=11)] public decimal? GrossAmount2 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=12)] public short? VatRate3 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=13)] public decimal? NetAmount3 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=14)] public decimal? VatAmount3 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=15)] public decimal? GrossAmount3 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=16)] public short? VatRate4 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=17)] public decimal? NetAmount4 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=18)] public decimal? VatAmount4 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=19)] public decimal? GrossAmount4 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=20)] public short? VatRate5 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=21)] public decimal? NetAmount5 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=22)] public decimal? VatAmount5 { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=23)] public decimal? GrossAmount5 { get; set; }
        /// <summary>
        /// Stored beside the VAT groups as the recap's total gross amount.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=24)] public decimal? GrossAmountAll { get; set; }
        /// <summary>
        /// Not nullable, so a missing element counts as 0.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=25)] public int Errors { get; set; }
    }
    
    /// <remarks>The XML signature of a response; the agent does not read it.</remarks>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#")]
    public partial class SignatureType {
    }
}

#pragma warning restore 1591
