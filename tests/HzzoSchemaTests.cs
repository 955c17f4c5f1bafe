/*
 * Runs the built SYSARO.HzzoSchema executable against a fresh Hera data folder in each test, then
 * checks its console output, the files left in the data folder and what the SQLite databases hold.
 * Each test makes its own HeraSite inside a using, so the temporary folder is removed afterwards.
 * Answers to the replace prompt are piped through standard input. Options such as --commit,
 * --schema, --no-check, --on-error, --hera and --settings are exercised against the state they
 * leave behind.
 */
using Xunit;

namespace SYSARO.Tests;

public class HzzoSchemaTests
{
    /// <summary>
    /// File names are sorted, so comparing them with array literals does not depend on the order
    /// the directory is enumerated in; the ! only silences the nullable result of GetFileName.
    /// </summary>
    private static string[] DataFiles(HeraSite hera) => [.. Directory.GetFiles(hera.Data).Select(Path.GetFileName).Order()!];

    [Fact]
    public void InstallAsksAndDaReplacesTheOriginalsKeepingBackups()
    {
        using var hera = new HeraSite();
        // No options, so the program asks before replacing; "DA" on standard input answers that
        // prompt.
        var result = hera.Schema("", input: "DA\n");

        Assert.Contains("OK. Shema PZZ_04 sadrži sve očekivane tablice i stupce.", result.Out);
        Assert.Contains("Zamijeniti originale (DA/NE)?", result.Out);
        // Eight files are the four original databases plus one .bak.mdb backup of each.
        Assert.Equal(8, DataFiles(hera).Length);
        Assert.Equal(4, DataFiles(hera).Count(f => f.EndsWith(".bak.mdb")));
        Assert.Equal(3L, hera.Scalar("FinBase", "SELECT count(*) FROM FSC_BUY"));
        Assert.Equal(0L, hera.Scalar("SKZZ_03", "SELECT count(*) FROM FIN_REQ"));
        // count(column) counts only non-null values, so 0 shows that FSI_INDEX_DO now exists (the
        // query would fail otherwise) and holds no values yet.
        Assert.Equal(0L, hera.Scalar("PZZ_04", "SELECT count(FSI_INDEX_DO) FROM PZZ_PRM"));
    }

    [Fact]
    public void NeCancelsAndDeletesTheWorkingCopies()
    {
        using var hera = new HeraSite();
        // The unaccepted answer X comes first; the run must still end in cancellation after NE.
        var result = hera.Schema("", input: "X\nNE\n");

        Assert.Contains("Instalacija je otkazana.", result.Err);
        Assert.Contains("Briše se radna datoteka", result.Out);
        // Only the four originals remain, so the working copies were deleted and no backups were
        // made.
        Assert.Equal(["FinBase.mdb", "PZZ_04.mdb", "SKZZ_03.mdb", "ZZRP_08.mdb"], DataFiles(hera));
        Assert.Equal(0L, hera.Scalar("FinBase", "SELECT count(*) FROM sqlite_master WHERE name = 'FSC_BUY'"));

        // Input that ends without an answer cancels as well.
        Assert.Contains("Instalacija je otkazana.", hera.Schema("").Err);
        // Standard input is empty and closed at once, and the folder is left exactly as before.
        Assert.Equal(["FinBase.mdb", "PZZ_04.mdb", "SKZZ_03.mdb", "ZZRP_08.mdb"], DataFiles(hera));
    }

    [Fact]
    public void CommitInstallsWithoutAskingAndInfoPrintsTheConfiguration()
    {
        // Installed() runs --commit and then sets POD_SIFRA and FSK_START, so --info has values to
        // print.
        using var hera = new HeraSite().Installed();
        var result = hera.Schema("--info");

        Assert.Equal("", result.Err);
        Assert.Contains("Šifra ustanove                     : 012345678", result.Out);
        Assert.Contains("Sljedivost brojeva računa          : PO POSLOVNOM PROSTORU", result.Out);
        Assert.Contains("Primjer broja računa               : 1234/DZ1/1", result.Out);
        Assert.Contains("=== Shema ZZRP_08 ===", result.Out);
        Assert.Contains("Brojevi naplatnih uređaja          : 1, 2", result.Out);
        Assert.Contains("Primjer broja specifikacije        : 1234-S1-1", result.Out);
    }

    [Fact]
    public void ListDdlPrintsTheStatementsAndChangesNothing()
    {
        using var hera = new HeraSite();
        var result = hera.Schema("--list-ddl");

        Assert.Contains("  => ALTER TABLE PRJ_POD ADD COLUMN FSK_START INTEGER ;", result.Out);
        Assert.Contains("  => ALTER TABLE SKZ_PRM ADD COLUMN FSI_INDEX_DO INTEGER ;", result.Out);
        Assert.Contains("  => ALTER TABLE FSC_INV_CAP ADD CONSTRAINT FSC_INV_CAP_AK2 UNIQUE (FSI_INDEX);", result.Out);
        Assert.DoesNotContain("Zamijeniti", result.Out);
        // --list-ddl leaves the folder as it was and does not add FIN_REQ to PZZ_04.
        Assert.Equal(["FinBase.mdb", "PZZ_04.mdb", "SKZZ_03.mdb", "ZZRP_08.mdb"], DataFiles(hera));
        Assert.Equal(0L, hera.Scalar("PZZ_04", "SELECT count(*) FROM sqlite_master WHERE name = 'FIN_REQ'"));
    }

    [Fact]
    public void SchemaOptionInstallsThatSchemaOnlyAndLeavesTheAdminSchemaOut()
    {
        using var hera = new HeraSite();
        var result = hera.Schema("--schema Pzz --commit");

        Assert.DoesNotContain("FinBase", result.Out);
        Assert.DoesNotContain("ZZRP_08", result.Out);
        // Files named PZZ_04.HzzoSchema* are left out of the comparison, so the rest must be
        // exactly the untouched originals.
        Assert.Equal(["FinBase.mdb", "PZZ_04.mdb", "SKZZ_03.mdb", "ZZRP_08.mdb"], DataFiles(hera).Where(f => !f.StartsWith("PZZ_04.HzzoSchema")));
        Assert.Equal(1L, hera.Scalar("PZZ_04", "SELECT count(*) FROM sqlite_master WHERE name = 'FIN_REQ'"));
    }

    [Fact]
    public void AMissingHeraColumnStopsTheInstallUnlessNoCheck()
    {
        using var hera = new HeraSite();
        // Removing a column and a whole table makes the pre-install check fail in two different
        // ways.
        hera.Execute("SKZZ_03", "ALTER TABLE SKZ_PRM DROP COLUMN SKZ_INDO");
        hera.Execute("ZZRP_08", "DROP TABLE PZZ_PRM");

        var result = hera.Schema("--commit");
        Assert.Contains("U tablici SKZ_PRM sheme SKZZ_03 nedostaju stupci: SKZ_INDO.", result.Out);
        Assert.Contains("Shema ZZRP_08 ne sadrži tablicu PZZ_PRM", result.Out);
        Assert.Contains("Instalacija se prekida.", result.Err);
        // Still four files, so a failed check leaves neither working copies nor backups.
        Assert.Equal(4, DataFiles(hera).Length);

        // With --no-check the same damaged SKZZ_03 is installed without the missing-column report.
        result = hera.Schema("--schema Skz --no-check --commit");
        Assert.DoesNotContain("nedostaju", result.Out);
        Assert.Contains("Instalira se shema SKZZ_03", result.Out);
    }

    [Fact]
    public void ASecondInstallEndsInTheErrorReportUnlessOnErrorContinue()
    {
        using var hera = new HeraSite().Installed();

        // The site is already installed, so running the DDL again fails on FIN_REQ.
        var result = hera.Schema("--schema Zzr --commit");
        Assert.Contains("Radna datoteka ZZRP_08.HzzoSchema.", result.Out);
        Assert.Contains("table FIN_REQ already exists", result.Err);
        // Exactly one working copy is left after the failure, apart from the original and its
        // backup.
        Assert.Single(DataFiles(hera), f => f.StartsWith("ZZRP_08.HzzoSchema.") && !f.EndsWith(".bak.mdb") && f != "ZZRP_08.mdb");

        // With --on-error Continue the duplicate column is reported with the !! prefix and the
        // install still goes on.
        result = hera.Schema("--schema Skz --on-error Continue --commit");
        Assert.Contains("  !! :::::SQLite Error 1: 'duplicate column name: FSI_INDEX_DO'.", result.Err);
        Assert.Contains("Instalira se shema SKZZ_03", result.Out);
    }

    [Fact]
    public void HeraAndSettingsOptionsChooseAnotherHeraKeyAndSettingsFile()
    {
        // The site is registered under 02002, while a run without --hera looks for the 01001 key.
        using var hera = new HeraSite("02002");
        Assert.Contains("Nedostupan je Herin ključ 'SOFTWARE\\WOW6432Node\\SYSARO\\Hera\\01001'.", hera.Schema("--commit").Err);
        // --settings nema makes the program look for nema.settings.json, which does not exist.
        Assert.Contains("'nema.settings.json'", hera.Schema("--hera 02002 --settings nema --commit").Err);

        using var settings = new Programs.Settings("SYSARO.HzzoSchema", """
            { "KnownPayers": [ { "PayerCode": "MinistryOfHealth", "Oib": "1", "BuyerName": "M", "StreetName": "S", "HouseNumber": "1",
                "City": "C", "PostCode": "1", "CountryCode": "HR" } ] }
            """);
        // The settings file holds one known payer, so that file is the one being read.
        var result = hera.Schema($"--hera 02002 --settings {settings.Name} --commit");
        Assert.Contains("Instalira se shema FinBase", result.Out);
        // group_concat joins every row with commas, so a bare "M" means FSC_BUY holds that single
        // payer.
        Assert.Equal("M", hera.Scalar("FinBase", "SELECT group_concat(FSB_PAYER) FROM FSC_BUY"));
    }
}
