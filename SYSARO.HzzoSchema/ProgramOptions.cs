/*
 * Defines the installer's command-line options with their names, descriptions and defaults. One
 * instance is shared by the root command and ProgramArgs, which reads values back by the same
 * Option objects. Every option except --schema and --settings has a default.
 */
using System.CommandLine;
using SYSARO.HzzoAgentLib;

namespace SYSARO.HzzoSchema;

internal class ProgramOptions
{
    public readonly Option<bool> CommitChanges;
    public readonly Option<bool> DontValidateSchemas;
    public readonly Option<bool> ListDDLs;
    public readonly Option<ErrorHandling> ErrorHandling;
    public readonly Option<Schema?> Schema;
    public readonly Option<bool> ShowInfo;
    public readonly Option<string> HeraVerKey;
    public readonly Option<string?> SettingsName;
    public ProgramOptions()
    {
        // Skips the confirmation prompt. In list mode approval is already implied, so this has no
        // extra effect there.
        CommitChanges = new Option<bool>("--commit")
        {
            Description = "Zamjenjuje originale radnim bazama po uspješnom ažuriranju shema bez prethodnog upita.",
            DefaultValueFactory = _ => false,
        };

        DontValidateSchemas = new Option<bool>("--no-check")
        {
            Description = "Ne provjerava postojanje očekivanih elemenata u shemama.",
            DefaultValueFactory = _ => false,
        };

        // No working copies are made and no DDL is executed. Each statement is only printed, and
        // no prompt is shown.
        ListDDLs = new Option<bool>("--list-ddl")
        {
            Description = "Ne instalira ništa, ispiše DDL naredbe koje bi izvršio.",
            DefaultValueFactory = _ => false,
        };

        // By default the first failing DDL statement aborts the install and triggers cleanup. The
        // global:: qualifier is needed because inside this class the bare name ErrorHandling
        // resolves to the field, not the enum.
        ErrorHandling = new Option<ErrorHandling>("--on-error")
        {
            Description = "Određuje prekida li se instalacija ili nastavlja u slučaju pogreške kod izvršavanja DLL naredbe.",
            DefaultValueFactory = v => global::SYSARO.HzzoSchema.ErrorHandling.Break,
        };

        // No default, so the value stays null when omitted and every schema is installed.
        Schema = new Option<Schema?>("--schema")
        {
            Description = "Instalira samo izabranu shemu."
        };

        ShowInfo = new Option<bool>("--info")
        {
            Description = "Ispiše konfiguracijske postavke za izdavanje računa.",
            DefaultValueFactory = _ => false,
        };

        // The key is passed to HeraSettings and InvoiceSourceConfig, which locate the databases
        // through it.
        HeraVerKey = new Option<string>("--hera")
        {
            Description = "Herin podključ verzije u reg. bazi.",
            DefaultValueFactory = v => "01001",
        };

        // No default; a null name is passed as-is to SettingsManagement.LoadSettings.
        SettingsName = new Option<string?>("--settings")
        {
            Description = "Naziv programskih postavki.",
        };
    }
}
