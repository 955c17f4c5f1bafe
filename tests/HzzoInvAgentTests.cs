/*
 * Integration tests for the invoice agent program, which builds invoices from the recaps and
 * capitations stored by the finance agent and sends them to a broker program on a free local port.
 * InvSite builds on FinSite: its constructor runs the finance agent for November and December
 * 2026, writes settings pointing at the broker, and starts the broker. The broker writes the
 * documents it receives to a temporary folder. Tests run the agent with --test, then read FSC_INV
 * through Invoices and the files in Documents. Dispose stops the broker before removing the
 * settings, the finance site and the folder.
 */
using Xunit;

namespace SYSARO.Tests;

/// <summary>
/// A Hera stand-in with the schemas installed and the PZZ recaps and capitations of November 2026
/// stored by HzzoFinAgent, the broker stand-in on a free port, and agent settings that point the
/// test environment at it.
/// </summary>
sealed class InvSite : IDisposable
{
    public readonly FinSite Fin;
    /// <summary>
    /// The broker writes each received document here as an id.xml file, as the send test checks.
    /// </summary>
    public readonly string Documents = Directory.CreateTempSubdirectory("broker").FullName;
    private readonly int m_port = Programs.FreePort();
    private readonly Programs.Settings m_settings;
    private Programs.Server? m_broker;

    public InvSite(int invoiceStartNumber = 1)
    {
        Fin = new FinSite(invoiceStartNumber: invoiceStartNumber);
        // Both finance runs must succeed, or construction fails before any invoice test starts.
        Assert.Equal("", Fin.Agent("capit --schema Pzz --from 2026-11-01 --to 2026-12-31").Err);
        Assert.Equal("", Fin.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-12-31").Err);
        m_settings = new("SYSARO.HzzoInvAgent", $$"""
            { "InvClient": {
                "FinaPrez": { "AppCertThumbprint": "", "Address": "http://127.0.0.1:{{m_port}}/fina", "SoftwareId": "test", "PrezSellerOib": "12345678903" },
                "AdriasoftClient": { "LicenseeOib": "12345678903" }, "Broker": "FinaB2B" },
              "Invoicing": { "PaymenDueInDays": 15, "PaymentMeansTextTemplate": "Prema {0}.", "ItemName": "Usluge" } }
            """);
        StartBroker();
    }

    public HeraSite Hera => Fin.Hera;

    /// <summary>
    /// Passes the port and the documents folder; it can be called again after StopBroker.
    /// </summary>
    public void StartBroker() => m_broker = new(Programs.Exe("stubs/EInvoiceBroker", "EInvoiceBroker"), $"{m_port} \"{Documents}\"");

    public void StopBroker()
    {
        m_broker?.Dispose();
        // Clearing the field keeps the Dispose call in a later StopBroker from running twice on
        // the same broker.
        m_broker = null;
    }

    public (int Code, string Out, string Err) Agent(string arguments)
        => Programs.Run(Programs.Exe("SYSARO.HzzoInvAgent", "SYSARO.HzzoInvAgent"), $"{arguments} --test --settings {m_settings.Name}", Hera.Environment);

    /// <summary>
    /// Joins the chosen expression over all FSC_INV rows in FSI_INDEX order, separated by ", "; the
    /// default gives number/premises/terminal, then BT10.
    /// </summary>
    public object? Invoices(string what = "FSI_INV_NUM || '/' || FSI_BUSPRM || '/' || FSI_TERMNL || ' ' || BT10", string database = "PZZ_04")
        => Hera.Scalar(database, $"SELECT group_concat({what}, ', ') FROM (SELECT * FROM FSC_INV ORDER BY FSI_INDEX)");

    /// <summary>
    /// Invoices are dated today, so they are sent for the current year.
    /// </summary>
    public (int Code, string Out, string Err) Send(string arguments)
        => Agent($"send {arguments} --from {DateTime.Today.Year}-01-01 --to {DateTime.Today.Year}-12-31");

    public void Dispose()
    {
        StopBroker();
        m_settings.Dispose();
        Fin.Dispose();
        Directory.Delete(Documents, true);
    }
}

public class HzzoInvAgentTests
{
    [Fact]
    public void PingAnswersOkAndAStoppedBrokerEndsInTheErrorReport()
    {
        using var site = new InvSite();
        // Ping succeeds while the broker runs; after StopBroker the HTTP failure goes to the error
        // output.
        Assert.Contains("Pinga se informacijski posrednik FinaB2B... OK.", site.Agent("ping").Out);

        site.StopBroker();
        Assert.Contains("HTTP: ", site.Agent("ping").Err);
    }

    [Fact]
    public void RecapMakesNumberedInvoicesForApprovedRecapsAndASecondRunNone()
    {
        using var site = new InvSite();
        var result = site.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-11-30");

        Assert.Equal("", result.Err);
        Assert.Contains("Izrađeno računa: 4", result.Out);
        // With start number 1, one sequence numbers the invoices 1 to 4 across terminals 1 and 2.
        Assert.Equal("1/DZ1/1 1/P1/1, 2/DZ1/1 2/P1/1, 3/DZ1/2 3/P1/2, 4/DZ1/2 4/P1/2", site.Invoices());
        // Removing the digits and commas leaves only the payer and lock letters to compare.
        Assert.Equal("H H M M", site.Invoices("FSI_PAYER || FSI_INV_LCK").ToString()!.Replace("1", "").Replace(",", ""));
        // Each PZZ_PRM row that got invoices records a first and a last FSI_INDEX, here 1 to 2 and
        // 3 to 4.
        Assert.Equal("1/2 3/4", site.Hera.Scalar("PZZ_04", "SELECT group_concat(FSI_INDEX || '/' || FSI_INDEX_DO, ' ') FROM PZZ_PRM WHERE FSI_INDEX IS NOT NULL"));

        // Recaps already invoiced are skipped, so a second run makes none and the count stays 4.
        Assert.Contains("Izrađeno računa: 0", site.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-11-30").Out);
        Assert.Equal(4L, site.Hera.Scalar("PZZ_04", "SELECT count(*) FROM FSC_INV"));
    }

    [Fact]
    public void CapitMakesInvoicesForTheCapitationsOfAMonthOnce()
    {
        using var site = new InvSite();
        // --doc 10 with --year 2026 selects the capitations of a single month.
        var result = site.Agent("capit --schema Pzz --doc 10 --year 2026");

        Assert.Equal("", result.Err);
        Assert.Equal("1/DZ1/1 GL-0100001-2026-10, 2/DZ1/1 PP-0100001-2026-10", site.Invoices());
        Assert.Equal("C, C", site.Invoices("FSI_PAYER"));
        // FSC_INV_CAP links each capitation's BT10 to the invoice made for it.
        Assert.Equal("GL-0100001-2026-10 1, PP-0100001-2026-10 2", site.Hera.Scalar("PZZ_04", "SELECT group_concat(BT10 || ' ' || FSI_INDEX, ', ') FROM FSC_INV_CAP"));

        Assert.Contains("Izrađeno računa: 0", site.Agent("capit --schema Pzz --doc 10 --year 2026").Out);
        // A repeat run makes nothing, while December still has one capitation to invoice.
        Assert.Contains("Izrađeno računa: 1", site.Agent("capit --schema Pzz --from 2026-12-01 --to 2026-12-31").Out);
    }

    [Fact]
    public void SendHandsTheInvoicesToTheBrokerAndStoresItsIds()
    {
        using var site = new InvSite();
        // --max 2 leaves two invoices to send.
        site.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-11-30 --max 2");
        var ubl = Directory.CreateDirectory(Path.Combine(site.Hera.Folder, "ubl")).FullName;
        var log = Directory.CreateDirectory(Path.Combine(site.Hera.Folder, "log")).FullName;
        var result = site.Send($"--schema Pzz --ubl \"{ubl}\" --log \"{log}\"");

        Assert.Equal("", result.Err);
        Assert.Contains("Poslano računa: 2", result.Out);
        var ids = site.Invoices("FSI_SND_ID").ToString()!.Split(", ");
        // Each stored FSI_SND_ID names exactly one file the broker received.
        Assert.Equal(ids.Select(id => id + ".xml").Order(), Directory.GetFiles(site.Documents).Select(Path.GetFileName).Order());
        var document = File.ReadAllText(Path.Combine(site.Documents, ids[1] + ".xml"));
        Assert.Contains("<cbc:ID>2/DZ1/1</cbc:ID>", document);
        Assert.Contains("<cbc:PaymentID>HR00 2-DZ1-1</cbc:PaymentID>", document);
        Assert.Contains("<cbc:Name>Hrvatski zavod za zdravstveno osiguranje</cbc:Name>", document);
        // --ubl keeps a copy of each document, named after the invoice number with slashes turned
        // into dashes.
        Assert.Equal(["1-DZ1-1.xml", "2-DZ1-1.xml"], Directory.GetFiles(ubl).Select(Path.GetFileName).Order());
        // --log writes a single log file, and it records the POST.
        Assert.Contains("POST", File.ReadAllText(Assert.Single(Directory.GetFiles(log))));

        // An invoice that already has a send id is not sent again.
        Assert.Contains("Poslano računa: 0", site.Agent($"send --schema Pzz --doc 1/DZ1/1 --year {DateTime.Today.Year}").Out);
    }

    [Fact]
    public void ASendTheBrokerRefusesEndsInTheErrorReportWithoutAnId()
    {
        using var site = new InvSite();
        site.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-11-30 --max 1");
        site.Agent($"send --schema Pzz --doc 1/DZ1/1 --year {DateTime.Today.Year}");
        // Clearing the id makes the sent invoice look unsent, so the broker refuses it as a
        // duplicate.
        site.Hera.Execute("PZZ_04", "UPDATE FSC_INV SET FSI_SND_ID = NULL");

        var result = site.Send("--schema Pzz");
        Assert.Contains("1. rbr. 1/DZ1/1 iznosa 100... Pogreška.", result.Out);
        Assert.Contains("409: Račun broj 1/DZ1/1 je već zaprimljen.", result.Err);
        // The refused send records its time but leaves FSI_SND_ID null.
        Assert.Equal(1L, site.Hera.Scalar("PZZ_04", "SELECT count(*) FROM FSC_INV WHERE FSI_SND_ID IS NULL AND FSI_SND_DTM IS NOT NULL"));
    }

    [Fact]
    public void WithoutAStartNumberInvoicesAreNumberedPerTerminal()
    {
        // With start number 0 each terminal keeps its own sequence, and no FSC_NUM rows are made.
        using var site = new InvSite(invoiceStartNumber: 0);
        site.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-11-30");
        site.Agent("capit --schema Pzz --doc 10 --year 2026");
        site.Fin.Agent("recap --schema Zzr --from 2026-11-01 --to 2026-11-30");
        site.Agent("recap --schema Zzr --from 2026-11-01 --to 2026-11-30");

        // Terminal 1 counts 1 and 2, then its capitations continue at 3 and 4; terminal 2 has its
        // own 1 and 2.
        Assert.Equal("1/DZ1/1 1/P1/1, 2/DZ1/1 2/P1/1, 1/DZ1/2 3/P1/2, 2/DZ1/2 4/P1/2, 3/DZ1/1 GL-0100001-2026-10, 4/DZ1/1 PP-0100001-2026-10", site.Invoices());
        // ZZRP_08 numbers its terminal 3 separately, starting at 1.
        Assert.Equal("1/DZ1/3 2/Z1/3", site.Invoices(database: "ZZRP_08"));
        Assert.Equal(0L, site.Hera.Scalar("FinBase", "SELECT count(*) FROM FSC_NUM"));

        // Each database's terminals are its own, so the broker takes the invoices of both.
        Assert.Contains("Poslano računa: 6", site.Send("--schema Pzz").Out);
        var zzr = site.Send("--schema Zzr");
        Assert.Equal("", zzr.Err);
        Assert.Contains("Poslano računa: 1", zzr.Out);
    }

    [Fact]
    public void MaxLimitsTheInvoicesAndARecapThatFailsValidationIsMadeOnlyWithNoValidate()
    {
        using var site = new InvSite();
        Assert.Contains("Izrađeno računa: 1", site.Agent("recap --schema Pzz --from 2026-11-01 --to 2026-11-30 --max 1").Out);
        Assert.Equal("1/DZ1/1 1/P1/1", site.Invoices());

        // Spec 6/P1/1 fails the gross amount check, so no invoice is made and the difference goes
        // to the error output.
        var result = site.Agent("recap --schema Pzz --doc 6/P1/1 --year 2026");
        Assert.Contains("Različit bruto iznos specifikacije (20.00) od rekapitulacije", result.Err);
        Assert.Contains("Izrađeno računa: 0", result.Out);

        // --no-validate makes the invoice anyway, numbered 2 after the earlier one.
        Assert.Contains("Izrađeno računa: 1", site.Agent("recap --schema Pzz --doc 6/P1/1 --year 2026 --no-validate").Out);
        Assert.Equal("1/DZ1/1 1/P1/1, 2/DZ1/1 6/P1/1", site.Invoices());
    }
}
