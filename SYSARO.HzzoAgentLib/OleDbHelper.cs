/*
 * Static helpers around System.Data.OleDb for Jet and ACE database files: choosing an installed
 * provider, opening and closing connections, building parameterised commands, reading nullable
 * columns, and checking that tables and columns exist. SelectOleDbProvider returns the provider
 * name that OpenDatabase puts into the connection string.
 */
using System.Data;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib;

internal static class OleDbHelper
{
    /// <summary>
    /// Both templates take the provider as {0} and the file path as {1}; the read-only template
    /// adds Mode=Read.
    /// </summary>
    private const string CONN_STR_RW_T = "Provider={0};Data Source={1};Persist Security Info=False;";
    private const string CONN_STR_RO_T = "Provider={0};Data Source={1};Mode=Read;";

    /// <summary>
    /// One command parameter. When MaxLen is set, string values are passed through Auxiliary.Cut
    /// with that length; MaxLen has no effect on values of other types.
    /// </summary>
    internal struct Par
    {
        public readonly string Name;
        public readonly object? Value;
        public readonly ushort? MaxLen;

        public Par(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public Par(string name, object? value, ushort maxLen) : this(name, value)
        {
            MaxLen = maxLen;
        }
    }

    public static OleDbCommand CreateCommand(string queryText, OleDbConnection connection)
    {
        return CreateCommand(queryText, connection, [], false);
    }

    public static OleDbCommand CreateCommand(string queryText, OleDbConnection connection, IEnumerable<Par> parameters)
    {
        return CreateCommand(queryText, connection, parameters, false);
    }

    /// <summary>
    /// OLE DB binds parameters by position, not by name, so they must come in the order of the
    /// placeholders in queryText. Name only labels each parameter.
    /// </summary>
    public static OleDbCommand CreateCommand(string queryText, OleDbConnection connection, IEnumerable<Par> parameters, bool noBlankStrings)
    {
        var cmd = new OleDbCommand(queryText, connection);
        if (parameters != null)
        {
            foreach (var par in parameters)
            {
                object? val;

                // A null value is mapped to DBNull.Value, which is how ADO.NET represents a
                // database NULL.
                if (null == par.Value)
                {
                    val = DBNull.Value;
                }
                else if (par.Value is string vstr)
                {
                    // With noBlankStrings, empty or whitespace-only text is stored as NULL. For
                    // example, "  " becomes DBNull, while " a " is kept as it is, or cut to
                    // MaxLen.
                    if (noBlankStrings && string.IsNullOrWhiteSpace(vstr))
                    {
                        val = DBNull.Value;
                    }
                    else if (null == vstr)
                    {
                        val = DBNull.Value;
                    }
                    else if (par.MaxLen != null)
                    {
                        val = Auxiliary.Cut(vstr, par.MaxLen.Value);
                    }
                    else
                    {
                        val = vstr;
                    }
                }
                else
                {
                    val = par.Value;
                }

                cmd.Parameters.AddWithValue(par.Name, val);
            }
        }
        return cmd;
    }

    /// <summary>
    /// This is an unboxing cast, so dbval must be DBNull or a boxed T of exactly that type. For
    /// example, a boxed int read as long throws InvalidCastException.
    /// </summary>
    public static T? DbCast<T>(object dbval) where T : struct
    {
        return DBNull.Value != dbval ? (T?)dbval : null;
    }

    public static int GetLastAutoNumber(OleDbConnection connection, OleDbTransaction? tran = null)
    {
        using var cmd = CreateCommand("SELECT @@IDENTITY;", connection);
        cmd.Transaction = tran;
        return (int)(cmd.ExecuteScalar() ?? throw new InvalidOperationException());
    }

    /// <summary>
    /// Looks the column up by name and maps DBNull to null; GetString still throws if the column
    /// does not hold text.
    /// </summary>
    public static string? GetStringOpt(this OleDbDataReader reader, string name)
    {
        int oc = reader.GetOrdinal(name);
        if (reader.IsDBNull(oc))
        {
            return null;
        }
        return reader.GetString(oc);
    }

    public static T? GetValueOpt<T>(this OleDbDataReader reader, string name) where T : struct
    {
        int oc = reader.GetOrdinal(name);
        if (reader.IsDBNull(oc))
        {
            return null;
        }
        return reader.GetFieldValue<T>(oc);
    }

    /// <summary>
    /// The restrictions are catalog, schema, table and column, so at most the one matching column
    /// row comes back; true means exactly one row. A null schema table throws
    /// OleDbUnexpectedException naming the database.
    /// </summary>
    public static bool HasColumn(string tableName, string columnName, OleDbConnection connection)
    {
        using var schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, [null, null, tableName, columnName])
            ?? throw new OleDbUnexpectedException(connection.Database);

        return 1 == schema.Rows.Count;
    }

    /// <summary>
    /// The file is checked first, so a missing path raises DatabaseMissingException rather than a
    /// provider error. The connection is returned already open, and the caller must close it.
    /// </summary>
    public static OleDbConnection OpenDatabase(string oleDbProvider, string databasePath, bool readOnly)
    {
        if (!File.Exists(databasePath))
        {
            throw new DatabaseMissingException(databasePath);
        }

        var result = new OleDbConnection(string.Format(readOnly ? CONN_STR_RO_T : CONN_STR_RW_T,
            oleDbProvider, databasePath));
        result.Open();

        return result;
    }

    /// <summary>
    /// If Close fails, Dispose is tried instead, and every exception is swallowed, so this method
    /// never throws. When Close succeeds, Dispose is not called.
    /// </summary>
    public static void CloseDatabase(OleDbConnection db)
    {
        try
        {
            db.Close();
        }
        catch
        {
            try { db.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// The order sets the preference, and the first entry the machine reports wins. For example,
    /// with both ACE 12.0 and Jet 4.0 installed, ACE 12.0 is chosen.
    /// </summary>
    private static readonly string[] m_supportedOleDbProviders =
    [
        "Microsoft.ACE.OLEDB.16.0",
        "Microsoft.ACE.OLEDB.12.0",
        "Microsoft.Jet.OLEDB.4.0"
    ];

    [SuppressMessage("Trimming", "IL2026:Requires unreferenced code", Justification = "<Pending>")]
    public static void SelectOleDbProvider(out string provider)
    {
        var enumerator = new OleDbEnumerator();
        var providers = new List<string>();

        var table = enumerator.GetElements();
        var rows = table.Rows;
        for (int i = 0; i < rows.Count; ++i)
        {
            providers.Add((string)rows[i]["SOURCES_NAME"]);
        }

        provider = m_supportedOleDbProviders
            .FirstOrDefault(s => providers.Contains(s, StringComparer.OrdinalIgnoreCase))
            ?? throw new OleDbProviderMissingException();
    }

    public static bool TableExists(OleDbConnection connection, string tableName)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new ArgumentException(nameof(tableName));
        }

        // The restrictions are catalog, schema, table name and table type; filtering on "TABLE"
        // leaves out views and system tables.
        string?[] restrictions = [null, null, tableName, "TABLE"];
        using var schema = connection.GetSchema("Tables", restrictions);

        return 0 < schema.Rows.Count;
    }

    /// <summary>
    /// Field names are trimmed, blanks are dropped and duplicates are removed ignoring case, so ["
    /// Id", "id", ""] becomes ["Id"]. An empty result throws ArgumentException. A missing table
    /// reports every required field as missing and returns false; otherwise each field is matched
    /// against the table's column names ignoring case.
    /// </summary>
    public static bool TryValidateTableFields(OleDbConnection connection, string tableName, IEnumerable<string> fieldNames, out string[] missingFields)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new ArgumentException(nameof(tableName));
        }
        ArgumentNullException.ThrowIfNull(fieldNames);

        var comparer = StringComparer.OrdinalIgnoreCase;
        string[] requiredFields =
        [
            .. fieldNames
            .Where(static n => !string.IsNullOrWhiteSpace(n))
            .Select(static n => n.Trim())
            .Distinct(comparer)
        ];

        if (0 == requiredFields.Length)
        {
            throw new ArgumentException(nameof(fieldNames));
        }

        if (!TableExists(connection, tableName))
        {
            missingFields = requiredFields;
            return false;
        }

        // A null column restriction returns one row per column of the table.
        string?[] restrictions = [null, null, tableName, null];
        using var schema = connection.GetSchema("Columns", restrictions);
        var actualFields = new HashSet<string>(comparer);
        foreach (DataRow row in schema.Rows)
        {
            if (row["COLUMN_NAME"] is string columnName && !string.IsNullOrEmpty(columnName))
            {
                actualFields.Add(columnName);
            }
        }

        var missing = new List<string>();
        foreach (string fieldName in requiredFields)
        {
            if (!actualFields.Contains(fieldName))
            {
                missing.Add(fieldName);
            }
        }

        missingFields = [.. missing];
        return 0 == missingFields.Length;
    }
}
