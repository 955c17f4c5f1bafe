/*
 * Describes an administrative database schema both as data and as a list of deferred steps. The
 * nested structs name three tables with their counters, columns, an index and a unique key.
 * Actions turns these into lambdas, and each lambda yields strings from the inherited Create and
 * Insert helpers. The last step fills FSC_BUY with one row for each buyer profile given to the
 * constructor, and ToRowValues lines each profile up with a fixed column list.
 */
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoSchema.Schemas;

internal sealed class Admin : Schema
{
    /// <summary>
    /// The array is kept as passed and is read only when the insert lambda runs. An empty array
    /// gives zero rows, and a null one makes Select throw at that point.
    /// </summary>
    public Admin(BuyerProfile[] knownPayers)
    {
        payers = knownPayers;
    }

    private readonly BuyerProfile[] payers;

    /// <summary>
    /// Each table's counter, if any, and its columns come before the index or unique key that names
    /// them, and the FSC_BUY columns and AK1 come before the insert. The insert names eight
    /// columns. FSB_BT45, FSB_BT51, FSB_BT163 and FSB_BT54 are left out and are all declared
    /// nullable, while every non-nullable FSC_BUY column is in the list.
    /// </summary>
    protected override IEnumerable<Func<IEnumerable<string>>> Actions => 
    [
        () => Create(PRJ_POD.Table, PRJ_POD.FSK_START),
        () => Create(PRJ_POD.Table, PRJ_POD.POD_SIFRA),

        () => Create(FSC_NUM.Table, FSC_NUM.FSN_INDEX),
        () => Create(FSC_NUM.Table, FSC_NUM.FSN_DTM),
        () => Create(FSC_NUM.Table, FSC_NUM.FSN_YEAR),
        () => Create(FSC_NUM.Table, FSC_NUM.FSK_POSID),
        () => Create(FSC_NUM.Table, FSC_NUM.FSN_NUM),
        () => Create(FSC_NUM.Table, FSC_NUM.FSN_TRMNL),
        () => Create(FSC_NUM.Table, FSC_NUM.FSN_SEP),
        () => Create(FSC_NUM.Table, FSC_NUM.IX1),

        () => Create(FSC_BUY.Table, FSC_BUY.FSB_INDEX),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_PAYER),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_ID),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT44),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT45),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT50),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT50_A),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT51),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT163),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT52),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT53),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT54),
        () => Create(FSC_BUY.Table, FSC_BUY.FSB_BT55),
        () => Create(FSC_BUY.Table, FSC_BUY.AK1),
        () => Insert(FSC_BUY.Table,
                     [
                        FSC_BUY.FSB_PAYER,
                        FSC_BUY.FSB_ID,
                        FSC_BUY.FSB_BT44,
                        FSC_BUY.FSB_BT50,
                        FSC_BUY.FSB_BT50_A,
                        FSC_BUY.FSB_BT52,
                        FSC_BUY.FSB_BT53,
                        FSC_BUY.FSB_BT55
                     ],
                     payers.Select(payer => ToRowValues(payer)))
    ];

    /// <summary>
    /// Returns eight values in the same order as the insert's column list, so fields map by
    /// position: PayerCode to FSB_PAYER, Oib to FSB_ID, BuyerName to FSB_BT44, StreetName to
    /// FSB_BT50, HouseNumber to FSB_BT50_A, City to FSB_BT52, PostCode to FSB_BT53 and CountryCode
    /// to FSB_BT55. Reordering either list alone puts data in the wrong columns.
    /// </summary>
    private static IEnumerable<object> ToRowValues(BuyerProfile buyer)
    {
        // PayerCode is cast to char to match the one-character FSB_PAYER column.
        return
        [
            (char)buyer.PayerCode,
            buyer.Oib,
            buyer.BuyerName,
            buyer.StreetName,
            buyer.HouseNumber,
            buyer.City,
            buyer.PostCode,
            buyer.CountryCode
        ];
    }

    /// <summary>
    /// PRJ_POD declares no COUNTER here, so Actions only creates its two columns.
    /// </summary>
    public readonly struct PRJ_POD
    {
        public static readonly TABLE Table = new("PRJ_POD");
        public static readonly COLUMN FSK_START = new("FSK_START", typeof(int), 0, true);
        public static readonly COLUMN POD_SIFRA = new("POD_SIFRA", typeof(string), 9, true);
    }

    public readonly struct FSC_NUM
    {
        public static readonly TABLE Table = new("FSC_NUM");
        public static readonly COUNTER FSN_INDEX = new("FSN_INDEX");
        public static readonly COLUMN FSN_DTM = new("FSN_DTM", typeof(DateTime), 0, false);
        public static readonly COLUMN FSN_YEAR = new("FSN_YEAR", typeof(short), 0, false);
        public static readonly COLUMN FSK_POSID = new("FSK_POSID", typeof(string), 10, false);
        public static readonly COLUMN FSN_NUM = new("FSN_NUM", typeof(int), 0, false);
        public static readonly COLUMN FSN_TRMNL = new("FSN_TRMNL", typeof(short), 0, false);
        public static readonly COLUMN FSN_SEP = new("FSN_SEP", typeof(char), 1, false);
        public static readonly INDEX IX1 = new(1, true, false, [FSN_YEAR, FSK_POSID, FSN_NUM]);
    }
    
    public readonly struct FSC_BUY
    {
        public static readonly TABLE Table = new("FSC_BUY");
        public static readonly COUNTER FSB_INDEX = new("FSB_INDEX");
        public static readonly COLUMN FSB_PAYER = new("FSB_PAYER", typeof(char), 1, false);
        public static readonly COLUMN FSB_ID = new("FSB_ID", typeof(string), 25, false);
        public static readonly COLUMN FSB_BT44 = new("FSB_BT44", typeof(string), 100, false);
        public static readonly COLUMN FSB_BT45 = new("FSB_BT45", typeof(string), 50, true);
        public static readonly COLUMN FSB_BT50 = new("FSB_BT50", typeof(string), 100, false);
        public static readonly COLUMN FSB_BT50_A = new("FSB_BT50_A", typeof(string), 10, true);
        public static readonly COLUMN FSB_BT51 = new("FSB_BT51", typeof(string), 100, true);
        public static readonly COLUMN FSB_BT163 = new("FSB_BT163", typeof(string), 100, true);
        public static readonly COLUMN FSB_BT52 = new("FSB_BT52", typeof(string), 50, false);
        public static readonly COLUMN FSB_BT53 = new("FSB_BT53", typeof(string), 50, false);
        public static readonly COLUMN FSB_BT54 = new("FSB_BT54", typeof(string), 100, true);
        public static readonly COLUMN FSB_BT55 = new("FSB_BT55", typeof(string), 2, false);
        /// <summary>
        /// AK1 makes the FSB_PAYER and FSB_ID pair unique, so two known payers sharing both values
        /// cannot both be inserted.
        /// </summary>
        public static readonly UNIQUE AK1 = new(1, [FSB_PAYER, FSB_ID]);
    }
}
