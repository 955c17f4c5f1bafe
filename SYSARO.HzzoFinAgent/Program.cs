/*
 * Entry point of the finance agent. It parses the operation and options with System.CommandLine
 * and loads and validates FinAgentSettings. It then opens the invoice sources for the chosen
 * schema, builds the service client for the production or test address, and runs one fetch. The
 * Ctrl+C handler cancels the source whose token is handed to InvokeAsync. Cancellation ends
 * quietly; any other error goes to Terminal.ReportError.
 */
using SYSARO.HzzoAgentLib;
using SYSARO.HzzoFinAgent.FinServiceReference;
using System.CommandLine;

namespace SYSARO.HzzoFinAgent
{
    internal class Program
    {
        static async Task Main( string[] args )
        {
            // The source lives until Main returns, so the Ctrl+C handler can cancel it for the
            // whole run.
            using var cancellationSource = new CancellationTokenSource();

            // Cancelling the event keeps the process alive, so Ctrl+C only signals the token.
            Console.CancelKeyPress += ( _, e ) =>
            {
                e.Cancel = true;
                cancellationSource.Cancel();
            };

            var operation = new Argument<FinOperation>( "operacija" ) { Description = "capit: obračuni glavarina; recap: rekapitulacije specifikacija." };
            // Required, so parsing fails without it and the action does not run.
            var schema = new Option<Schema>( "--schema" ) { Description = "Shema baze računa čija se poslovna jedinica obrađuje.", Required = true };
            // Optional: capitation needs both dates, while a recap fills a missing end from
            // DefaultRecapPeriod.
            var dateFrom = new Option<DateTime?>( "--from" ) { Description = "Početni datum razdoblja." };
            var dateTo = new Option<DateTime?>( "--to" ) { Description = "Završni datum razdoblja." };
            var docNumber = new Option<string?>( "--doc" ) { Description = "Broj specifikacije (recap)." };
            var test = new Option<bool>( "--test" ) { Description = "Koristi testnu adresu servisa." };
            // Used when --hera is not given.
            var heraVerKey = new Option<string>( "--hera" ) { Description = "Herin podključ verzije u reg. bazi.", DefaultValueFactory = _ => "01001" };
            var settingsName = new Option<string?>( "--settings" ) { Description = "Naziv programskih postavki." };

            RootCommand root = new( "Dohvat obračuna glavarina i rekapitulacija specifikacija iz financijskog servisa HZZO-a." )
            {
                operation, schema, dateFrom, dateTo, docNumber, test, heraVerKey, settingsName
            };

            root.SetAction( async ( parseResult, cancellationToken ) =>
            {
                try
                {
                    // MyAuxiliary.Validate throws a ValidationException for invalid settings,
                    // which the catch below reports.
                    SettingsManagement.LoadSettings<FinAgentSettings>( parseResult.GetValue( settingsName ), MyAuxiliary.Validate, out var settings );
                    var chosen = parseResult.GetRequiredValue( schema );
                    // Each flag is true only for its own schema value. The sources are disposed
                    // when the action ends.
                    using var sources = new InvoiceSources( new InvoiceSourceConfig( chosen == Schema.Pzz, chosen == Schema.Zzr, chosen == Schema.Skz, parseResult.GetRequiredValue( heraVerKey ) ) );
                    // --test selects TestAddress, which may be unset; the throw then happens
                    // before any client or request exists.
                    var address = !parseResult.GetValue( test ) ? settings.FinService.ProdAddress
                        : settings.FinService.TestAddress ?? throw new InvalidOperationException( "U postavkama nije zadana testna adresa servisa (TestAddress)." );
                    var client = new FinanceServiceClient( address, settings.FinClient.CertThumbprint );
                    var agent = new FinAgent( settings, sources.GetInvoiceSource( chosen ), client );

                    // Any operation other than Capit runs the recap fetch.
                    if ( FinOperation.Capit == parseResult.GetValue( operation ) )
                    {
                        await agent.FetchCapitsAsync(
                            parseResult.GetValue( dateFrom ) ?? throw new InvalidOperationException( "Za obračune glavarina zadajte razdoblje (--from i --to)." ),
                            parseResult.GetValue( dateTo ) ?? throw new InvalidOperationException( "Za obračune glavarina zadajte razdoblje (--from i --to)." ),
                            cancellationToken );
                    }
                    else
                    {
                        // DefaultRecapPeriod is asked only when an end is missing, and only the
                        // missing end is taken from it. For example, --from alone keeps that start
                        // and ends today.
                        var (from, to) = (parseResult.GetValue( dateFrom ), parseResult.GetValue( dateTo ));
                        if ( from is null || to is null )
                        {
                            var period = agent.DefaultRecapPeriod( DateTime.Today );
                            (from, to) = (from ?? period.From, to ?? period.To);
                        }
                        await agent.FetchRecapsAsync( from.Value, to.Value, parseResult.GetValue( docNumber ), cancellationToken );
                    }
                }
                catch ( OperationCanceledException ) { }
                catch ( Exception ex )
                {
                    // Setting, database and service errors all end here, after any requests
                    // already stored.
                    Terminal.ReportError( ex );
                }
            } );

            // Parse errors and help output are handled by InvokeAsync without running the action.
            await root.Parse( args ).InvokeAsync( cancellationToken: cancellationSource.Token );
        }
    }
}
