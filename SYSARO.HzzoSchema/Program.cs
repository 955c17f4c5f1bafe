/*
 * Entry point. It builds the root command from the shared options, then in its action turns the
 * parse result into ProgramArgs, loads the installer settings, and runs the installer. Ctrl+C
 * cancels the token passed to the command action instead of ending the process. Cancellation ends
 * quietly, and any other exception is reported on the terminal.
 */
using SYSARO.HzzoAgentLib;
using System;
using System.CommandLine;
using System.Threading;
using System.Threading.Tasks;

namespace SYSARO.HzzoSchema;

internal class Program
{
    static async Task Main(string[] args)
    {
        using var cancellationSource = new CancellationTokenSource();

        Console.CancelKeyPress += (_, e) =>
        {
            // Keeps the process alive on Ctrl+C so that running code sees cancellation through the
            // token and can clean up.
            e.Cancel = true;
            cancellationSource.Cancel();
        };
        
        var options = new ProgramOptions();
        RootCommand root = new("Instalacijska procedura aplikacija za izdavanje e-računa HZZO-u.")
        {
            options.CommitChanges,
            options.Schema,
            options.DontValidateSchemas,
            options.ListDDLs,
            options.ErrorHandling,
            options.ShowInfo,
            options.HeraVerKey,
            options.SettingsName
        };

        root.SetAction(async (parseArgs, cancellationToken) =>
        {
            try
            {
                ProgramArgs programArgs = new(parseArgs, options);
                // The settings name may be null when --settings is omitted; the loaded settings
                // supply the known payers to the installer.
                SettingsManagement.LoadSettings<InstallerSettings>(programArgs.SettingsName, null, out var installSettings);
                Installer installer = new(programArgs, installSettings);
                await installer.RunAsync(cancellationToken);
            }
            catch(OperationCanceledException) { }
            catch(Exception ex)
            {
                Terminal.ReportError(ex);
            }
        });

        await root.Parse(args).InvokeAsync(cancellationToken: cancellationSource.Token);
    }
}
