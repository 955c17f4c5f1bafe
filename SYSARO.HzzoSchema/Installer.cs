/*
 * Runs the schema installer, which either prints the current invoicing settings or upgrades each
 * selected database. An upgrade first checks that the expected tables and columns exist. It then
 * makes a working copy of each database and runs that schema's DDL script against the copy. Only
 * after every copy is updated and the change is approved, by --commit or at a prompt, does it
 * replace the originals and keep backups. A failure or a refusal deletes the finished copies and
 * keeps a half-updated one for inspection; list mode makes no copies and only prints the DDL.
 */
using SYSARO.HzzoAgentLib;
using SYSARO.HzzoAgentLib.Data;
using SYSARO.HzzoSchema.Schemas;
using Schema = SYSARO.HzzoAgentLib.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SYSARO.HzzoSchema;

internal sealed class Installer
{
    private ProgramArgs m_args;
    /// <summary>
    /// One entry per schema: the data-source schema used to open and validate the database, the
    /// schema holding its install script, and whether --schema leaves it out.
    /// </summary>
    private readonly List<(DataSourceBase.SchemaBase source, Schemas.Schema install, bool excluded)> m_schemas;

    public Installer(ProgramArgs args, InstallerSettings settings)
    {
        m_args = args;
        // With no --schema, nothing is excluded. Choosing any schema always excludes Admin, and
        // each invoice schema is excluded unless it is the chosen one. For example, --schema Zzr
        // runs only the Zzr entry.
        m_schemas =
        [
            ( new AdminSource.Schema(), new Schemas.Admin(settings.KnownPayers), m_args.Schema.HasValue ),
            ( new InvoiceSource.PzzSchema(), new Schemas.PzzSchema(), (m_args.Schema ?? Schema.Pzz) != Schema.Pzz ),
            ( new InvoiceSource.ZzrSchema(), new Schemas.ZzrSchema(), (m_args.Schema ?? Schema.Zzr) != Schema.Zzr ),
            ( new InvoiceSource.SkzSchema(), new Schemas.SkzSchema(), (m_args.Schema ?? Schema.Skz) != Schema.Skz )
        ];
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
       if(m_args.ShowInfo)
            await ShowInfoAsync(cancellationToken);
        else
            await InstallSchemasAsync(cancellationToken);
    }

    private async Task ShowInfoAsync(CancellationToken cancellation)
    {
        // Opens the Admin source for the seller profile, then every invoice source for its
        // org-unit profile and devices; nothing is written.
        using var allSources = new InvoiceSources(new InvoiceSourceConfig(true, true, true, m_args.HeraVerKey));
        Terminal.WriteLine($"=== Shema {allSources.Admin.SchemaName} ===");
        ReportSeller(allSources.Admin.SellerProfile);
        foreach(var source in allSources.All())
        {
            Terminal.WriteLine($"");
            Terminal.WriteLine($"=== Shema {source.SchemaName} ===");
            ReportOrgUnit(source.OrgUnitProfile, source.InvoicingDevices);
        }
    }

    private async Task InstallSchemasAsync(CancellationToken cancellation)
    {
        var settings = new HeraSettings(m_args.HeraVerKey);
        if (!m_args.DontValidateSchemas)
        {
            bool schemaOK = true;
            foreach (var s in m_schemas)
            {
                if (s.excluded) continue;
                using var source = new DataSource(settings, s.source, true);
                // The validation call comes before && so that every schema is checked and reported
                // even after an earlier one has failed; swapping the operands would short-circuit
                // the later checks.
                schemaOK = ValidateShemaAndReport(source) && schemaOK;
            }
            if (!schemaOK)
            {
                Terminal.WriteLine("Neke od shema ne sadrže očekivane elemente.");
                throw new Exception("Instalacija se prekida.");
            }
        }

        // List mode counts as already approved because nothing will be replaced, and --commit
        // skips the prompt. Otherwise the answer stays Unknown until all copies are done.
        var commitChanges = m_args.ListDDLs ? Terminal.YesNo.Yes :
            m_args.CommitChanges ? Terminal.YesNo.Yes : Terminal.YesNo.Unknown;
        List<FileCopy> modifiedFiles = new();
        try
        {
            foreach (var (schemaBase, schema, excluded) in m_schemas)
            {
                if (excluded) continue;
                Terminal.WriteLine("Izrađuje se kopija baze " + schemaBase.SchemaName + ".");
                // In list mode the read-only wrapper copies nothing, so the data source below
                // opens the database by its settings rather than by the name of a copy.
                FileCopy file = m_args.ListDDLs ?
                    new FileCopy(settings.GetDatabasePath(schemaBase.SchemaName)) :
                    new FileCopy("HzzoSchema", settings.GetDatabasePath(schemaBase.SchemaName));
                using (var source = file.ReadOnly ?
                    new DataSource(settings, schemaBase, true) :
                    new DataSource(settings, schemaBase, file.CopySchemaName))
                {
                    Terminal.WriteLine($"Ažurira se shema {source.SchemaName} u datoteci {file.CopySchemaName}.");
                    // Added before the script runs, so a failure partway through still leaves this
                    // file in the cleanup list, with Succeeded still false so its copy is kept.
                    modifiedFiles.Add(file);
                    foreach (string ddl in schema.InstallScript)
                    {
                        Terminal.WriteLine("  => " + ddl);
                        if (!m_args.ListDDLs)
                        {
                            try
                            {
                                source.ExecuteDDL(ddl);
                            }
                            catch (Exception ex) when (ErrorHandling.Continue == m_args.ErrorHandling)
                            {
                                Terminal.ReportError("  !! ", ex);
                            }
                        }
                    }
                    file.Succeeded = true;
                }
            }
            // Asks only after every selected schema has been updated, so declining discards all
            // the copies together.
            if (commitChanges == Terminal.YesNo.Unknown)
            {
                commitChanges = Terminal.ReadYesNo("Baze su nadograđene. Zamijeniti originale (DA/NE)?", "DA", "NE", onceOnly: false);
            }
            // Refusing the replacement, or input ending without an answer, is raised as an exception
            // so that it goes through the same cleanup as a failure.
            if (Terminal.YesNo.Yes != commitChanges)
            {
                throw new Exception("Instalacija je otkazana.");
            }
        }
        catch
        {
            // Cleanup for any failure or refusal. Each file is handled in its own try so that one
            // failed delete does not stop the rest, and the original exception is rethrown at the
            // end.
            foreach (var f in modifiedFiles)
            {
                try
                {
                    // Fully updated copies are deleted. A copy whose script stopped partway is
                    // left on disk so the failure can be examined.
                    if (f.Succeeded)
                    {
                        Terminal.Write($"Briše se radna datoteka {f.CopySchemaName} sheme {f.OriginalSchemaName}... ");
                        if (f.Delete())
                        {
                            Terminal.WriteLine("OK.");
                        }
                        else
                        {
                            Terminal.WriteLine("Datoteka nije postojala.");
                        }
                    }
                    else
                    {
                        Terminal.WriteLine("Radna datoteka " + f.CopySchemaName + " se zadržava za analizu greške. ");
                    }
                }
                catch
                {
                    Terminal.WriteLine("Pogreška. Obrišite ručno.");
                }
            }
            throw;
        }

        // Reached only when every copy is finished and approved. Each replacement is tried on its
        // own, so one failure is reported with manual instructions while the other originals are
        // still replaced.
        foreach (var f in modifiedFiles)
        {
            try
            {
                // Read-only wrappers come from list mode and have no copy to install.
                if (!f.ReadOnly)
                {
                    Terminal.Write($"Instalira se shema {f.OriginalSchemaName} iz datoteke {f.CopySchemaName}... ");
                    f.ReplaceOriginal();
                    Terminal.WriteLine($"OK.");
                    Terminal.WriteLine("Izvornik je sačuvan kao " + f.OriginalBackupSchemaName + ".");
                }
            }
            catch
            {
                Terminal.WriteLine($"Pogreška. Zamijenite ručno {f.OriginalSchemaName} s {f.CopySchemaName}.");
            }
        }
    }

    /// <summary>
    /// Prints the result for one schema and returns true only when ValidateSchema reports nothing
    /// missing.
    /// </summary>
    private static bool ValidateShemaAndReport(DataSourceBase source)
    {
        var missing = source.ValidateSchema();
        if (missing.Count == 0)
        {
            Terminal.WriteLine("OK. Shema " + source.SchemaName + " sadrži sve očekivane tablice i stupce.");
        }
        else
        {
            ReportMissingSchema(missing);
        }
        return missing.Count == 0;
    }

    private static void ReportMissingSchema(ICollection<DataSourceBase.SchemaBase.Missing> tables)
    {
        foreach (var t in tables)
        {
            // An entry with no columns means the whole table is absent; otherwise it names the
            // table's missing columns.
            if (0 == t.Columns.Count)
            {
                Terminal.WriteLine("Shema " + t.Schema + " ne sadrži tablicu " + t.Table);
            }
            else
            {
                Terminal.WriteLine($"U tablici {t.Table} sheme {t.Schema} nedostaju stupci: {string.Join(", ", t.Columns)}.");
            }
        }
    }

    private static string YesNoDisplay(bool b) => (!b ? "NE" : "DA");
    /// <summary>
    /// Any sequencing mode not matched here is shown as a placeholder instead of throwing.
    /// </summary>
    private static string InvoiceSequencingModeDisplay(InvoiceSequencingModes mode) =>
            mode switch
            {
                InvoiceSequencingModes.ByOrgUnit => "PO POSLOVNOM PROSTORU",
                InvoiceSequencingModes.ByTerminal => "PO NAPLATNOM UREĐAJU",
                _ => "(nepoznato)"
            };

    private static void ReportSeller(SellerProfile seller)
    {
        Terminal.WriteLine($"Šifra ustanove                     : {seller.InstitutionCode}");
        Terminal.WriteLine($"OIB ustanove                       : {seller.Oib}");
        Terminal.WriteLine($"Oslobođen PDV-a                    : {YesNoDisplay(seller.VatExempt)}");
        Terminal.WriteLine($"Razlog oslobođenja PDV-a           :\n    {seller.VatExemptionReason}");
        Terminal.WriteLine($"Oznaka poslovnog prostora na računu: {seller.FisUnitCode}");
        Terminal.WriteLine($"Separator dijelova broja računa    : {seller.InvoiceNumberPartSeparator}");
        Terminal.WriteLine($"Početni broj računa u posl. prost. : {seller.InvoiceStartNumber}");
        Terminal.WriteLine($"Sljedivost brojeva računa          : {InvoiceSequencingModeDisplay(seller.InvoiceSequencingMode)}");
        Terminal.WriteLine($"Oznaka automatskog operatera       : {seller.AutomaticFisOperator.Handle}");
        Terminal.WriteLine($"OIB automatskog operatera          : {seller.AutomaticFisOperator.Oib}");
        Terminal.WriteLine($"Šifra korisnika kod inform. posred.: {seller.AccUnitcode}");
        Terminal.WriteLine($"Naziv ustanove                     : {seller.InstitutionName}");
        Terminal.WriteLine($"Ulica i kbr. ustanove              : {seller.StreetName}");
        Terminal.WriteLine($"Poštanski broj ustanove            : {seller.PostCode}");
        Terminal.WriteLine($"Grad ustanove                      : {seller.City}");
        // Builds a sample invoice number from a fixed number and device 1 with the seller's unit
        // code, so the operator can see how the configured separator joins the parts.
        DocumentNumber invoiceNumber = new DocumentNumber("1234",
                new InvoicingDevice(seller.FisUnitCode, 1, isForInvoicing: true));
        Terminal.WriteLine($"Primjer broja računa               : {invoiceNumber.ToString(seller.InvoiceNumberPartSeparator)}");
    }

    private static void ReportOrgUnit(OrgUnitProfile profile, IReadOnlyList<InvoicingDevice> devices)
    {
        Terminal.WriteLine($"Šifra ustanove                     : {profile.HzzoUnitId.InstCode}");
        Terminal.WriteLine($"Šifra poslovne jedinice            : {profile.HzzoUnitId.UnitCode}");
        Terminal.WriteLine($"Oznaka posl. jed. na specifikaciji : {profile.SpecUnitCode}");
        Terminal.WriteLine($"Broj žiro-računa                   : {profile.PaymentAccountId}");
        Terminal.WriteLine($"Separator dijelova broja specifik. : {profile.SpecNumberPartSeparator}");
        Terminal.WriteLine($"Brojevi naplatnih uređaja          : {string.Join(", ", devices.Select(d => d.Terminal))}");
        // Same sample as for the seller, but built from the specification unit code with
        // isForInvoicing false and the specification separator.
        DocumentNumber invoiceNumber = new DocumentNumber("1234",
                new InvoicingDevice(profile.SpecUnitCode, 1, isForInvoicing: false));
        Terminal.WriteLine($"Primjer broja specifikacije        : {invoiceNumber.ToString(profile.SpecNumberPartSeparator)}");
    }
}
