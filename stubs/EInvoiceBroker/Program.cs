// Stand-in for the e-invoice broker (the information intermediary): a small HTTP server on
// 127.0.0.1. GET .../ping answers OK; POST .../invoices takes a UBL invoice document, keeps it in
// the folder as ID.xml and answers the id it gave it. A document it can't read, or an invoice
// number it already holds, is refused with a code and text (JSON {"Code", "Text"}).
//
//   EInvoiceBroker PORT FOLDER
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

if (args.Length != 2 || !ushort.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: EInvoiceBroker PORT FOLDER");
    return 2;
}
var folder = Directory.CreateDirectory(args[1]).FullName;
XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
string? InvoiceNumber(XDocument document) => document.Root?.Element(cbc + "ID")?.Value;
var held = Directory.GetFiles(folder, "*.xml").Select(f => InvoiceNumber(XDocument.Load(f))).ToHashSet();

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Informacijski posrednik (zamjena) sluša na http://127.0.0.1:{port}/, dokumenti su u {folder}");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
    (int status, string body) = (context.Request.HttpMethod, path) switch
    {
        ("GET", var p) when p.EndsWith("/ping") || p == "" || p == "/ping" => (200, "OK"),
        ("POST", var p) when p.EndsWith("/invoices") => Receive(context.Request),
        _ => (404, Error("404", "Nepoznat zahtjev.")),
    };
    Console.WriteLine($"{context.Request.HttpMethod} {path}: {status} {body}");
    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, string) Receive(HttpListenerRequest request)
{
    XDocument document;
    try
    {
        document = XDocument.Load(request.InputStream);
    }
    catch (Exception ex)
    {
        return (400, Error("400", "Dokument nije čitljiv: " + ex.Message));
    }
    var number = InvoiceNumber(document);
    if (document.Root?.Name.LocalName != "Invoice" || string.IsNullOrWhiteSpace(number))
        return (400, Error("400", "Dokument nije UBL račun s brojem."));
    if (!held.Add(number))
        return (409, Error("409", $"Račun broj {number} je već zaprimljen."));
    var id = Guid.NewGuid().ToString("N")[..20];
    document.Save(Path.Combine(folder, id + ".xml"));
    return (200, id);
}

static string Error(string code, string text) => JsonSerializer.Serialize(new { Code = code, Text = text });
