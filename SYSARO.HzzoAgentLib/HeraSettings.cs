/*
 * Reads one version's settings from the registry under HKLM, checks each value as it goes, and
 * exposes them as read-only fields. Construction stops with a specific exception at the first
 * missing key or value, absent directory or bad separator. A built instance therefore holds
 * directories that existed at construction and a separator of '-' or '/'. The OLE DB provider is
 * chosen last, only after every registry check passes.
 */
using Microsoft.Win32;

namespace SYSARO.HzzoAgentLib;

public class HeraSettings
{
  private static readonly char[] ALLOWED_INVOICE_NUMBER_PART_SEPARATORS = ['-', '/'];

  public readonly String    PathData;
  public readonly String    PathExport;
  public readonly char      InvoiceNumberPartSeparator;
  public readonly String    OleDbProvider;

  public HeraSettings(String verKey)
  {
    // The WOW6432Node segment is part of the literal path, so verKey only selects the version
    // subkey beneath it.
    String HERA_REGISTRY_MAIN_KEY = $@"SOFTWARE\WOW6432Node\SYSARO\Hera\{verKey}";
    using (RegistryKey hrk = Registry.LocalMachine.OpenSubKey(HERA_REGISTRY_MAIN_KEY) ?? throw new HeraRegistryKeyMissingException(HERA_REGISTRY_MAIN_KEY))
    {
      String HERA_REGISTRY_PATHS_KEY = $@"System\Paths";
      using (RegistryKey pathsKey = hrk.OpenSubKey(HERA_REGISTRY_PATHS_KEY) ?? throw new HeraRegistryKeyMissingException(HERA_REGISTRY_PATHS_KEY))
      {
        String pathData = (String?) pathsKey.GetValue(nameof(PathData)) ?? throw new HeraRegistryEntryMissingException(nameof(PathData), HERA_REGISTRY_PATHS_KEY);
        if (!Directory.Exists(pathData)) throw new HeraDataDirectoryMissingException(pathData);
        PathData = pathData;

        String pathExport = (String?) pathsKey.GetValue(nameof(PathExport)) ?? throw new HeraRegistryEntryMissingException(nameof(PathExport), HERA_REGISTRY_PATHS_KEY);
        if (!Directory.Exists(pathExport)) throw new HeraExportDirectoryMissingException(pathExport);
        PathExport = pathExport;
      }
      String HERA_REGISTRY_OPTIONS_INVOICE_KEY = $@"Options\Behaviour\Invoice";
      using (RegistryKey optionsKey = hrk.OpenSubKey(HERA_REGISTRY_OPTIONS_INVOICE_KEY) ?? throw new HeraRegistryKeyMissingException(HERA_REGISTRY_OPTIONS_INVOICE_KEY))
      {
        String separator = (String?) optionsKey.GetValue("InvoiceSeparator") ?? throw new HeraRegistryEntryMissingException("InvoiceSeparator", HERA_REGISTRY_OPTIONS_INVOICE_KEY);
        // A whitespace-only value counts as missing, not as invalid.
        if (String.IsNullOrWhiteSpace(separator)) throw new HeraInvoiceNumberPartSeparatorMissingException();
        // Example: "/" passes; "--" fails the length check and "." fails the allowed-set check.
        if (1 != separator.Length || !Auxiliary.IsInArray(separator[0], ALLOWED_INVOICE_NUMBER_PART_SEPARATORS)) throw new HeraInvalidInvoiceNumberPartSeparatorException(separator);
        InvoiceNumberPartSeparator = separator[0];
      }
    }
    OleDbHelper.SelectOleDbProvider(out OleDbProvider);
  }

  /// <summary>
  /// Example: PathData C:\Data with schema Main gives C:\Data\Main.mdb; the file's existence is not
  /// checked.
  /// </summary>
  public String GetDatabasePath(String schemaName) => Path.Combine(PathData, $"{schemaName}.mdb");

}
