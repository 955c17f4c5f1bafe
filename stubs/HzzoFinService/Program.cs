// Stand-in for the HZZO finance web service: a small HTTP server on 127.0.0.1 that answers the two
// SOAP operations of the agent's service reference, GetCapitationCalculations and
// GetSpecificationForInvoiceRecap, from the records in a JSON data file, filtered by the request's
// institution, unit and dates (and the spec number and invoice type, where given).
//
//   HzzoFinService PORT [DATAFILE]      (DATAFILE defaults to data.json beside the program)
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

if (args.Length is < 1 or > 2 || !ushort.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: HzzoFinService PORT [DATAFILE]");
    return 2;
}
var data = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, JsonElement>>>>(
    File.ReadAllText(args.ElementAtOrDefault(1) ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!;

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace fin = "https://e-usluge.hzzo.hr/ews/finance";
string[] capitFields = ["UnitCode", "BT10", "BT23", "ControlDate", "CalculationMonth", "CalculationYear", "CalculationTypeCode",
    "CalculationDateFrom", "CalculationDateTo", "MedicalActivityCode", "Amount"];
string[] recapFields = ["UnitCode", "BT10", "InvoiceType", "DocumentDate", "DateReceived", "BT23", "Status", "Amount1",
    "VatRate2", "NetAmount2", "VatAmount2", "GrossAmount2", "VatRate3", "NetAmount3", "VatAmount3", "GrossAmount3",
    "VatRate4", "NetAmount4", "VatAmount4", "GrossAmount4", "VatRate5", "NetAmount5", "VatAmount5", "GrossAmount5", "GrossAmountAll", "Errors"];

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Financijski servis HZZO-a (zamjena) sluša na http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    XElement body;
    int status = 200;
    try
    {
        var request = XDocument.Load(context.Request.InputStream).Root!.Element(soap + "Body")!.Elements().First();
        string Arg(string name) => request.Element(fin + name)?.Value ?? "";
        (string kind, string date, string[] fields, string result, string itemsName, string itemName) = request.Name.LocalName switch
        {
            "GetCapitationCalculations" => ("Capitations", "ControlDate", capitFields, "GetCapitationCalculationsResult", "Calculations", "CapitationCalculation"),
            "GetSpecificationForInvoiceRecap" => ("Recaps", "DateReceived", recapFields, "GetSpecificationForInvoiceRecapResult", "Invoices", "SpecificationInvoiceRecap"),
            var other => throw new InvalidOperationException($"Nepoznata operacija {other}."),
        };
        var (from, to) = (Arg(kind == "Capitations" ? "ControlDateFrom" : "DateReceivedFrom"), Arg(kind == "Capitations" ? "ControlDateTo" : "DateReceivedTo"));
        string Field(Dictionary<string, JsonElement> record, string name)
            => record.TryGetValue(name, out var value) ? (value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText()) : "";
        var records = data.GetValueOrDefault(kind, []).Where(r => Field(r, "HealthcareInstitutionCode") == Arg("HealthcareInstitutionCode")
            && Field(r, "UnitCode") == Arg("UnitCode")
            && string.CompareOrdinal(Field(r, date), from) >= 0 && string.CompareOrdinal(Field(r, date)[..Math.Min(10, Field(r, date).Length)], to) <= 0
            && (Arg("InvoiceNumber") == "" || Field(r, "BT10") == Arg("InvoiceNumber"))
            && (Arg("InvoiceType") == "" || Field(r, "InvoiceType") == Arg("InvoiceType"))).ToList();

        body = new XElement(fin + request.Name.LocalName + "Response",
            new XElement(fin + result,
                new XElement(fin + "HealthcareInstitutionCode", Arg("HealthcareInstitutionCode")),
                new XElement(fin + itemsName, records.Select(r => new XElement(fin + itemName,
                    fields.Where(r.ContainsKey).Select(f => new XElement(fin + f, Field(r, f)))))),
                new XElement(fin + "RequestedOn", DateTime.Now.ToString("s")),
                new XElement(fin + "ResponseCode", 0),
                new XElement(fin + "ResponseMessage", $"OK, zapisa: {records.Count}")));
        Console.WriteLine($"{request.Name.LocalName} {Arg("UnitCode")} {from} - {to}: {records.Count}");
    }
    catch (Exception ex)
    {
        status = 500;
        body = new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", ex.Message));
    }
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/xml; charset=utf-8";
    new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body", body)))
        .Save(context.Response.OutputStream);
    context.Response.Close();
}
