/*
 * Exceptions raised by the invoice sources, each deriving from InvoiceSourceException with a fixed
 * Croatian message that embeds its constructor arguments. The classes have no access modifier, so
 * they are internal, and code outside the library can only catch them as InvoiceSourceException.
 */
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib;

class OleDbProviderMissingException()
    : InvoiceSourceException("Nije raspoloživ niti jedan davatelj za pristup bazi podataka.");

class DatabaseMissingException(string filePath)
    : InvoiceSourceException($"Ne postoji ili je nedostupna datoteka baze podataka '{filePath}'.");

class InvalidUpdateRecordCountException()
    : InvoiceSourceException($"Neispravan broj zapisa ažuriran izvođenjem UPDATE naredbe.");

/// <summary>
/// recordIndex, column and shema are only formatted into the message; no property exposes them, so
/// a handler sees them only in the text.
/// </summary>
class InvalidColumnValueException(int recordIndex, string column, string shema)
    : InvoiceSourceException($"Neispravan podatak u stupcu {column} zapisa {recordIndex} sheme {shema}.");

class InvalidCostAllocationPrefix(string specNumber)
    : InvoiceSourceException($"Iz broja specifikacije {specNumber} nije moguće utvrditi alokaciju troška.");

class CostAllocationSpecNumbersEqualException(int recordIndex, string shema)
    : InvoiceSourceException($"Brojevi specifikacija računa različitih alokacija troška su jednaki u zapisu {recordIndex} sheme {shema}.");

/// <summary>
/// schema.SchemaName is read while the exception is being built, so passing a null schema fails
/// with a NullReferenceException instead.
/// </summary>
class WellKnownPayerProfileMissingException(PayerCode payerCode, DataSourceBase.SchemaBase schema)
    : InvoiceSourceException($"Ne postoji platioc {payerCode} u shemi {schema.SchemaName}.");

class MultipleWellKnownPayerProfilesException(PayerCode payerCode, DataSourceBase.SchemaBase schema)
    : InvoiceSourceException($"Postoji više nego jedan zapis platioca {payerCode} u shemi {schema.SchemaName}.");
