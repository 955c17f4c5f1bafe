namespace SYSARO.HzzoSchema.Schemas;

/// <summary>
/// The PZZ_04 database: the common invoice tables, and in the spec table the references to the
/// invoices of the basic (FSI_INDEX) and supplemental (FSI_INDEX_DO) insurance. They are nullable,
/// since the spec rows are already there.
/// </summary>
internal class PzzSchema : CommonInvoiceSchema
{
	protected override IEnumerable<Func<IEnumerable<string>>> Actions => [
		.. base.Actions,
		()=>Schema.Create(PZZ_PRM.Table, PZZ_PRM.FSI_INDEX),
		()=>Schema.Create(PZZ_PRM.Table, PZZ_PRM.FSI_INDEX_DO)
	];

	public readonly struct PZZ_PRM
	{
		public static readonly Schema.TABLE Table = new("PZZ_PRM");
		public static readonly Schema.COLUMN FSI_INDEX = new(nameof(FSI_INDEX), typeof(int));
		public static readonly Schema.COLUMN FSI_INDEX_DO = new(nameof(FSI_INDEX_DO), typeof(int));
	}
}

/// <summary>
/// The ZZRP_08 database keeps its specs in a PZZ_PRM table too.
/// </summary>
internal class ZzrSchema : PzzSchema
{
}

/// <summary>
/// The SKZZ_03 database: as PZZ_04, with the spec table SKZ_PRM.
/// </summary>
internal class SkzSchema : CommonInvoiceSchema
{
	protected override IEnumerable<Func<IEnumerable<string>>> Actions => [
		.. base.Actions,
		()=>Schema.Create(SKZ_PRM.Table, SKZ_PRM.FSI_INDEX),
		()=>Schema.Create(SKZ_PRM.Table, SKZ_PRM.FSI_INDEX_DO)
	];

	public readonly struct SKZ_PRM
	{
		public static readonly Schema.TABLE Table = new("SKZ_PRM");
		public static readonly Schema.COLUMN FSI_INDEX = new(nameof(FSI_INDEX), typeof(int));
		public static readonly Schema.COLUMN FSI_INDEX_DO = new(nameof(FSI_INDEX_DO), typeof(int));
	}
}
