/*
 * Defines the invoice agent's command line with System.CommandLine and runs one InvAgent per call.
 * The action puts every parsed value into an InvAgentOptions and loads InvAgentSettings by the
 * --settings name with no validator. It then builds the invoice-source config from --schema and
 * --hera and calls RunAsync with the action's token. Cancellation ends quietly; any other
 * exception goes to Terminal.ReportError.
 */
using SYSARO.HzzoAgentLib;
using System;
using System.CommandLine;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SYSARO.HzzoInvAgent
{
	/// <summary>
	/// Chosen by --test: Test when it is given, otherwise Production.
	/// </summary>
	public enum RunEnviron
	{
		Production,
		Test,
	}

	/// <summary>
	/// Parses the command line into InvAgentOptions, loads the settings and runs the agent; every
	/// failure ends in the error report.
	/// </summary>
	internal static class CommandLine
	{
		/// <summary>
		/// The caller supplies the token, which is handed to InvokeAsync.
		/// </summary>
		public static async Task RunAsync(string[] args, CancellationToken cancellationToken)
		{
			var operation = new Argument<Operation>("operacija") { Description = "ping, recap, capit ili send." };
			var test = new Option<bool>("--test") { Description = "Koristi testno okruženje informacijskog posrednika." };
			// Without --max the limit is ushort.MaxValue, the largest count the option can hold.
			var maxDocCount = new Option<ushort>("--max") { Description = "Najveći broj računa koji će biti izrađen ili poslan.", DefaultValueFactory = _ => ushort.MaxValue };
			// Optional here. Without it chosen is null, and all three schema flags of the config
			// are false.
			var schema = new Option<Schema?>("--schema") { Description = "Shema baze računa." };
			// The same value means a spec number, a capitation month or an invoice number,
			// depending on the operation.
			var docNumber = new Option<string?>("--doc") { Description = "Broj specifikacije (recap), mjesec obračuna glavarina (capit) ili broj računa (send)." };
			var docYear = new Option<ushort?>("--year") { Description = "Godina uz --doc." };
			var dateFrom = new Option<DateTime?>("--from") { Description = "Početni datum razdoblja." };
			var dateTo = new Option<DateTime?>("--to") { Description = "Završni datum razdoblja." };
			var fisOperator = new Option<string?>("--operator") { Description = "Oznaka operatera na računu." };
			var certPassword = new Option<string?>("--cert-password") { Description = "Lozinka certifikata aplikacije." };
			var ublDir = new Option<DirectoryInfo?>("--ubl") { Description = "Direktorij u koji se sprema UBL svakog poslanog računa." };
			var logDir = new Option<DirectoryInfo?>("--log") { Description = "Direktorij dnevnika klijenta." };
			var dontValidate = new Option<bool>("--no-validate") { Description = "Ne provjerava rekapitulacije prije izrade računa." };
			var heraVerKey = new Option<string>("--hera") { Description = "Herin podključ verzije u reg. bazi.", DefaultValueFactory = _ => "01001" };
			var settingsName = new Option<string?>("--settings") { Description = "Naziv programskih postavki." };

			RootCommand root = new("Izrada i slanje e-računa HZZO-u preko informacijskog posrednika.")
			{
				operation, test, maxDocCount, schema, docNumber, docYear, dateFrom, dateTo, fisOperator, certPassword, ublDir, logDir, dontValidate, heraVerKey, settingsName
			};

			root.SetAction(async (parseResult, token) =>
			{
				try
				{
					// Read once and used both for the options and for the schema flags.
					var chosen = parseResult.GetValue(schema);
					var options = new InvAgentOptions(parseResult.GetValue(test) ? RunEnviron.Test : RunEnviron.Production,
						parseResult.GetValue(operation), parseResult.GetValue(maxDocCount), chosen,
						parseResult.GetValue(docNumber), parseResult.GetValue(docYear), parseResult.GetValue(dateFrom), parseResult.GetValue(dateTo),
						parseResult.GetValue(fisOperator), parseResult.GetValue(certPassword), parseResult.GetValue(ublDir), parseResult.GetValue(logDir),
						parseResult.GetValue(dontValidate));
					// No validator is passed, so these settings are loaded without the check the
					// finance agent makes.
					SettingsManagement.LoadSettings<InvAgentSettings>(parseResult.GetValue(settingsName), null, out var settings);
					// The --hera value always exists, since the option has a default.
					var agent = new InvAgent(options, settings,
						new InvoiceSourceConfig(chosen == Schema.Pzz, chosen == Schema.Zzr, chosen == Schema.Skz, parseResult.GetRequiredValue(heraVerKey)));
					await agent.RunAsync(token);
				}
				catch (OperationCanceledException) { }
				catch (Exception ex)
				{
					Terminal.ReportError(ex);
				}
			});

			// The action runs only after a successful parse; otherwise InvokeAsync reports the
			// parse errors itself.
			await root.Parse(args).InvokeAsync(cancellationToken: cancellationToken);
		}
	}
}
