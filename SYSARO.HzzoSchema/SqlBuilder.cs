/*
 * Builds single SQL statements as strings in the Microsoft Access (Jet) dialect, each ending in a
 * semicolon, for COUNTER-keyed tables, added columns, unique keys, indexes, foreign keys and
 * inserted rows. Public methods splice table, column and constraint names in as given. Row values
 * pass through Q, which renders each one by its runtime type, and column types come from
 * TypeKeyword.
 */
using System.Globalization;
using SYSARO.HzzoAgentLib;

namespace SYSARO.HzzoSchema;

internal static class SqlBuilder
{
    public static string AddAltKey(string table, ushort num, IEnumerable<string> columns)
    {
        // For table FSC_BUY, num 1 and columns FSB_PAYER, FSB_ID, this gives ALTER TABLE FSC_BUY
        // ADD CONSTRAINT FSC_BUY_AK1 UNIQUE (FSB_PAYER, FSB_ID);.
        return $"ALTER TABLE {table} ADD CONSTRAINT {table}_AK{num} UNIQUE ({Columns(columns)});";
    }

    public static string AddAltKey(string table, ushort nameSuffix, params string[] columns)
    {
        // The cast is needed because passing the string[] directly would bind back to this params
        // overload and recurse without end.
        return AddAltKey(table, nameSuffix, (IEnumerable<string>)columns);
    }

    public static string AddColumn(string table, string column, Type type, ushort size, bool nullable)
    {
        // When nullable is true the option is empty, which leaves a space before the semicolon.
        return $"ALTER TABLE {table} ADD COLUMN {column} {TypeKeyword(type, size)} {NotNullOpt(nullable)};";
    }

    public static string AddIndex(string table, ushort num, bool unique, bool ignoreNull, IEnumerable<string> columns)
    {
        // When unique and ignoreNull are both false, both options are empty, giving CREATE  INDEX
        // FSC_NUM_IX1 ON FSC_NUM (...) ;.
        return $"CREATE {UniqueOpt(unique)} INDEX {table}_IX{num} ON {table} ({Columns(columns)}) {WithOpt(ignoreNull)};";
    }

    public static string AddIndex(string table, ushort num, bool unique, bool ignoreNull, params string[] columns)
    {
        // The cast selects the IEnumerable overload, for the same reason as in AddAltKey.
        return AddIndex(table, num, unique, ignoreNull, (IEnumerable<string>)columns);
    }

    public static string AddForeignKey(string table, string foreignTable, ushort num, IEnumerable<string> columns, IEnumerable<string> foreignColumns)
    {
        return $"ALTER TABLE {table} ADD CONSTRAINT {table}_{foreignTable}_FK{num} FOREIGN KEY ({Columns(columns)}) REFERENCES {foreignTable} ({Columns(foreignColumns)});";
    }

    public static string CreateTable(string table, string counter)
    {
        // The counter column becomes an autonumber primary key named after the table with _PK, so
        // a new table holds just that column until AddColumn adds others.
        return $"CREATE TABLE {table} ( {counter} COUNTER NOT NULL CONSTRAINT {table}_PK PRIMARY KEY );";
    }

    public static string InsertRow(string table, IEnumerable<string> columns, IEnumerable<object> values)
    {
        return $"INSERT INTO {table} ( {Columns(columns)} ) VALUES ( {Values(values)} );";
    }

    private static string NotNullOpt(bool nullable) => nullable ? "" : "NOT NULL";

    private static string Columns(IEnumerable<string> columns) => string.Join(", ", columns);

    private static string UniqueOpt(bool unique) => unique ? "UNIQUE" : "";

    private static string WithOpt(bool ignoreNull) => ignoreNull ? "WITH IGNORE NULL" : "";

    private static string Values(IEnumerable<object> values) => string.Join(", ", values.Select(value => Q(value)));

    /// <summary>
    /// The checks run in order, so a string with size 0 becomes MEMO before the TEXT branch is
    /// reached, while size 25 gives TEXT(25). Any type not listed, such as long, throws
    /// UnexpectedException.
    /// </summary>
    private static string TypeKeyword(Type type, ushort size)
    {
        if (typeof(bool) == type)
            return "BIT";

        if (typeof(char) == type)
            return $"CHARACTER({size})";

        if (typeof(DateTime) == type)
            return "DATETIME";

        if (typeof(decimal) == type)
            return "MONEY";

        if (typeof(byte) == type)
            return "TINYINT";

        if (typeof(short) == type)
            return "SMALLINT";

        if (typeof(int) == type)
            return "INTEGER";

        if (typeof(string) == type && size == 0)
            return "MEMO";

        if (typeof(string) == type)
            return $"TEXT({size})";

        throw new UnexpectedException();
    }

    /// <summary>
    /// The value must be non-null, since GetType is called on it. Byte, Int64, Double and other
    /// type codes fall to default and throw.
    /// </summary>
    private static string Q(object value)
    {
        switch (Type.GetTypeCode(value.GetType()))
        {
            case TypeCode.Boolean:
                return (bool)value ? "TRUE" : "FALSE";

            case TypeCode.Char:
                // A char is quoted as a one-character string, so A becomes "A".
                return Q(new string((char)value, 1));

            case TypeCode.DateTime:
                // The month-first pattern and its separators are fixed because the date literal is
                // read in US order, whatever the local culture.
                return FormattableString.Invariant($"#{(DateTime)value:MM/dd/yyyy HH:mm:ss}#");

            case TypeCode.Decimal:
                // The invariant culture keeps the decimal point, so 12.5 is never written as 12,5.
                return ((decimal)value).ToString(CultureInfo.InvariantCulture);

            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            case TypeCode.String:
                // Double quotes inside the text are doubled, so ab"c becomes "ab""c".
                return "\"" + ((string)value).Replace("\"", "\"\"") + "\"";

            default:
                throw new UnexpectedException();
        }
    }

}
