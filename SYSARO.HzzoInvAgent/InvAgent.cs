/*
 * Runs one agent operation chosen in the options against one invoice source schema: it pings the
 * invoice broker, turns accepted specifications with their recaps or calculated capitations into
 * invoice records, or sends stored invoice records to the broker. RunAsync first builds a broker
 * client from the settings and run environment, then dispatches to the matching worker method.
 * Each worker except the ping derives its period through SetOperationPeriod, gets the source for
 * the selected schema and walks the records that the source yields. Inside the loop, cancellation
 * is checked per record, at most MaxDocCount records are processed, and the count of finished
 * records is printed both on success and when an exception escapes.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using SYSARO.HzzoAgentLib;

using Data = SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoInvAgent
{
    internal sealed class InvAgent
    {
        private readonly InvAgentOptions m_options;

        private readonly InvAgentSettings m_settings;

        /// <summary>
        /// Built once from the source config and shared by all operations; its Admin member
        /// supplies the seller profile, counters, operators and payer profiles, and
        /// GetInvoiceSource maps a schema to its source.
        /// </summary>
        private readonly InvoiceSources m_sources;


        public InvAgent(InvAgentOptions options, InvAgentSettings settings, InvoiceSourceConfig sources)
        {
            this.m_options = options;
            this.m_settings = settings;

            this.m_sources = new InvoiceSources(sources);
        }


        /// <summary>
        /// The broker client is resolved before the switch, so a bad broker or environment setting
        /// fails the run before any operation starts; an Operation value outside the four cases
        /// throws UnexpectedException.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            InvClient client = this.SelectBroker(this.m_settings.Invoicing.SellerContact);

            switch (this.m_options.Operation)
            {
                case Operation.Ping:
                    await this.PingAsync(client, cancellationToken);
                    break;

                case Operation.Recap:
                    await this.MakeInvoicesForRecapsAsync(client, cancellationToken);
                    break;

                case Operation.Capit:
                    await this.MakeInvoicesForCapitsAsync(client, cancellationToken);
                    break;

                case Operation.Send:
                    await this.SendInvoicesAsync(client, cancellationToken);
                    break;

                default:
                    throw new UnexpectedException();
            }
        }


        /// <summary>
        /// The OK line is printed only after the ping completes; a failing ping propagates and
        /// leaves the progress line unfinished.
        /// </summary>
        private async Task PingAsync(InvClient client, CancellationToken cancellationToken)
        {
            Terminal.Write($"Pinga se informacijski posrednik {this.m_settings.InvClient.Broker}... ");
            await client.PingAsync(cancellationToken);
            Terminal.WriteLine("OK.");
        }


        /// <summary>
        /// Creates one invoice per specification that has no invoice yet and whose count is zero; a
        /// nonzero count is reported as several differing recaps for that specification.
        /// </summary>
        private async Task MakeInvoicesForRecapsAsync(InvClient client, CancellationToken cancellationToken)
        {
            (var periodFrom, var periodTo) = this.SetOperationPeriod(out _, out _);

            // A missing schema option throws UnexpectedException, so every creating and sending
            // operation needs one.
            InvoiceSource source = this.m_sources.GetInvoiceSource(
                this.m_options.Schema ?? throw new UnexpectedException());

            // The counter below numbers the new invoices either per org unit through Admin or per
            // terminal through the source, depending on the seller's sequencing mode; any other
            // mode throws, and the counter is disposed when the method ends.
            var creator = new Invoicing(this.m_sources.Admin, this.m_settings.Invoicing);

            using IInvoiceCounter? invoiceCounter = this.m_sources.Admin.SellerProfile.InvoiceSequencingMode switch
            {
                Data.InvoiceSequencingModes.ByOrgUnit => this.m_sources.Admin.GetBranchInvoiceCounter(),
                Data.InvoiceSequencingModes.ByTerminal => source.GetTerminalInvoiceCounter(),
                _ => throw new UnexpectedException(),
            };

            Terminal.WriteLine("Izrađuju se računi prema prihvaćenim specifikacijama.");
            Terminal.WriteLine($"Period izrade specifikacija                : {periodFrom:d} - {periodTo:d}");
            Terminal.WriteLine($"Najveći na broj računa koji će biti izrađen: {this.m_options.MaxDocCount}");

            // With MaxDocCount 3, the post-decrement test sees 3, 2 and 1 and lets three invoices
            // through, then sees 0 and breaks; with 0 it breaks at once. The field width is the
            // digit count of the limit, so a limit of 250 right-aligns the ordinals in three
            // columns.
            ushort invoicesRemainingToLimit = this.m_options.MaxDocCount;
            ushort nextInvoiceNo = 1;
            int invoiceOrderFieldSize = invoicesRemainingToLimit.ToString().Length;

            try
            {
                // When a document number is given, SetOperationPeriod has already widened the
                // period to that document's whole year.
                foreach ((Data.SpecRecord spec, Data.RecapRecord recap, uint count) in source.SelectRecapsForInvoicing(periodFrom, periodTo, this.m_options.DocNumber))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Specifications that already have an invoice are skipped without using up the
                    // limit.
                    if (!spec.IsInvoiceCreated)
                    {
                        // The limit is consumed only here, so specifications skipped because of a
                        // nonzero count do not count toward it.
                        if (count == 0u)
                        {
                            if (invoicesRemainingToLimit-- == 0)
                            {
                                break;
                            }

                            Terminal.Write(string.Format($"{{0,{invoiceOrderFieldSize}:D}}", nextInvoiceNo) + ". ");
                            Terminal.Write($"spec. {recap.BT10} iznosa {recap.GrossAmountAll}...");

                            try
                            {
                                // Validation runs before creation unless DontValidate is set; a
                                // validation exception ends the run just as a creation failure
                                // does.
                                if (!this.m_options.DontValidate)
                                {
                                    creator.ValidateForInvoicing(spec, recap);
                                }

                                var invoice = creator.CreateInvoiceRecord(invoiceCounter, source, spec, recap, this.m_options.FisOperatorHandle);

                                Terminal.WriteLine(" Izrađen rbr. " + invoice.InvoiceNumber.ToString(invoice.InvoiceNumberPartSeparator) + ".");
                            }
                            catch
                            {
                                Terminal.WriteLine(" Pogreška.");
                                throw;
                            }

                            // Advanced only after a successful creation, so nextInvoiceNo - 1 is
                            // the number of invoices made, including on the error path.
                            nextInvoiceNo++;
                        }
                        else
                        {
                            Terminal.WriteLine($"Specifikacija {recap.BT10} ima više ({count}) različitih rekapitulacija (razlikuju se BT23, neto ili bruto iznos)!");
                        }
                    }
                }

                Terminal.WriteLine($"Izrađeno računa: {nextInvoiceNo - 1}");
            }
            catch
            {
                Terminal.WriteLine($"Izrađeno računa: {nextInvoiceNo - 1}");
                throw;
            }
        }


        /// <summary>
        /// Follows the recap loop, but its records are calculated capitations selected by period
        /// and, when a document number is given, by its month and year; there is no validation
        /// step.
        /// </summary>
        private async Task MakeInvoicesForCapitsAsync(InvClient client, CancellationToken cancellationToken)
        {
            (var periodFrom, var periodTo) = SetOperationPeriod(out var month, out var year);

            InvoiceSource source = this.m_sources.GetInvoiceSource(
                this.m_options.Schema ?? throw new UnexpectedException());

            var creator = new Invoicing(this.m_sources.Admin, this.m_settings.Invoicing);

            using IInvoiceCounter? invoiceCounter = this.m_sources.Admin.SellerProfile.InvoiceSequencingMode switch
            {
                Data.InvoiceSequencingModes.ByOrgUnit => this.m_sources.Admin.GetBranchInvoiceCounter(),
                Data.InvoiceSequencingModes.ByTerminal => source.GetTerminalInvoiceCounter(),
                _ => throw new UnexpectedException(),
            };

            Terminal.WriteLine("Izrađuju se računi prema obračunatim glavarinama.");
            Terminal.WriteLine($"Period obračuna glavarina                  : {periodFrom:d} - {periodTo:d}");
            Terminal.WriteLine($"Najveći na broj računa koji će biti izrađen: {this.m_options.MaxDocCount}");

            ushort invoicesRemainingToLimit = this.m_options.MaxDocCount;
            ushort nextInvoiceNo = 1;
            int invoiceOrderFieldSize = invoicesRemainingToLimit.ToString().Length;

            try
            {
                foreach ((Data.CapitRecord capit, uint count) in source.SelectCapitsForInvoicing(periodFrom, periodTo, month, year))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Records that already have an invoice or have a nonzero count are skipped
                    // silently and do not consume the limit.
                    if (!capit.IsInvoiceCreated && count == 0u)
                    {
                        if (invoicesRemainingToLimit-- == 0)
                        {
                            break;
                        }

                        Terminal.Write(string.Format($"{{0,{invoiceOrderFieldSize}:D}}", nextInvoiceNo) + ". ");
                        Terminal.Write($"obračun {capit.CalculationTypeCode} br. {capit.BT10} iznosa {capit.Amount}...");

                        try
                        {
                            var invoice = creator.CreateInvoiceRecord(invoiceCounter, source, capit, this.m_options.FisOperatorHandle);

                            Terminal.WriteLine(" Izrađen rbr. " + invoice.InvoiceNumber.ToString(invoice.InvoiceNumberPartSeparator) + ".");
                        }
                        catch
                        {
                            Terminal.WriteLine(" Pogreška.");
                            throw;
                        }

                        nextInvoiceNo++;
                    }
                }

                Terminal.WriteLine($"Izrađeno računa: {nextInvoiceNo - 1}");
            }
            catch
            {
                Terminal.WriteLine($"Izrađeno računa: {nextInvoiceNo - 1}");
                throw;
            }
        }


        /// <summary>
        /// Sends stored invoice records one at a time and records the broker's id on each record
        /// that the broker accepts.
        /// </summary>
        private async Task SendInvoicesAsync(InvClient client, CancellationToken cancellationToken)
        {
            (var periodFrom, var periodTo) = SetOperationPeriod(out _, out _);

            InvoiceSource source = this.m_sources.GetInvoiceSource(
                this.m_options.Schema ?? throw new UnexpectedException());

            // Nil stands for no specific invoice; it stays Nil when DocNumber is blank and is
            // passed to the selection unchanged.
            Data.DocumentNumber invoiceNumber = Data.DocumentNumber.Nil;

            // A nonblank DocNumber must parse with the seller's part separator; otherwise
            // InvalidDocumentNumber is thrown before anything is sent.
            if (!string.IsNullOrWhiteSpace(this.m_options.DocNumber)
                && !Data.DocumentNumber.TryParse(
                    true, this.m_options.DocNumber, this.m_sources.Admin.SellerProfile.InvoiceNumberPartSeparator, out invoiceNumber))
            {
                throw new InvalidDocumentNumber(this.m_options.DocNumber);
            }

            Terminal.WriteLine($"Izdaju se računi preko informacijskog posrednika {this.m_settings.InvClient.Broker}.");
            Terminal.WriteLine($"Period izrade računa                      : {periodFrom:d} - {periodTo:d}");
            Terminal.WriteLine($"Najveći na broj računa koji će biti poslan: {this.m_options.MaxDocCount}");

            ushort invoicesRemainingToLimit = this.m_options.MaxDocCount;
            ushort nextInvoiceNo = 1;
            int invoiceOrderFieldSize = invoicesRemainingToLimit.ToString().Length;

            try
            {
                foreach (Data.InvoiceRecord record in source.SelectInvoicesForSending(periodFrom, periodTo, invoiceNumber))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Unlike the creation loops, every selected record counts against the limit
                    // here.
                    if (invoicesRemainingToLimit-- == 0)
                    {
                        break;
                    }

                    Terminal.Write(string.Format($"{{0,{invoiceOrderFieldSize}:D}}", nextInvoiceNo) + ". ");
                    Terminal.Write($"rbr. {record.InvoiceNumberString} iznosa {record.InvoiceRecap.GrossAmount}...");

                    try
                    {
                        // The operator and payer profile are looked up per record; a lookup
                        // failure reaches the outer catch and ends the run before that record is
                        // sent.
                        Data.FisOperator fisOperator = this.m_sources.Admin.GetFisOperator(record);
                        Data.BuyerProfile buyerProfile = this.m_sources.Admin.GetWellKnownPayerProfile(record.PayerCode, this.m_settings.Invoicing.SellerContact);
                        // The reference is set only when the payer is the fund; an office code of
                        // 7, for example, becomes ZZ007 through the D3 padding.
                        string? referenceBT13_HZZO = buyerProfile.PayerCode == Data.PayerCode.HealthInsuranceFund ? $"ZZ{source.OrgUnitProfile.HzzoOfficeCode:D3}" : null;

                        // The record gets the current time and a null id before the await, and the
                        // returned id after it; a failed send skips the second update and ends the
                        // run through the outer catch.
                        var invoice = new Invoice(record, this.m_sources.Admin.SellerProfile, source.OrgUnitProfile, buyerProfile, referenceBT13_HZZO, fisOperator, this.m_settings.Invoicing);

                        // Preset status before actual sending to cover re-sending after restart
                        source.UpdateInvoiceSendingStatus(record, DateTime.Now, null);

                        // Actual sending is made by cient, which is communicating with invoice broker side
                        string id = await client.SendAsync(invoice, cancellationToken);

                        // id set to record to accomplish communication
                        try
                        {
                            // A failure to store the id is swallowed: the time, invoice date,
                            // number and id are written to the recovery log, the loop continues
                            // and the invoice still counts as sent. The finally block prints the
                            // id on both paths.
                            source.UpdateInvoiceSendingStatus(record, DateTime.Now, id);
                        }
                        catch
                        {
                            Terminal.LogForRecovery($"{DateTime.Now:u}, {record.InvoiceDateTime:u}, {record.InvoiceNumber}, {id}");
                            Terminal.Write(" ID posrednika nije upisan.");
                        }
                        finally
                        {
                            Terminal.WriteLine(" Poslan (" + id + ").");
                        }
                    }
                    catch
                    {
                        Terminal.WriteLine(" Pogreška.");
                        throw;
                    }

                    nextInvoiceNo++;
                }

                Terminal.WriteLine($"Poslano računa: {nextInvoiceNo - 1}");
            }
            catch
            {
                Terminal.WriteLine($"Poslano računa: {nextInvoiceNo - 1}");
                throw;
            }
        }


        /// <summary>
        /// Derives the selection period and, for capitations, the month and year. A nonblank
        /// DocNumber takes precedence over the dates; the year is DocYear or the current year, and
        /// the checked cast makes a year above 32767 throw OverflowException.
        /// </summary>
        private (DateTime periodFrom, DateTime periodTo) SetOperationPeriod(out short? month, out short? year)
        {
            DateTime periodFrom;
            DateTime periodTo;

            if (!string.IsNullOrWhiteSpace(this.m_options.DocNumber))
            {
                year = checked((short)(this.m_options.DocYear ?? DateTime.Today.Year));

                switch (this.m_options.Operation)
                {
                    // Recap and Send cover the whole year: from the first of January up to one day
                    // before the next first of January.
                    case Operation.Recap:
                    case Operation.Send:
                        periodFrom = new DateTime(year.Value, 1, 1);
                        periodTo = new DateTime(year.Value + 1, 1, 1).AddDays(-1);
                        month = null;
                        break;

                    case Operation.Capit:
                        // NumberStyles.None allows digits only, so a sign or a space throws
                        // FormatException, and a month outside 1 to 12 throws from the DateTime
                        // constructor. The period is the following month: month 3 gives the first
                        // to last day of month 4, and month 12 rolls into January of the next
                        // year.
                        month = short.Parse(this.m_options.DocNumber, NumberStyles.None, CultureInfo.InvariantCulture);
                        periodFrom = new DateTime(year.Value, month.Value, 1).AddMonths(1);
                        periodTo = periodFrom.AddMonths(1).AddDays(-1);
                        break;

                    default:
                        throw new UnexpectedException();
                }
            }
            else if (this.m_options.DateFrom != null && this.m_options.DateTo != null)
            {
                if (this.m_options.DateTo.Value < this.m_options.DateFrom.Value)
                {
                    throw new UnexpectedException();
                }

                periodFrom = this.m_options.DateFrom.Value;
                periodTo = this.m_options.DateTo.Value;
                month = null;
                year = null;
            }
            else
            {
                // Having neither a document number nor both dates set is an error.
                throw new UnexpectedException();
            }

            return (periodFrom, periodTo);
        }


        /// <summary>
        /// Picks the connection settings for the configured broker and run environment, and builds
        /// the client from them together with the options, seller profile, licensee settings and
        /// seller contact. In the test environment, the B2B and B2G broker values share the same
        /// test settings; an unknown broker or environment throws.
        /// </summary>
        private InvClient SelectBroker(Data.InvoicePartyContact? sellerContact)
        {
            return this.m_settings.InvClient.Broker switch
            {
                InvAgentSettings.InvClientSettings.Brokers.FinaB2B => this.m_options.RunEnviron switch
                {
                    RunEnviron.Production => new InvClient(this.m_options, this.m_sources.Admin.SellerProfile, this.m_settings.InvClient.FinaProdB2B, this.m_settings.InvClient.AdriasoftClient, sellerContact),
                    RunEnviron.Test => new InvClient(this.m_options, this.m_sources.Admin.SellerProfile, this.m_settings.InvClient.FinaPrez, this.m_settings.InvClient.AdriasoftClient, sellerContact),
                    _ => throw new UnexpectedException(),
                },
                InvAgentSettings.InvClientSettings.Brokers.FinaB2G => this.m_options.RunEnviron switch
                {
                    RunEnviron.Production => new InvClient(this.m_options, this.m_sources.Admin.SellerProfile, this.m_settings.InvClient.FinaProdB2G, this.m_settings.InvClient.AdriasoftClient, sellerContact),
                    RunEnviron.Test => new InvClient(this.m_options, this.m_sources.Admin.SellerProfile, this.m_settings.InvClient.FinaPrez, this.m_settings.InvClient.AdriasoftClient, sellerContact),
                    _ => throw new UnexpectedException(),
                },
                InvAgentSettings.InvClientSettings.Brokers.Mer => this.m_options.RunEnviron switch
                {
                    RunEnviron.Production => new InvClient(this.m_options, this.m_sources.Admin.SellerProfile, this.m_settings.InvClient.MerProd, this.m_settings.InvClient.AdriasoftClient, sellerContact),
                    RunEnviron.Test => new InvClient(this.m_options, this.m_sources.Admin.SellerProfile, this.m_settings.InvClient.MerPrez, this.m_settings.InvClient.AdriasoftClient, sellerContact),
                    _ => throw new UnexpectedException(),
                },
                _ => throw new UnexpectedException(),
            };
        }
    }
}
