/*
 * Defines the errors raised when the program's surroundings are unusable. Each one carries a fixed
 * Croatian message built from the offending key, path, separator, schema or device. Only
 * EnvironmentException is public, so callers outside the library catch that base type and show
 * Message, while the internal subclasses fix the wording.
 */
namespace SYSARO.HzzoAgentLib
{
/// <summary>
/// The base of the errors in the program's surroundings: Hera's registry and folders, the settings
/// file and the databases' configuration records.
/// </summary>
public class EnvironmentException : Exception
{
	public EnvironmentException(string message)
		:base(message) {}

	/// <summary>
	/// Used where the underlying failure, such as a parse or I/O error, should stay reachable
	/// through InnerException.
	/// </summary>
	public EnvironmentException(string message, Exception innerException)
		:base(message, innerException) {}
}

internal class HeraRegistryKeyMissingException : EnvironmentException
{
	/// <summary>
	/// The message quotes the key path as given, so it shows exactly which registry key could not
	/// be opened.
	/// </summary>
	public HeraRegistryKeyMissingException(string keyPath)
		:base($"Nedostupan je Herin ključ '{keyPath}'.") {}
}
	
internal class HeraRegistryEntryMissingException : EnvironmentException
{
	/// <summary>
	/// Names both the entry and its key, since the key itself was found.
	/// </summary>
	public HeraRegistryEntryMissingException(string entryName, string keyPath)
		:base($"Nedostupan je Herin unos '{entryName}' u  ključu '{keyPath}'.") {}
}

internal class HeraDataDirectoryMissingException : EnvironmentException
{
	public HeraDataDirectoryMissingException(string path)
		:base($"Ne postoji ili nije dostupan Herin središnji podatkovni direktorij '{path}'.") {}
}

internal class HeraExportDirectoryMissingException : EnvironmentException
{
	public HeraExportDirectoryMissingException(string path)
		:base($"Ne postoji ili nije dostupan Herin izvozni direktorij '{path}'.") {}
}

internal class ProcessPathUnavailableException : EnvironmentException
{
	public ProcessPathUnavailableException()
		:base("Nije dostupna staza do izvršne datoteke programa.") {}
}

// -- INVOICE NUMBER --

internal class HeraInvoiceNumberPartSeparatorMissingException : EnvironmentException
{
	public HeraInvoiceNumberPartSeparatorMissingException()
		:base("Nije definiran Herin separator dijelova broja računa.") {}
}

internal class HeraInvalidInvoiceNumberPartSeparatorException : EnvironmentException
{
	/// <summary>
	/// The rejected separator text is quoted in the message, so an empty or multi-character value
	/// shows up as it was read.
	/// </summary>
	public HeraInvalidInvoiceNumberPartSeparatorException(string sep)
		:base($"Neispravan Herin separator dijelova broja računa: '{sep}'.") {}
}

internal class HeraInvalidDocumentNumberPartSeparatorException : EnvironmentException
{
	/// <summary>
	/// Unlike the invoice-only variant, this one also names the schema whose separator was
	/// rejected.
	/// </summary>
	public HeraInvalidDocumentNumberPartSeparatorException(string sep, string shema)
		: base($"Neispravan Herin separator dijelova broja računa ili specifikacije u {shema}: '{sep}'.") {}
}
	
// -- APP SETTINGS FILE --
	
internal class AppSettingsFileMissingException : EnvironmentException
{
	public AppSettingsFileMissingException(string fileName)
		:base($"U izvršnom direktoriju programa ne postoji ili nije dostupna datoteka s postavkama '{fileName}'.") {}
}

internal class AppSettingsInvalidException : EnvironmentException
{
	public AppSettingsInvalidException(string fileName)
		:base($"Neispravne su postavke u datoteci '{fileName}'.") {}

	/// <summary>
	/// Used when reading or parsing the file threw, keeping the cause as InnerException.
	/// </summary>
	public AppSettingsInvalidException(string fileName, Exception innerException)
		:base($"Neispravne su postavke u datoteci '{fileName}'.", innerException) {}
}

// -- OLEDB / INSTITUTE --

internal class HeraConfigRecordMissingException : EnvironmentException
{
	/// <summary>
	/// The schema name is appended to the message; AdminSource passes its SchemaName here when no
	/// seller record is read.
	/// </summary>
	public HeraConfigRecordMissingException(string shema)
		:base("Nema zapis s podacima ustanove u bazi " + shema + ".") {}
}

internal class MultipleInvoiceSourcesForDevice : EnvironmentException
{
	/// <summary>
	/// The message identifies the device by its terminal number and unit code.
	/// </summary>
	public MultipleInvoiceSourcesForDevice(Data.InvoicingDevice device)
		:base($"Više od jedne baze računa konfigurirano je za isti naplatni uređaj broj {device.Terminal} u poslovnom prostoru {device.UnitCode}.") {}
}

internal class MultipleInvoiceSourcesForSpec : EnvironmentException
{
	public MultipleInvoiceSourcesForSpec(string specNumber)
		:base($"Više od jedne baze računa konfigurirano je za isti naplatni uređaj broja specifikacije " + specNumber + ".") {}
}

// ---- SHEMA INVOICES ----

internal class HeraInvalidHzzoOfficeCodeException : EnvironmentException
{
	/// <summary>
	/// Carries both the rejected code and the schema it came from.
	/// </summary>
	public HeraInvalidHzzoOfficeCodeException (string code, string shema)
		:base($"Neispravan broj PU {shema}: '{code}'.") {}
}
}
