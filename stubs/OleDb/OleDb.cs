// Stand-in for System.Data.OleDb and the Access engine on builds that are not for Windows: only the
// members that the agents call, handing on to Microsoft.Data.Sqlite. A .mdb file is a SQLite file
// here. The project's Jet SQL is taken as it is, and only what SQLite lacks is adapted:
// - parameters bind by position: the n-th parameter added gives the n-th distinct @name in the SQL
//   text, in order of first appearance (a name used twice is one parameter, as in Jet);
// - double-quoted string literals, a PARAMETERS declaration (it only orders the parameters), SELECT @@IDENTITY, COUNTER, ALTER TABLE ... ADD CONSTRAINT ... UNIQUE, WITH IGNORE NULL,
//   SELECT TOP n, and Jet's Now() function;
// - ALTER TABLE ... ADD COLUMN ... NOT NULL on an empty table makes the table again with the column,
//   since SQLite adds no NOT NULL column without a default;
// - values come back in Jet's types, by the column's declared type.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbConnection : IDisposable
{
    internal SqliteConnection? Sqlite;

    public OleDbConnection(string connectionString) => ConnectionString = connectionString;

    public string ConnectionString { get; }

    public string Database => Path.GetFileNameWithoutExtension(DataSource);

    private string DataSource => new DbConnectionStringBuilder { ConnectionString = ConnectionString }.TryGetValue("Data Source", out var path) ? (string)path : "";

    public void Open()
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
        var readOnly = builder.TryGetValue("Mode", out var mode) && "Read".Equals(mode as string, StringComparison.OrdinalIgnoreCase);
        Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DataSource,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
            Pooling = false,
        }.ToString());
        Sqlite.Open();
        Sqlite.CreateFunction("Now", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), isDeterministic: false);
    }

    public OleDbTransaction BeginTransaction() => new(Open_().BeginTransaction());

    public DataTable GetSchema(string collectionName, string?[] restrictionValues)
    {
        var table = new DataTable(collectionName);
        table.Columns.Add("TABLE_NAME", typeof(string));
        if ("Tables".Equals(collectionName, StringComparison.OrdinalIgnoreCase))
        {
            table.Columns.Add("TABLE_TYPE", typeof(string));
            foreach (var name in TableNames(restrictionValues.ElementAtOrDefault(2)))
                table.Rows.Add(name, "TABLE");
        }
        else if ("Columns".Equals(collectionName, StringComparison.OrdinalIgnoreCase))
        {
            table.Columns.Add("COLUMN_NAME", typeof(string));
            table.Columns.Add("DATA_TYPE", typeof(string));
            foreach (var name in TableNames(restrictionValues.ElementAtOrDefault(2)))
            {
                using var cmd = Open_().CreateCommand();
                cmd.CommandText = "SELECT name, type FROM pragma_table_info($table)";
                cmd.Parameters.AddWithValue("$table", name);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (restrictionValues.ElementAtOrDefault(3) is not string column || column.Equals(r.GetString(0), StringComparison.OrdinalIgnoreCase))
                        table.Rows.Add(name, r.GetString(0), r.GetString(1));
            }
        }
        else
        {
            throw new NotSupportedException(collectionName);
        }
        return table;
    }

    public DataTable? GetOleDbSchemaTable(Guid schema, object?[] restrictions)
        => schema == OleDbSchemaGuid.Columns ? GetSchema("Columns", [.. restrictions.Select(r => r as string)]) : throw new NotSupportedException();

    private List<string> TableNames(string? table)
    {
        using var cmd = Open_().CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND ($name IS NULL OR name = $name COLLATE NOCASE)";
        cmd.Parameters.AddWithValue("$name", (object?)table ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var names = new List<string>();
        while (r.Read())
            names.Add(r.GetString(0));
        return names;
    }

    internal SqliteConnection Open_() => Sqlite ?? throw new InvalidOperationException("The connection is not open.");

    public void Close() => Sqlite?.Close();

    public void Dispose() => Sqlite?.Dispose();
}

public sealed class OleDbTransaction : IDisposable
{
    internal readonly SqliteTransaction Sqlite;

    internal OleDbTransaction(SqliteTransaction transaction) => Sqlite = transaction;

    public void Commit() => Sqlite.Commit();

    public void Rollback() => Sqlite.Rollback();

    public void Dispose() => Sqlite.Dispose();
}

/// <summary>
/// Parameters bind by position, so only the value is kept.
/// </summary>
public sealed class OleDbParameter
{
    public OleDbParameter(object? value) => Value = value;

    public object? Value { get; }
}

public sealed class OleDbParameterCollection : List<OleDbParameter>
{
    public OleDbParameter AddWithValue(string parameterName, object? value)
    {
        var parameter = new OleDbParameter(value);
        Add(parameter);
        return parameter;
    }
}

public sealed class OleDbCommand : IDisposable
{
    private static readonly Regex s_parameter = new(@"'[^']*'|""[^""]*""|(@@?\w+)");
    private static readonly Regex s_addNotNullColumn = new(@"^\s*ALTER\s+TABLE\s+(\w+)\s+ADD\s+COLUMN\s+(.*\bNOT\s+NULL\b.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly (Regex, string)[] s_jet =
    [
        (new(@"^\s*PARAMETERS\b[^;]*;", RegexOptions.IgnoreCase), ""),
        (new(@"SELECT\s+@@IDENTITY", RegexOptions.IgnoreCase), "SELECT last_insert_rowid()"),
        (new(@"\bCOUNTER\b", RegexOptions.IgnoreCase), "INTEGER"),
        (new(@"ALTER\s+TABLE\s+(\w+)\s+ADD\s+CONSTRAINT\s+(\w+)\s+UNIQUE\s*(\(.*?\))", RegexOptions.IgnoreCase), "CREATE UNIQUE INDEX $2 ON $1 $3"),
        (new(@"\bWITH\s+IGNORE\s+NULL\b", RegexOptions.IgnoreCase), ""),
        (new(@"^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline), "$1$3 LIMIT $2"),
    ];

    private readonly string m_commandText;
    private readonly OleDbConnection m_connection;

    public OleDbCommand(string commandText, OleDbConnection connection)
    {
        m_commandText = commandText;
        m_connection = connection;
    }

    public OleDbParameterCollection Parameters { get; } = new();

    public OleDbTransaction? Transaction { get; set; }

    public int ExecuteNonQuery()
    {
        if (s_addNotNullColumn.Match(m_commandText) is { Success: true } m && TryAddNotNullColumn(m.Groups[1].Value, Translate(m.Groups[2].Value)))
            return 0;
        using var cmd = CreateSqliteCommand();
        return cmd.ExecuteNonQuery();
    }

    public object? ExecuteScalar()
    {
        using var r = ExecuteReader();
        return r.Read() ? r.GetValue(0) : null;
    }

    public OleDbDataReader ExecuteReader() => new(CreateSqliteCommand());

    public OleDbDataReader ExecuteReader(CommandBehavior behavior) => ExecuteReader();

    public void Dispose()
    {
    }

    private static readonly Regex s_literal = new(@"'(?:[^']|'')*'|""((?:[^""]|"""")*)""");

    /// <summary>
    /// Jet's string literals may be double-quoted; SQLite's are single-quoted.
    /// </summary>
    private static string Translate(string sql)
        => s_jet.Aggregate(s_literal.Replace(sql, m => m.Groups[1].Success ? "'" + m.Groups[1].Value.Replace("\"\"", "\"").Replace("'", "''") + "'" : m.Value),
            (text, rule) => rule.Item1.Replace(text, rule.Item2));

    private SqliteCommand CreateSqliteCommand()
    {
        var cmd = m_connection.Open_().CreateCommand();
        cmd.CommandText = Translate(m_commandText);
        cmd.Transaction = Transaction?.Sqlite;
        var names = s_parameter.Matches(m_commandText).Select(m => m.Groups[1].Value).Where(n => n != "" && !n.StartsWith("@@")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (Parameters.Count < names.Count)
            throw new InvalidOperationException("Nije zadana vrijednost jednog ili više parametara: " + string.Join(", ", names.Skip(Parameters.Count)) + ".");
        for (int i = 0; i < names.Count; ++i)
            cmd.Parameters.AddWithValue(names[i], Parameters[i].Value switch { null => DBNull.Value, char c => c.ToString(), var v => v });
        return cmd;
    }

    /// <summary>
    /// Makes an empty table again with the column added, keeping its indexes; a table with rows is
    /// left to SQLite, which refuses the column.
    /// </summary>
    private bool TryAddNotNullColumn(string table, string columnDefinition)
    {
        var db = m_connection.Open_();
        string Scalar(string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = Transaction?.Sqlite;
            cmd.Parameters.AddWithValue("$table", table);
            return Convert.ToString(cmd.ExecuteScalar()) ?? "";
        }
        if (Scalar("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $table COLLATE NOCASE") != "1"
            || Scalar($"SELECT count(*) FROM [{table}]") != "0")
            return false;
        var create = Scalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $table COLLATE NOCASE");
        var indexes = Scalar("SELECT group_concat(sql, ';') FROM sqlite_master WHERE type = 'index' AND tbl_name = $table COLLATE NOCASE AND sql IS NOT NULL");
        Scalar("SAVEPOINT add_column");
        try
        {
            Scalar($"DROP TABLE [{table}]");
            Scalar(create[..create.LastIndexOf(')')] + ", " + columnDefinition + ")");
            foreach (var index in indexes.Split(';', StringSplitOptions.RemoveEmptyEntries))
                Scalar(index);
        }
        catch
        {
            Scalar("ROLLBACK TO add_column");
            throw;
        }
        finally
        {
            Scalar("RELEASE add_column");
        }
        return true;
    }
}

public sealed class OleDbDataReader : IDisposable
{
    private readonly SqliteCommand m_command;
    private readonly SqliteDataReader m_reader;

    internal OleDbDataReader(SqliteCommand command)
    {
        m_command = command;
        m_reader = command.ExecuteReader();
    }

    public bool Read() => m_reader.Read();

    public int GetOrdinal(string name) => m_reader.GetOrdinal(name);

    public bool IsDBNull(int ordinal) => m_reader.IsDBNull(ordinal);

    public int GetInt32(int ordinal) => (int)GetValue(ordinal);

    public string GetString(int ordinal) => (string)GetValue(ordinal);

    public T GetFieldValue<T>(int ordinal) => (T)GetValue(ordinal);

    /// <summary>
    /// Jet's type for the column's declared type; an integer with no declared type is a Long.
    /// </summary>
    public object GetValue(int ordinal)
    {
        if (m_reader.IsDBNull(ordinal))
            return DBNull.Value;
        return m_reader.GetDataTypeName(ordinal).ToUpperInvariant() switch
        {
            "INTEGER" or "INT" or "LONG" => m_reader.GetInt32(ordinal),
            "SMALLINT" or "SHORT" => m_reader.GetInt16(ordinal),
            "TINYINT" or "BYTE" => m_reader.GetByte(ordinal),
            "BIT" or "YESNO" => m_reader.GetBoolean(ordinal),
            "DATETIME" or "DATE" => m_reader.GetDateTime(ordinal),
            "MONEY" or "CURRENCY" or "DECIMAL" => m_reader.GetDecimal(ordinal),
            "REAL" or "DOUBLE" or "FLOAT" => m_reader.GetDouble(ordinal),
            _ => m_reader.GetString(ordinal),
        };
    }

    public void Dispose()
    {
        m_reader.Dispose();
        m_command.Dispose();
    }
}

public sealed class OleDbEnumerator
{
    /// <summary>
    /// Lists the one provider that this stand-in stands in for.
    /// </summary>
    public DataTable GetElements()
    {
        var table = new DataTable();
        table.Columns.Add("SOURCES_NAME", typeof(string));
        table.Rows.Add("Microsoft.ACE.OLEDB.16.0");
        return table;
    }
}

public static class OleDbSchemaGuid
{
    public static readonly Guid Columns = new("c8b52214-5cf3-11ce-ade5-00aa0044773d");
}
