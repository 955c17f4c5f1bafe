/*
 * Integration tests that run the built finance agent program against the site's databases and,
 * where needed, a finance service program on a free local port. FinSite ties these together: it
 * installs the schemas, writes a settings file whose test address points at that port, and starts
 * the service. Each test runs the agent with --test and those settings, then checks the stored
 * rows with SQL. Dispose stops the service first, then removes the settings and the site.
 */
using SYSARO.HzzoAgentLib.Data;
using SYSARO.HzzoFinAgent;
using Xunit;

namespace SYSARO.Tests;

/// <summary>
/// A Hera stand-in with the schemas installed, the finance service stand-in on a free port, and
/// agent settings that point the test address at it.
/// </summary>
sealed class FinSite : IDisposable
{
    public readonly HeraSite Hera;
    /// <summary>
    /// Taken once at construction, so the settings and the service program both use the same port.
    /// </summary>
    public readonly int Port = Programs.FreePort();
    private readonly Programs.Settings m_settings;
    private readonly Programs.Server? m_service;

    public FinSite(bool serviceRunning = true, int maxSpecAgeInMonths = 3, int invoiceStartNumber = 1)
    {
        Hera = new HeraSite().Installed(invoiceStartNumber);
        // The production address points at port 1 and the retry delay is 0, so retries happen at
        // once; the agent always runs with --test, so the test address reaches the service.
        m_settings = new("SYSARO.HzzoFinAgent", $$"""
            { "FinService": { "ProdAddress": "http://127.0.0.1:1/", "TestAddress": "http://127.0.0.1:{{Port}}/finance" },
              "FinClient": { "RequestRetryDelayInSec": 0 }, "MaxQueryIntervalInDays": 31, "MaxSpecAgeInMonths": {{maxSpecAgeInMonths}} }
            """);
        // With serviceRunning false nothing listens on Port, and the failure test relies on that.
        if (serviceRunning)
            m_service = new(Programs.Exe("stubs/HzzoFinService", "HzzoFinService"), Port.ToString());
    }

    /// <summary>
    /// Every run adds --test and the settings name and runs in the site's environment.
    /// </summary>
    public (int Code, string Out, string Err) Agent(string arguments)
        => Programs.Run(Programs.Exe("SYSARO.HzzoFinAgent", "SYSARO.HzzoFinAgent"), $"{arguments} --test --settings {m_settings.Name}", Hera.Environment);

    public void Dispose()
    {
        m_service?.Dispose();
        m_settings.Dispose();
        Hera.Dispose();
    }
}

public class HzzoFinAgentTests
{
    [Fact]
    public void CapitStoresTheCalculationsOfTheOrgUnitUnderSucceededRequests()
    {
        using var site = new FinSite();
        // Two months with a 31-day maximum interval become two requests, from 11-01 to 12-01 and
        // from 12-02 to 12-31, as the stored rows show.
        var result = site.Agent("capit --schema Pzz --from 2026-11-01 --to 2026-12-31");

        Assert.Equal("", result.Err);
        Assert.Equal("2026-11-01 00:00:00|2026-12-01 00:00:00|0|2;2026-12-02 00:00:00|2026-12-31 00:00:00|0|1",
            site.Hera.Scalar("PZZ_04", "SELECT group_concat(FIQ_DT_FROM || '|' || FIQ_DT_TO || '|' || ResponseCode || '|' || Records, ';') FROM FIN_REQ WHERE FIQ_REQ = 'C' AND FIQ_ERROR IS NULL"));
        Assert.Equal("1/1/GL-0100001-2026-10/1500;1/2/PP-0100001-2026-10/250.5;2/1/GL-0100001-2026-11/1520",
            site.Hera.Scalar("PZZ_04", "SELECT group_concat(FIQ_INDEX || '/' || FIQ_ORDER || '/' || BT10 || '/' || Amount, ';') FROM FIN_CAP"));
        // Capitations are stored only in the requested schema's database.
        Assert.Equal(0L, site.Hera.Scalar("SKZZ_03", "SELECT count(*) FROM FIN_CAP"));
    }

    [Fact]
    public void RecapByDefaultStartsAtTheOldestSpecWithoutARecapAndByDocFetchesOneSpec()
    {
        // Counts months from October 2026 to today, for example 5 in March 2027, so the maximum
        // spec age reaches back to the sample specs.
        var monthsSinceSamples = (DateTime.Today.Year - 2026) * 12 + DateTime.Today.Month - 10;
        using var site = new FinSite(maxSpecAgeInMonths: monthsSinceSamples);

        var result = site.Agent("recap --schema Pzz");
        Assert.Equal("", result.Err);
        // Without --from, the first recap request starts at the oldest spec that lacks a recap,
        // and the last request ends today.
        Assert.Equal("2026-11-03 00:00:00", site.Hera.Scalar("PZZ_04", "SELECT min(FIQ_DT_FROM) FROM FIN_REQ WHERE FIQ_REQ = 'R'"));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd 00:00:00"), site.Hera.Scalar("PZZ_04", "SELECT max(FIQ_DT_TO) FROM FIN_REQ"));
        Assert.Equal("A1/P1/1 A2/P1/1 A3/P1/2 A4/P1/2 A5/P1/1 A6/P1/1",
            site.Hera.Scalar("PZZ_04", "SELECT group_concat(FIR_STATUS || BT10, ' ') FROM FIN_RCP ORDER BY FIQ_ORDER"));

        // Every spec has its recaps now, so the next default period is today only.
        site.Agent("recap --schema Pzz");
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd 00:00:00"), site.Hera.Scalar("PZZ_04", "SELECT FIQ_DT_FROM FROM FIN_REQ ORDER BY FIQ_INDEX DESC LIMIT 1"));

        // --doc fetches the recap of one spec; the joined row shows that its BT10 matches the
        // request's InvoiceNumber.
        Assert.Equal("", site.Agent("recap --schema Zzr --doc 1/Z1/3 --from 2026-11-01 --to 2026-11-30").Err);
        Assert.Equal("I1/Z1/3|1/Z1/3", site.Hera.Scalar("ZZRP_08", "SELECT FIR_STATUS || R.BT10 || '|' || Q.InvoiceNumber FROM FIN_RCP R JOIN FIN_REQ Q ON Q.FIQ_INDEX = R.FIQ_INDEX"));
    }

    [Fact]
    public void AFailedCallIsTriedAgainThenMarksItsRequestFailed()
    {
        // No service runs, so the call fails after a retry, and the error naming the port reaches
        // both the error output and FIQ_ERROR.
        using var site = new FinSite(serviceRunning: false);
        var result = site.Agent("capit --schema Skz --from 2026-11-01 --to 2026-11-30");

        Assert.Contains("ponovni pokušaj... Pogreška.", result.Out);
        Assert.Contains("127.0.0.1:" + site.Port, result.Err);
        Assert.Contains("127.0.0.1:" + site.Port, (string)site.Hera.Scalar("SKZZ_03", "SELECT FIQ_ERROR FROM FIN_REQ")!);
        Assert.Equal(0L, site.Hera.Scalar("SKZZ_03", "SELECT count(*) FROM FIN_CAP"));
    }

    [Fact]
    public void InvalidSettingsEndInTheErrorReportNamingTheMembers()
    {
        using var hera = new HeraSite();
        // Several values are invalid at once, and the error report names each failing member by
        // its path.
        using var settings = new Programs.Settings("SYSARO.HzzoFinAgent", """
            { "FinService": { "ProdAddress": "" }, "FinClient": { "RequestRetryDelayInSec": 99 }, "MaxQueryIntervalInDays": 4, "MaxSpecAgeInMonths": 1 }
            """);
        var result = Programs.Run(Programs.Exe("SYSARO.HzzoFinAgent", "SYSARO.HzzoFinAgent"), $"capit --schema Pzz --settings {settings.Name}", hera.Environment);

        Assert.Contains($"Neispravne su postavke u datoteci '{settings.Name}.settings.json'.", result.Err);
        Assert.Contains("FinService.ProdAddress:", result.Err);
        Assert.Contains("FinClient.RequestRetryDelayInSec:", result.Err);
    }

    [Fact]
    public void TheServiceRecapStatusMapsOntoTheThreeOrUnknown()
    {
        // Mixed case is accepted as well as upper case.
        Assert.Equal(RecapStatus.Approved, FinAgent.ToRecapStatus("Odobrena"));
        Assert.Equal(RecapStatus.InProgress, FinAgent.ToRecapStatus("U OBRADI"));
        Assert.Equal(RecapStatus.Returned, FinAgent.ToRecapStatus("VRAĆENA"));
        // Any other text, and null, gives Unknown.
        Assert.Equal(RecapStatus.Unknown, FinAgent.ToRecapStatus("STORNIRANA"));
        Assert.Equal(RecapStatus.Unknown, FinAgent.ToRecapStatus(null));
    }
}
