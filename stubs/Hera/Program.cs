// Stand-in for Hera, the practice-management program whose data the agents read. It is not Hera:
// it only makes what the agents read of a Hera installation, in a folder given to it.
//
//   Hera DIR [--hera KEY]          makes DIR/registry (the registry values, as the registry stand-in
//                                  reads them; set REGISTRY_ROOT to it), DIR/data with the four
//                                  databases holding Hera's own tables and a few sample rows, and
//                                  DIR/export
//   Hera set DIR COLUMN=VALUE ...  sets the institution's values in FinBase's PRJ_POD, as Hera's
//                                  settings screen does (e.g. POD_SIFRA and FSK_START, which the
//                                  agents' installer adds)
//
// The databases are SQLite files, as the OLE DB stand-in reads them.
using Microsoft.Data.Sqlite;

if (args.Length >= 2 && args[0] == "set")
{
    using var db = Open(Path.Combine(args[1], "data", "FinBase.mdb"));
    foreach (var assignment in args.Skip(2))
    {
        var parts = assignment.Split('=', 2);
        var (column, value) = (parts[0], parts.ElementAtOrDefault(1) ?? "");
        var known = Query(db, "SELECT count(*) FROM pragma_table_info('PRJ_POD') WHERE name = $p0", column);
        if (known == 0)
        {
            Console.Error.WriteLine($"PRJ_POD has no column {column}.");
            return 1;
        }
        Execute(db, $"UPDATE PRJ_POD SET [{column}] = $p0", value == "" ? null : value);
    }
    return 0;
}
if (args.Length is not (1 or 3) || (args.Length == 3 && args[1] != "--hera"))
{
    Console.Error.WriteLine("Usage: Hera DIR [--hera KEY] | Hera set DIR COLUMN=VALUE ...");
    return 2;
}

var root = Path.GetFullPath(args[0]);
var verKey = args.Length == 3 ? args[2] : "01001";
var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
var export = Directory.CreateDirectory(Path.Combine(root, "export")).FullName;
var hera = Path.Combine(root, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "WOW6432Node", "SYSARO", "Hera", verKey);
WriteValue(Path.Combine(hera, "System", "Paths"), "PathData", data);
WriteValue(Path.Combine(hera, "System", "Paths"), "PathExport", export);
WriteValue(Path.Combine(hera, "Options", "Behaviour", "Invoice"), "InvoiceSeparator", "/");

using (var db = Create(Path.Combine(data, "FinBase.mdb")))
{
    Execute(db, """
        CREATE TABLE PRJ_POD ( POD_ID INTEGER NOT NULL PRIMARY KEY, POD_NAZIV TEXT(100), UST_OIB TEXT(11), UST_PDV_ACT SMALLINT,
          UST_PDV_TEXT TEXT(255), FSK_POSID TEXT(10), FSK_ULICA TEXT(100), FSK_KBROJ TEXT(10), FSK_BRPST TEXT(10), FSK_MJEST TEXT(50) )
        """);
    Execute(db, "INSERT INTO PRJ_POD VALUES ( 1, $p0, '12345678903', 1, $p1, 'DZ1', 'Ilica', '1', '10000', 'Zagreb' )",
        "Dom zdravlja Primjer", "Oslobođeno PDV-a prema čl. 39. st. 1. t. 2. Zakona o PDV-u");
}
MakeInvoiceDatabase(data, "PZZ_04", "PZZ", hasSecondTerminal: true, ("0100001", "1010101", "P1", "1", "2", "/"),
    ("1/P1/1", "2/P1/1", "2026-11-03", "150.00", "50.00", 1),
    ("3/P1/2", "4/P1/2", "2026-11-17", "200.00", "40.00", 6),
    ("5/P1/1", "6/P1/1", "2026-12-01", "120.00", "20.00", 1));
MakeInvoiceDatabase(data, "ZZRP_08", "PZZ", hasSecondTerminal: false, ("0100002", "1020101", "Z1", "3", null, "/"),
    ("1/Z1/3", "2/Z1/3", "2026-11-05", "90.00", "30.00", 1));
MakeInvoiceDatabase(data, "SKZZ_03", "SKZ", hasSecondTerminal: false, ("0100003", "2010101", "S1", "4", null, "-"),
    ("1-S1-4", "2-S1-4", "2026-11-10", "300.00", "100.00", 1));

Console.WriteLine($"Hera {verKey} je u {root}. Za agente: export REGISTRY_ROOT={Path.Combine(root, "registry")}");
return 0;

static void MakeInvoiceDatabase(string data, string name, string p, bool hasSecondTerminal,
    (string unit, string activity, string specUnit, string terminal, string? terminal2, string separator) pod,
    params (string ci, string si, string date, string total, string siAmount, int type)[] specs)
{
    using var db = Create(Path.Combine(data, name + ".mdb"));
    Execute(db, $"""
        CREATE TABLE {p}_POD ( POD_ID INTEGER NOT NULL PRIMARY KEY, {p}_SIFRA TEXT(9), {p}_DJEL TEXT(10), {p}_ZRN TEXT(34),
          RAC_OZN_POS TEXT(10), RAC_BRJ_NUR TEXT(5), {(hasSecondTerminal ? "RAC_BRJ_NUR_H TEXT(5), " : "")}RAC_ZRZ TEXT(1), HZZO_PU_NUMBER TEXT(3) )
        """);
    Execute(db, $"""
        CREATE TABLE {p}_PRM ( PRM_ID INTEGER NOT NULL PRIMARY KEY, {p}_BRZU TEXT(25), {p}_BRDO TEXT(25), {p}_DOBR DATETIME,
          {p}_UKIZ TEXT(15), {p}_INDO TEXT(15), {p}_TIP_RAC SMALLINT )
        """);
    Execute(db, $"INSERT INTO {p}_POD ( POD_ID, {p}_SIFRA, {p}_DJEL, {p}_ZRN, RAC_OZN_POS, RAC_BRJ_NUR, {(hasSecondTerminal ? "RAC_BRJ_NUR_H, " : "")}RAC_ZRZ, HZZO_PU_NUMBER ) "
        + $"VALUES ( 1, $p0, $p1, 'HR1210010051863000160', $p2, $p3, {(hasSecondTerminal ? "$p4, " : "")}$p5, '001' )",
        pod.unit, pod.activity, pod.specUnit, pod.terminal, pod.terminal2, pod.separator);
    foreach (var spec in specs)
        Execute(db, $"INSERT INTO {p}_PRM ( {p}_BRZU, {p}_BRDO, {p}_DOBR, {p}_UKIZ, {p}_INDO, {p}_TIP_RAC ) VALUES ( $p0, $p1, $p2, $p3, $p4, $p5 )",
            spec.ci, spec.si, spec.date + " 00:00:00", spec.total, spec.siAmount, spec.type);
}

static void WriteValue(string key, string name, string value)
{
    Directory.CreateDirectory(key);
    File.WriteAllText(Path.Combine(key, name), value);
}

static SqliteConnection Open(string path)
{
    var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
    db.Open();
    return db;
}

static SqliteConnection Create(string path)
{
    File.Delete(path);
    var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
    db.Open();
    return db;
}

static long Query(SqliteConnection db, string sql, params object?[] values) => (long)Command(db, sql, values).ExecuteScalar()!;

static void Execute(SqliteConnection db, string sql, params object?[] values) => Command(db, sql, values).ExecuteNonQuery();

static SqliteCommand Command(SqliteConnection db, string sql, object?[] values)
{
    var cmd = db.CreateCommand();
    cmd.CommandText = sql;
    for (int i = 0; i < values.Length; ++i)
        cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
    return cmd;
}
