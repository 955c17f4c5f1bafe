// Stand-in for the Adriasoft e-invoice client library: only the types and members that the
// agent's InvClient calls. Its client talks HTTP to InitModel.BaseUrl: GET ping, and POST of the
// invoice as UBL 2.1 XML (the same XML that SaveEInvoiceAsUblInvoice21 writes) to invoices; the
// broker answers the id it gave the invoice, or its error code and text, which come back as an
// unsuccessful response.
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Adriasoft.Common;
using Adriasoft.Common.Primitives.Responses;
using Adriasoft.EInvoice.Common;
using Adriasoft.EInvoice.Interface;

namespace Adriasoft.Common
{
    public interface ILoggerWrapper
    {
        void Log(string text);
    }

    public sealed class LoggerWrapperFactory
    {
        /// <summary>
        /// A logger that appends to name-yyyyMMdd.log in the folder; level 0 logs nothing.
        /// </summary>
        public ILoggerWrapper CreateInstance(string name, string application, int level, string folder)
            => new FileLogger(Path.Combine(folder, $"{name}-{DateTime.Now:yyyyMMdd}.log"), application, level);

        private sealed class FileLogger(string path, string application, int level) : ILoggerWrapper
        {
            public void Log(string text)
            {
                if (0 < level)
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {application} {text}{Environment.NewLine}");
            }
        }
    }
}

namespace Adriasoft.Common.Primitives
{
    public sealed class ResponseError
    {
        public string Code { get; set; } = "";
        public string Text { get; set; } = "";
    }
}

namespace Adriasoft.Common.Primitives.Responses
{
    public class OutResponse
    {
        public bool IsSuccessful { get; set; }
        public Adriasoft.Common.Primitives.ResponseError Error { get; set; } = new();
    }

    public sealed class OutStringResponse : OutResponse
    {
        public string Result { get; set; } = "";
    }
}

namespace Adriasoft.EInvoice.Common
{
    public enum EInvoiceAgentEnum { B2B, B2G, MER }
    public enum InvoiceTypeEnum { EInvoice = 380 }
    public enum LiabilityDateTypeEnum { IssueDateTime = 3 }
    public enum BusinessProcessProfileEnum { P99 }
    public enum PaymentMeansCodeEnum { OtherCreditTransfer = 30 }
    public enum TaxCategoryCodeEnum { Exempted }

    public sealed class EInvoiceAddress
    {
        public string? StreetName { get; set; }
        public string? CityName { get; set; }
        public string? PostalZone { get; set; }
        public string? CountryIdentificationCode { get; set; }
    }

    public sealed class EInvoiceContact
    {
        public string? Name { get; set; }
        public string? Phone { get; set; }
        public string? EMail { get; set; }
    }

    public sealed class EInvoiceCompany
    {
        public string? RegistrationName { get; set; }
        public string? Name { get; set; }
        public string? Oib { get; set; }
        public string? BusinessUnit { get; set; }
        public EInvoiceAddress PostalAddress { get; set; } = new();
        public EInvoiceContact? Contact { get; set; }
    }

    public sealed class EInvoiceSellerContact
    {
        public string? Name { get; set; }
        public string? Id { get; set; }
    }

    public sealed class EInvoicePaymentMean
    {
        public PaymentMeansCodeEnum PaymentMeansCode { get; set; }
        public string? InstructionNote { get; set; }
        public string? PaymentReference { get; set; }
        public string? BankAccount { get; set; }
    }

    public sealed class EInvoicePrice
    {
        public double PriceAmount { get; set; }
        public double BaseQuantity { get; set; }
        public string? BaseQuantityUnitCode { get; set; }
    }

    public sealed class TaxCategory
    {
        public string Code { get; set; } = "";
        public double Percent { get; set; }
    }

    public sealed class EInvoiceItem
    {
        public TaxCategory? TaxCategory { get; set; }
        public string? Name { get; set; }
        public string? ClassificationCode { get; set; }
    }

    public sealed class EInvoiceLine
    {
        public string? Id { get; set; }
        public double Quantity { get; set; }
        public string? UnitCode { get; set; }
        public double NetoAmount { get; set; }
        public EInvoicePrice UnitPrice { get; set; } = new();
        public EInvoiceItem Item { get; set; } = new();
    }

    public sealed class EInvoiceObject
    {
        public string? Id { get; set; }
        public DateTime IssueDateTime { get; set; }
        public InvoiceTypeEnum InvoiceTypeCode { get; set; }
        public LiabilityDateTypeEnum TaxLiabilityDateType { get; set; }
        public DateTime DueDate { get; set; }
        public string? BuyerReference { get; set; }
        public List<string> Notes { get; set; } = new();
        public BusinessProcessProfileEnum ProcessProfile { get; set; }
        public string? CustomerProcessProfile { get; set; }
        public EInvoiceSellerContact SellerContact { get; set; } = new();
        public EInvoiceCompany AccountingCustomerParty { get; set; } = new();
        public DateTime DeliveryDate { get; set; }
        public EInvoicePaymentMean PaymentMean { get; set; } = new();
        public List<EInvoiceLine> Items { get; set; } = new();
    }

    public sealed class InitModel
    {
        public string? LicenseOwnerIdentifier { get; set; }
        public string? AuthenticationInfo { get; set; }
        public string? CompanyIdentifier { get; set; }
        public string? BaseUrl { get; set; }
        public string? SoftwareId { get; set; }
        public EInvoiceCompany Company { get; set; } = new();
    }
}

namespace Adriasoft.EInvoice.Interface
{
    public interface IEInvoiceClient
    {
        Task<OutResponse> PingAsync();

        Task<OutStringResponse> SendEInvoiceAsync(EInvoiceObject invoice);
    }
}

namespace Adriasoft.EInvoice
{
    public sealed class EInvoiceClientFactory
    {
        private InitModel? m_model;
        private ILoggerWrapper? m_logger;

        public void SetInitModel(InitModel model) => m_model = model;

        public void SetLoggerWrapper(ILoggerWrapper logger) => m_logger = logger;

        public IEInvoiceClient CreateClient(EInvoiceAgentEnum agent)
            => new Client(this, m_model ?? throw new InvalidOperationException("InitModel is not set."), m_logger);

        public TaxCategory GetTaxCategory(TaxCategoryCodeEnum code)
            => code switch { TaxCategoryCodeEnum.Exempted => new TaxCategory { Code = "E", Percent = 0 }, _ => throw new ArgumentOutOfRangeException(nameof(code)) };

        public void SaveEInvoiceAsUblInvoice21(EInvoiceObject invoice, string path) => ToUbl(invoice).Save(path);

        private static readonly XNamespace s_inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private static readonly XNamespace s_cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private static readonly XNamespace s_cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        /// <summary>
        /// The invoice as a UBL 2.1 Invoice document, in euros, with the seller of the init model.
        /// </summary>
        internal XDocument ToUbl(EInvoiceObject invoice)
        {
            var seller = m_model?.Company ?? new EInvoiceCompany();
            var total = invoice.Items.Sum(i => i.NetoAmount);
            static XElement Cbc(string name, object? value, params object[] attributes) => new(s_cbc + name, attributes, value);
            static string Date(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            static string Amount(double a) => a.ToString("0.00", CultureInfo.InvariantCulture);
            XElement Money(string name, double amount) => Cbc(name, Amount(amount), new XAttribute("currencyID", "EUR"));
            XElement Party(string role, EInvoiceCompany company) => new(s_cac + role, new XElement(s_cac + "Party",
                Cbc("EndpointID", company.Oib, new XAttribute("schemeID", "9934")),
                new XElement(s_cac + "PartyName", Cbc("Name", company.Name)),
                new XElement(s_cac + "PostalAddress", Cbc("StreetName", company.PostalAddress.StreetName), Cbc("CityName", company.PostalAddress.CityName),
                    Cbc("PostalZone", company.PostalAddress.PostalZone), new XElement(s_cac + "Country", Cbc("IdentificationCode", company.PostalAddress.CountryIdentificationCode))),
                new XElement(s_cac + "PartyTaxScheme", Cbc("CompanyID", "HR" + company.Oib), new XElement(s_cac + "TaxScheme", Cbc("ID", "VAT"))),
                new XElement(s_cac + "PartyLegalEntity", Cbc("RegistrationName", company.RegistrationName), company.BusinessUnit is null ? null : Cbc("CompanyID", company.BusinessUnit)),
                company.Contact is null ? null : new XElement(s_cac + "Contact", Cbc("Name", company.Contact.Name), Cbc("Telephone", company.Contact.Phone), Cbc("ElectronicMail", company.Contact.EMail))));
            return new XDocument(new XElement(s_inv + "Invoice",
                new XAttribute(XNamespace.Xmlns + "cac", s_cac), new XAttribute(XNamespace.Xmlns + "cbc", s_cbc),
                Cbc("CustomizationID", "urn:cen.eu:en16931:2017#compliant#urn:mfin.gov.hr:cius-2025:1.0"),
                Cbc("ProfileID", invoice.ProcessProfile + ":" + invoice.CustomerProcessProfile),
                Cbc("ID", invoice.Id),
                Cbc("IssueDate", Date(invoice.IssueDateTime)),
                Cbc("IssueTime", invoice.IssueDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                Cbc("DueDate", Date(invoice.DueDate)),
                Cbc("InvoiceTypeCode", (int)invoice.InvoiceTypeCode),
                invoice.Notes.Select(n => Cbc("Note", n)),
                Cbc("DocumentCurrencyCode", "EUR"),
                Cbc("BuyerReference", invoice.BuyerReference),
                new XElement(s_cac + "InvoicePeriod", Cbc("DescriptionCode", (int)invoice.TaxLiabilityDateType)),
                Party("AccountingSupplierParty", seller),
                Party("AccountingCustomerParty", invoice.AccountingCustomerParty),
                new XElement(s_cac + "Delivery", Cbc("ActualDeliveryDate", Date(invoice.DeliveryDate))),
                new XElement(s_cac + "PaymentMeans", Cbc("PaymentMeansCode", (int)invoice.PaymentMean.PaymentMeansCode),
                    Cbc("InstructionNote", invoice.PaymentMean.InstructionNote), Cbc("PaymentID", invoice.PaymentMean.PaymentReference),
                    new XElement(s_cac + "PayeeFinancialAccount", Cbc("ID", invoice.PaymentMean.BankAccount))),
                new XElement(s_cac + "TaxTotal", Money("TaxAmount", 0), invoice.Items.GroupBy(i => i.Item.TaxCategory?.Code).Select(g => new XElement(s_cac + "TaxSubtotal",
                    Money("TaxableAmount", g.Sum(i => i.NetoAmount)), Money("TaxAmount", 0),
                    new XElement(s_cac + "TaxCategory", Cbc("ID", g.Key), Cbc("Percent", g.First().Item.TaxCategory?.Percent), new XElement(s_cac + "TaxScheme", Cbc("ID", "VAT")))))),
                new XElement(s_cac + "LegalMonetaryTotal", Money("LineExtensionAmount", total), Money("TaxExclusiveAmount", total),
                    Money("TaxInclusiveAmount", total), Money("PayableAmount", total)),
                invoice.Items.Select(i => new XElement(s_cac + "InvoiceLine",
                    Cbc("ID", i.Id),
                    Cbc("InvoicedQuantity", i.Quantity.ToString(CultureInfo.InvariantCulture), new XAttribute("unitCode", i.UnitCode ?? "")),
                    Money("LineExtensionAmount", i.NetoAmount),
                    new XElement(s_cac + "Item", Cbc("Name", i.Item.Name),
                        i.Item.ClassificationCode is null ? null : new XElement(s_cac + "CommodityClassification", Cbc("ItemClassificationCode", i.Item.ClassificationCode)),
                        new XElement(s_cac + "ClassifiedTaxCategory", Cbc("ID", i.Item.TaxCategory?.Code), Cbc("Percent", i.Item.TaxCategory?.Percent), new XElement(s_cac + "TaxScheme", Cbc("ID", "VAT")))),
                    new XElement(s_cac + "Price", Money("PriceAmount", i.UnitPrice.PriceAmount),
                        Cbc("BaseQuantity", i.UnitPrice.BaseQuantity.ToString(CultureInfo.InvariantCulture), new XAttribute("unitCode", i.UnitPrice.BaseQuantityUnitCode ?? "")))))));
        }

        private sealed class Client(EInvoiceClientFactory factory, InitModel model, ILoggerWrapper? logger) : IEInvoiceClient
        {
            private readonly HttpClient m_http = new() { BaseAddress = new Uri((model.BaseUrl ?? "").TrimEnd('/') + "/") };

            public async Task<OutResponse> PingAsync()
            {
                var response = await ExchangeAsync(new HttpRequestMessage(HttpMethod.Get, "ping"));
                return new OutResponse { IsSuccessful = response.IsSuccessful, Error = response.Error };
            }

            public async Task<OutStringResponse> SendEInvoiceAsync(EInvoiceObject invoice)
            {
                var content = new StringContent(factory.ToUbl(invoice).ToString(), System.Text.Encoding.UTF8, "application/xml");
                return await ExchangeAsync(new HttpRequestMessage(HttpMethod.Post, "invoices") { Content = content });
            }

            private async Task<OutStringResponse> ExchangeAsync(HttpRequestMessage request)
            {
                logger?.Log($"{request.Method} {m_http.BaseAddress}{request.RequestUri}");
                try
                {
                    using var response = await m_http.SendAsync(request);
                    var text = await response.Content.ReadAsStringAsync();
                    logger?.Log($"{(int)response.StatusCode} {text}");
                    if (response.IsSuccessStatusCode)
                        return new OutStringResponse { IsSuccessful = true, Result = text };
                    var error = JsonSerializer.Deserialize<Adriasoft.Common.Primitives.ResponseError>(text) ?? new();
                    return new OutStringResponse { Error = error };
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
                {
                    logger?.Log(ex.Message);
                    return new OutStringResponse { Error = new() { Code = "HTTP", Text = ex.Message } };
                }
            }
        }
    }
}
