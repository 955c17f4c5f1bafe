/*
 * Pulls capitation calculations or spec recaps for the org unit of one invoice source from the
 * finance service and records them through that source. Each fetch cuts the period into parts of
 * at most MaxQueryIntervalInDays days with SplitPeriod. For each part it first inserts a request
 * row, then calls the service through CallAsync, then records the result summary and one record
 * per returned item. CallAsync retries a failed call once and, if the retry fails as well, marks
 * the last request failed. Dates go to the service as text from Format and come back as text read
 * by Parse and ParseOpt.
 */
using System.Globalization;
using SYSARO.HzzoAgentLib;
using SYSARO.HzzoAgentLib.Data;
using SYSARO.HzzoFinAgent.FinServiceReference;

namespace SYSARO.HzzoFinAgent
{
    /// <summary>
    /// Program runs FetchCapitsAsync for Capit and FetchRecapsAsync for any other value.
    /// </summary>
    public enum FinOperation { Capit, Recap }

    /// <summary>
    /// Fetches capitation calculations or spec recaps of the invoice source's org unit from the HZZO
    /// finance service, one request per part of the period, and stores each request with its records.
    /// </summary>
    sealed class FinAgent
    {
        /// <summary>
        /// Supplies MaxQueryIntervalInDays, MaxSpecAgeInMonths and the retry delay under FinClient.
        /// </summary>
        private readonly FinAgentSettings m_settings;
        /// <summary>
        /// Gives the org unit being fetched and stores every request, result and record.
        /// </summary>
        private readonly InvoiceSource m_source;
        private readonly IFinanceService m_service;

        public FinAgent( FinAgentSettings settings, InvoiceSource source, IFinanceService service )
        {
            m_settings = settings;
            m_source = source;
            m_service = service;
        }

        /// <summary>
        /// Parts of at most maxDays whole days; e.g. 1 to 70 January by 31 gives 1-31, 1 Feb-3 Mar, 4-11 Mar.
        /// </summary>
        private static IEnumerable<(DateTime From, DateTime To)> SplitPeriod( DateTime from, DateTime to, ushort maxDays )
        {
            // Both ends are cut to their date, so a time of day is ignored. From later than to
            // yields no part, and the fetch then sends nothing. With maxDays 3, days 2 to 5 of a
            // month give (2,4) and (5,5): the end of each part is clipped to to.
            for ( var start = from.Date; start <= to.Date; start = start.AddDays( maxDays ) )
                yield return (start, start.AddDays( maxDays - 1 ) < to.Date ? start.AddDays( maxDays - 1 ) : to.Date);
        }

        /// <summary>
        /// Without dates a recap fetch starts at the oldest spec without a recap, no older than
        /// MaxSpecAgeInMonths, or today when there is none, and ends today.
        /// </summary>
        public (DateTime From, DateTime To) DefaultRecapPeriod( DateTime today )
            => (m_source.SelectOldestNonRecapedSpecDate( today.AddMonths( -m_settings.MaxSpecAgeInMonths ) ) ?? today, today);

        /// <summary>
        /// Capitation needs both ends given; Program throws before calling when either is missing.
        /// </summary>
        public async Task FetchCapitsAsync( DateTime from, DateTime to, CancellationToken cancellationToken )
        {
            // The unit is read once and used for every part's request and progress line.
            var unit = m_source.OrgUnitProfile.HzzoUnitId;
            foreach ( var (partFrom, partTo) in SplitPeriod( from, to, m_settings.MaxQueryIntervalInDays ) )
            {
                // Checked between parts, so a cancel stops before the next request row is written;
                // parts already stored stay stored.
                cancellationToken.ThrowIfCancellationRequested();
                Terminal.Write( $"Dohvaćaju se obračuni glavarina {unit.UnitCode} za {partFrom:d} - {partTo:d}... " );
                // The row is written before the call so that CallAsync can mark this same request
                // failed.
                m_source.InsertCapitRequest( DateTime.Now, new CapitRequest( unit, partFrom, partTo ) );

                var result = ( await CallAsync( () => m_service.GetCapitationCalculationsAsync(
                    new( unit.InstCode, unit.UnitCode, Format( partFrom ), Format( partTo ) ) ), cancellationToken ) ).GetCapitationCalculationsResult;
                // A missing list counts as zero calculations, so the result records 0 and the loop
                // stores nothing.
                var calculations = result.Calculations ?? [];
                // The institution code comes from the response, not from the unit. It goes into
                // the result and into every record's unit id.
                var instCode = result.HealthcareInstitutionCode!;

                // RequestedOn may be absent and is then stored as null. ResponseMessage is stored
                // as an empty string when absent.
                m_source.UpdateLastCapitRequestSucceeded( new CapitResult( result.ResponseCode, result.ResponseMessage ?? "", ParseOpt( result.RequestedOn ), instCode, calculations.Length ) );
                // Parse throws on a missing or unreadable date. The fetch then stops, with the
                // records of this part that came earlier already inserted.
                foreach ( var c in calculations )
                    m_source.InsertCapit( new CapitRecord( new HzzoUnitId( instCode, c.UnitCode! ), c.BT10!, c.BT23!, Parse( c.ControlDate ),
                        c.CalculationMonth, c.CalculationYear, c.CalculationTypeCode!, Parse( c.CalculationDateFrom ), Parse( c.CalculationDateTo ),
                        c.MedicalActivityCode!, c.Amount, null ) );
                // Ends the progress line started above with the number of records stored.
                Terminal.WriteLine( $"{calculations.Length}." );
            }
        }

        /// <summary>
        /// Recaps are filtered by specNumber when one is given. A null specNumber is passed on as
        /// is, both to the request row and to the service.
        /// </summary>
        public async Task FetchRecapsAsync( DateTime from, DateTime to, string? specNumber, CancellationToken cancellationToken )
        {
            var unit = m_source.OrgUnitProfile.HzzoUnitId;
            foreach ( var (partFrom, partTo) in SplitPeriod( from, to, m_settings.MaxQueryIntervalInDays ) )
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The trailing space lets the retry notice and the count from this part follow on
                // the same line.
                Terminal.Write( $"Dohvaćaju se rekapitulacije specifikacija {unit.UnitCode} za {partFrom:d} - {partTo:d}... " );
                m_source.InsertRecapRequest( DateTime.Now, new RecapRequest( unit, partFrom, partTo, specNumber! ) );

                // The fifth field of the service request is always sent as null.
                var result = ( await CallAsync( () => m_service.GetSpecificationForInvoiceRecapAsync(
                    new( unit.InstCode, unit.UnitCode, Format( partFrom ), Format( partTo ), null!, specNumber! ) ), cancellationToken ) ).GetSpecificationForInvoiceRecapResult;
                var recaps = result.Invoices ?? [];
                var instCode = result.HealthcareInstitutionCode!;

                m_source.UpdateLastRecapRequestSucceeded( new RecapResult( result.ResponseCode, result.ResponseMessage ?? "", ParseOpt( result.RequestedOn ), instCode, recaps.Length ) );
                // InvoiceType is kept twice: as the enum when the number is a defined value (else
                // Unexpected, or null when absent), and as the raw number. Status is likewise both
                // mapped and raw. The four VAT groups numbered 2 to 5 become four VatRecap entries
                // in that order.
                foreach ( var r in recaps )
                    m_source.InsertRecap( new RecapRecord( ToRecapStatus( r.Status ), r.BT10!,
                        r.InvoiceType is short type ? ( Enum.IsDefined( (RecapInvoiceType)type ) ? (RecapInvoiceType)type : RecapInvoiceType.Unexpected ) : null,
                        r.InvoiceType, new HzzoUnitId( instCode, r.UnitCode! ), Parse( r.DocumentDate ), Parse( r.DateReceived ), r.BT23!, r.Status!, r.Amount1,
                        [
                            new VatRecap( r.VatRate2, r.NetAmount2, r.VatAmount2, r.GrossAmount2 ),
                            new VatRecap( r.VatRate3, r.NetAmount3, r.VatAmount3, r.GrossAmount3 ),
                            new VatRecap( r.VatRate4, r.NetAmount4, r.VatAmount4, r.GrossAmount4 ),
                            new VatRecap( r.VatRate5, r.NetAmount5, r.VatAmount5, r.GrossAmount5 ),
                        ],
                        r.GrossAmountAll, r.Errors ) );
                // Prints how many recaps this part returned.
                Terminal.WriteLine( $"{recaps.Length}." );
            }
        }

        /// <summary>
        /// The service's status of a recap; a status that is none of the three is Unknown.
        /// </summary>
        public static RecapStatus ToRecapStatus( string? status )
            => status?.Trim().ToUpperInvariant() switch
            {
                "ODOBRENA" => RecapStatus.Approved,
                "U OBRADI" => RecapStatus.InProgress,
                "VRAĆENA" => RecapStatus.Returned,
                _ => RecapStatus.Unknown,
            };

        /// <summary>
        /// A failed call is tried once more after RequestRetryDelayInSec; when that fails too, the
        /// last request is marked failed and the error goes on.
        /// </summary>
        private async Task<T> CallAsync<T>( Func<Task<T>> call, CancellationToken cancellationToken )
        {
            // The first failure is retried only while no cancellation is requested. Otherwise the
            // exception passes straight on, and the request is not marked failed.
            try
            {
                return await call();
            }
            catch ( Exception ) when ( !cancellationToken.IsCancellationRequested )
            {
                Terminal.Write( "ponovni pokušaj... " );
                // A cancel during the wait throws from Task.Delay, so no second call is made and
                // the request is not marked failed.
                await Task.Delay( TimeSpan.FromSeconds( m_settings.FinClient.RequestRetryDelayInSec ), cancellationToken );
                try
                {
                    return await call();
                }
                catch ( Exception ex )
                {
                    Terminal.WriteLine( "Pogreška." );
                    // Marks the row inserted just before the call, then throw rethrows the same
                    // exception with its stack trace.
                    m_source.UpdateLastRequestFailed( ex );
                    throw;
                }
            }
        }

        /// <summary>
        /// Four-digit year, then two-digit month and day, joined by hyphens, whatever the machine's
        /// culture.
        /// </summary>
        private static string Format( DateTime date ) => date.ToString( "yyyy-MM-dd", CultureInfo.InvariantCulture );

        /// <summary>
        /// The invariant culture keeps parsing independent of the machine's date settings. A null
        /// date makes DateTime.Parse throw.
        /// </summary>
        private static DateTime Parse( string? date ) => DateTime.Parse( date!, CultureInfo.InvariantCulture );

        /// <summary>
        /// Used for values the response may leave out; null stays null, and any other text goes
        /// through Parse.
        /// </summary>
        private static DateTime? ParseOpt( string? date ) => date is null ? null : Parse( date );
    }
}
