namespace SYSARO.HzzoSchema.Schemas;

/// <summary>
/// The base of the installed schemas. A schema lists its steps in Actions; each step gives the DDL
/// statements that SqlBuilder makes for one table element, and InstallScript is all of them in
/// order.
/// </summary>
internal abstract class Schema
{
    protected abstract IEnumerable<Func<IEnumerable<string>>> Actions { get; }

    public IEnumerable<string> InstallScript => Actions.SelectMany(action => action());

    public static IEnumerable<string> Create(TABLE table, COUNTER counter)
        => [SqlBuilder.CreateTable(table.Name, counter.Name)];

    public static IEnumerable<string> Create(TABLE table, COLUMN column)
        => [SqlBuilder.AddColumn(table.Name, column.Name, column.Type, column.Size, column.Nullable)];

    public static IEnumerable<string> Create(TABLE table, INDEX index)
        => [SqlBuilder.AddIndex(table.Name, index.Number, index.Unique, index.IgnoreNull, index.Columns.Select(c => c.Name))];

    public static IEnumerable<string> Create(TABLE table, UNIQUE key)
        => [SqlBuilder.AddAltKey(table.Name, key.Number, key.Columns.Select(c => c.Name))];

    /// <summary>
    /// One INSERT statement per row; each row's values are in the order of the columns.
    /// </summary>
    public static IEnumerable<string> Insert(TABLE table, COLUMN[] columns, IEnumerable<IEnumerable<object>> rows)
        => rows.Select(row => SqlBuilder.InsertRow(table.Name, columns.Select(c => c.Name), row));

    public readonly struct TABLE
    {
        public readonly string Name;

        public TABLE(string name) => Name = name;
    }

    public readonly struct COUNTER
    {
        public readonly string Name;

        public COUNTER(string name) => Name = name;
    }

    /// <summary>
    /// Size is the length of a text or character column; 0 makes a string column MEMO.
    /// </summary>
    public readonly struct COLUMN
    {
        public readonly string Name;
        public readonly Type Type;
        public readonly ushort Size;
        public readonly bool Nullable;

        public COLUMN(string name, Type type, ushort size = 0, bool nullable = true)
        {
            Name = name;
            Type = type;
            Size = size;
            Nullable = nullable;
        }

        public COLUMN(string name, Type type, bool nullable) : this(name, type, 0, nullable)
        {
        }
    }

    public readonly struct INDEX
    {
        public readonly ushort Number;
        public readonly bool Unique;
        public readonly bool IgnoreNull;
        public readonly COLUMN[] Columns;

        public INDEX(ushort number, bool unique, bool ignoreNull, params COLUMN[] columns)
        {
            Number = number;
            Unique = unique;
            IgnoreNull = ignoreNull;
            Columns = columns;
        }
    }

    public readonly struct UNIQUE
    {
        public readonly ushort Number;
        public readonly COLUMN[] Columns;

        public UNIQUE(ushort number, params COLUMN[] columns)
        {
            Number = number;
            Columns = columns;
        }
    }
}
