/*
 * Declares the database layout for five tables as static descriptor fields and hands it to the
 * Schema base class through Actions. Each nested struct describes one table with a TABLE name, one
 * COUNTER, plain COLUMN entries and, in four of the five, UNIQUE keys built from those columns.
 * Actions wraps each Schema.Create call for a table and one of its members in a lambda, so no
 * statements are produced until the base class invokes the lambdas. Entries follow the declaration
 * order of the structs, with each table's counter first and its unique keys last.
 */
using System;
using System.Collections.Generic;

namespace SYSARO.HzzoSchema.Schemas;

/// <summary>
/// Derives from Schema and overrides only Actions. The whole layout sits in the static fields of
/// the nested structs, which are never instantiated here and serve only as containers for those
/// fields.
/// </summary>
internal class CommonInvoiceSchema:Schema
{
	/// <summary>
	/// Each get builds a new collection of lambdas, because this is an expression-bodied property,
	/// but Schema.Create runs only when a lambda is invoked. Every field declared in the structs
	/// below appears here exactly once, table by table and in declaration order, with that struct's
	/// Table as the first argument. A new column or key therefore needs both a field and a matching
	/// entry here, and a UNIQUE entry should stay after the columns it names.
	/// </summary>
	protected override IEnumerable<Func<IEnumerable<string>>> Actions => [
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.FIQ_INDEX),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.FIQ_REQ),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.FIQ_DTM),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.FIQ_DT_FROM),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.FIQ_DT_TO),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.FIQ_ERROR),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.InvoiceNumber),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.InvoiceType),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.ResponseCode),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.ResponseMessage),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.RequestedOn),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.HealthcareInstitutionCode),
		()=>Schema.Create(FIN_REQ.Table,FIN_REQ.Records),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.FIR_INDEX),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.FIR_STATUS),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.FIQ_INDEX),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.FIQ_ORDER),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.BT10),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.InvoiceType),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.UnitCode),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.DocumentDate),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.DateReceived),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.BT23),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.Status),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.Amount1),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatRate2),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.NetAmount2),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatAmount2),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.GrossAmount2),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatRate3),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.NetAmount3),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatAmount3),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.GrossAmount3),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatRate4),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.NetAmount4),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatAmount4),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.GrossAmount4),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatRate5),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.NetAmount5),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.VatAmount5),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.GrossAmount5),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.GrossAmountAll),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.Errors),
		()=>Schema.Create(FIN_RCP.Table,FIN_RCP.AK1),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.FIC_INDEX),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.FIQ_INDEX),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.FIQ_ORDER),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.UnitCode),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.BT10),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.BT23),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.ControlDate),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.CalculationMonth),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.CalculationYear),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.CalculationTypeCode),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.CalculationDateFrom),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.CalculationDateTo),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.MedicalActivityCode),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.Amount),
		()=>Schema.Create(FIN_CAP.Table,FIN_CAP.AK1),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_INDEX),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_DTM),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_INV_DTM),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_BUSPRM),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_INV_NUM),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_TERMNL),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_INV_LCK),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_INV_SEP),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSO_HANDLE),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_PAYER),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_SND_DTM),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_SND_ID),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.BT10),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.BT23),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.BT72),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_AMOUNT),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FSI_GROSS),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FIQ_INDEX),
		()=>Schema.Create(FSC_INV.Table, FSC_INV.FIQ_ORDER),
		()=>Schema.Create(FSC_INV.Table,FSC_INV.AK1),
		()=>Schema.Create(FSC_INV_CAP.Table,FSC_INV_CAP.FSC_INDEX),
		()=>Schema.Create(FSC_INV_CAP.Table,FSC_INV_CAP.BT10),
		()=>Schema.Create(FSC_INV_CAP.Table,FSC_INV_CAP.FSI_INDEX),
		()=>Schema.Create(FSC_INV_CAP.Table,FSC_INV_CAP.AK1),
		()=>Schema.Create(FSC_INV_CAP.Table,FSC_INV_CAP.AK2)
	];
	/// <summary>
	/// This is the only table in the file without a UNIQUE key. Its counter is named FIQ_INDEX, the
	/// same name that FIN_RCP, FIN_CAP and FSC_INV use for a plain int column, but this file
	/// declares no constraint between them.
	/// </summary>
	public readonly struct FIN_REQ {
		public static readonly Schema.TABLE Table = new("FIN_REQ");
		public static readonly Schema.COUNTER FIQ_INDEX = new(nameof(FIQ_INDEX));
		/// <summary>
		/// Char columns pass an explicit length of 1 through the same overload that string columns
		/// use for their maximum length.
		/// </summary>
		public static readonly Schema.COLUMN FIQ_REQ = new(nameof(FIQ_REQ),typeof(char),1,false);
		public static readonly Schema.COLUMN FIQ_DTM = new(nameof(FIQ_DTM),typeof(DateTime),false);
		public static readonly Schema.COLUMN FIQ_DT_FROM = new(nameof(FIQ_DT_FROM),typeof(DateTime),false);
		public static readonly Schema.COLUMN FIQ_DT_TO = new(nameof(FIQ_DT_TO),typeof(DateTime),false);
		/// <summary>
		/// Columns declared without the trailing boolean, like this one, use the COLUMN overload
		/// that takes no flag, so they differ from the columns that pass false.
		/// </summary>
		public static readonly Schema.COLUMN FIQ_ERROR = new(nameof(FIQ_ERROR),typeof(string),255);
		public static readonly Schema.COLUMN InvoiceNumber = new(nameof(InvoiceNumber),typeof(string),50);
		public static readonly Schema.COLUMN InvoiceType = new(nameof(InvoiceType),typeof(short));
		public static readonly Schema.COLUMN ResponseCode = new(nameof(ResponseCode),typeof(int));
		public static readonly Schema.COLUMN ResponseMessage = new(nameof(ResponseMessage),typeof(string),255);
		public static readonly Schema.COLUMN RequestedOn = new(nameof(RequestedOn),typeof(DateTime));
		/// <summary>
		/// Limited to 9 characters, unlike the 50-character code columns in the other tables.
		/// </summary>
		public static readonly Schema.COLUMN HealthcareInstitutionCode = new(nameof(HealthcareInstitutionCode),typeof(string),9,false);
		public static readonly Schema.COLUMN Records = new(nameof(Records),typeof(int),false);
	}
	/// <summary>
	/// Amount1 stands alone, followed by four groups numbered 2 to 5, each a short VatRate with
	/// decimal NetAmount, VatAmount and GrossAmount. Adding a sixth group means four new fields
	/// here and four Actions entries placed before GrossAmountAll, to keep the declaration order.
	/// </summary>
	public readonly struct FIN_RCP
	{
		public static readonly Schema.TABLE Table = new("FIN_RCP");
		public static readonly Schema.COUNTER FIR_INDEX = new(nameof(FIR_INDEX));
		public static readonly Schema.COLUMN FIR_STATUS = new(nameof(FIR_STATUS),typeof(char),1,false);
		public static readonly Schema.COLUMN FIQ_INDEX = new(nameof(FIQ_INDEX),typeof(int),false);
		public static readonly Schema.COLUMN FIQ_ORDER = new (nameof(FIQ_ORDER),typeof(int),false);
		public static readonly Schema.COLUMN BT10 = new(nameof(BT10),typeof(string),50,false);
		public static readonly Schema.COLUMN InvoiceType = new(nameof(InvoiceType),typeof(short));
		public static readonly Schema.COLUMN UnitCode = new(nameof(UnitCode),typeof(string),50,false);
		public static readonly Schema.COLUMN DocumentDate = new(nameof(DocumentDate), typeof(DateTime),false);
		public static readonly Schema.COLUMN DateReceived = new(nameof(DateReceived),typeof(DateTime),false);
		public static readonly Schema.COLUMN BT23 = new(nameof(BT23),typeof(string),100);
		public static readonly Schema.COLUMN Status = new(nameof(Status),typeof(string),20);
		public static readonly Schema.COLUMN Amount1 = new(nameof(Amount1),typeof(decimal));
		public static readonly Schema.COLUMN VatRate2 = new(nameof(VatRate2),typeof(short));
		public static readonly Schema.COLUMN NetAmount2 = new(nameof(NetAmount2),typeof(decimal));
		public static readonly Schema.COLUMN VatAmount2 = new(nameof(VatAmount2),typeof(decimal));
		public static readonly Schema.COLUMN GrossAmount2 = new(nameof(GrossAmount2),typeof(decimal));
		public static readonly Schema.COLUMN VatRate3 = new(nameof(VatRate3),typeof(short));
		public static readonly Schema.COLUMN NetAmount3 = new(nameof(NetAmount3),typeof(decimal));
		public static readonly Schema.COLUMN VatAmount3 = new(nameof(VatAmount3),typeof(decimal));
		public static readonly Schema.COLUMN GrossAmount3 = new(nameof(GrossAmount3),typeof(decimal));
		public static readonly Schema.COLUMN VatRate4 = new(nameof(VatRate4),typeof(short));
		public static readonly Schema.COLUMN NetAmount4 = new(nameof(NetAmount4),typeof(decimal));
		public static readonly Schema.COLUMN VatAmount4 = new(nameof(VatAmount4),typeof(decimal));
		public static readonly Schema.COLUMN GrossAmount4 = new(nameof(GrossAmount4),typeof(decimal));
		public static readonly Schema.COLUMN VatRate5 = new(nameof(VatRate5),typeof(short));
		public static readonly Schema.COLUMN NetAmount5 = new(nameof(NetAmount5),typeof(decimal));
		public static readonly Schema.COLUMN VatAmount5 = new(nameof(VatAmount5),typeof(decimal));
		public static readonly Schema.COLUMN GrossAmount5 = new(nameof(GrossAmount5),typeof(decimal));
		public static readonly Schema.COLUMN GrossAmountAll = new(nameof(GrossAmountAll),typeof(decimal));
		/// <summary>
		/// Errors is an int and passes false, while the monetary and VAT columns above it use the
		/// overload without the flag.
		/// </summary>
		public static readonly Schema.COLUMN Errors = new(nameof(Errors),typeof(int),false);
		/// <summary>
		/// Static field initializers run in textual order, so AK1 must stay below FIQ_INDEX and
		/// FIQ_ORDER. If moved above them, it would receive their still-unassigned default values.
		/// The leading 1 matches the AK1 suffix of the field name.
		/// </summary>
		public static readonly Schema.UNIQUE AK1 = new(1,FIQ_INDEX,FIQ_ORDER);
	}
	/// <summary>
	/// Uses the same FIQ_INDEX/FIQ_ORDER pair and the same two-column AK1 key as FIN_RCP. Unlike
	/// FIN_RCP, every COLUMN in this struct passes the trailing false argument.
	/// </summary>
	public readonly struct FIN_CAP
	{
		public static readonly Schema.TABLE Table = new("FIN_CAP");
		public static readonly Schema.COUNTER FIC_INDEX = new (nameof(FIC_INDEX));
		public static readonly Schema.COLUMN FIQ_INDEX = new(nameof(FIQ_INDEX),typeof(int),false);
		public static readonly Schema.COLUMN FIQ_ORDER = new(nameof(FIQ_ORDER),typeof(int),false);
		public static readonly Schema.COLUMN UnitCode = new(nameof(UnitCode),typeof(string),50,false);
		public static readonly Schema.COLUMN BT10 = new (nameof(BT10), typeof(string), 50, false);
		public static readonly Schema.COLUMN BT23 = new (nameof(BT23), typeof(string), 100, false);
		public static readonly Schema.COLUMN ControlDate = new(nameof(ControlDate),typeof(DateTime),false);
		/// <summary>
		/// Month and year are stored as separate short columns, alongside the full
		/// CalculationDateFrom and CalculationDateTo range below them.
		/// </summary>
		public static readonly Schema.COLUMN CalculationMonth = new(nameof(CalculationMonth),typeof(short),false);
		public static readonly Schema.COLUMN CalculationYear = new(nameof(CalculationYear), typeof(short), false);
		public static readonly Schema.COLUMN CalculationTypeCode = new(nameof(CalculationTypeCode),typeof(string),10,false);
		public static readonly Schema.COLUMN CalculationDateFrom = new(nameof(CalculationDateFrom),typeof(DateTime),false);
		public static readonly Schema.COLUMN CalculationDateTo = new(nameof(CalculationDateTo),typeof(DateTime),false);
		public static readonly Schema.COLUMN MedicalActivityCode = new(nameof(MedicalActivityCode),typeof(string),10,false);
		public static readonly Schema.COLUMN Amount = new(nameof(Amount), typeof(decimal), false);
		/// <summary>
		/// As in FIN_RCP, this key must stay below the two columns it references, or static
		/// initialization would hand it their default values.
		/// </summary>
		public static readonly Schema.UNIQUE AK1 = new(1,FIQ_INDEX, FIQ_ORDER);
	}
	/// <summary>
	/// Its counter is named FSI_INDEX, which FSC_INV_CAP reuses as a plain int column. It also
	/// carries the same FIQ_INDEX/FIQ_ORDER pair and AK1 key as FIN_RCP and FIN_CAP.
	/// </summary>
	public readonly struct FSC_INV
	{
		public static readonly Schema.TABLE Table = new("FSC_INV");
		public static readonly Schema.COUNTER FSI_INDEX = new(nameof(FSI_INDEX));
		public static readonly Schema.COLUMN FSI_DTM = new(nameof(FSI_DTM), typeof(DateTime), false);
		public static readonly Schema.COLUMN FSI_INV_DTM = new(nameof(FSI_INV_DTM), typeof(DateTime), false);
		public static readonly Schema.COLUMN FSI_BUSPRM = new(nameof(FSI_BUSPRM), typeof(string), 10, false);
		public static readonly Schema.COLUMN FSI_INV_NUM = new(nameof(FSI_INV_NUM), typeof(int), false);
		public static readonly Schema.COLUMN FSI_TERMNL = new(nameof(FSI_TERMNL), typeof(short), false);
		public static readonly Schema.COLUMN FSI_INV_LCK = new(nameof(FSI_INV_LCK), typeof(bool), false);
		public static readonly Schema.COLUMN FSI_INV_SEP = new(nameof(FSI_INV_SEP), typeof(char), 1, false);
		/// <summary>
		/// FSO_HANDLE, FSI_SND_DTM and FSI_SND_ID are the only members of this struct declared
		/// without the trailing false argument.
		/// </summary>
		public static readonly Schema.COLUMN FSO_HANDLE = new (nameof(FSO_HANDLE), typeof(string), 15);
		public static readonly Schema.COLUMN FSI_PAYER = new (nameof(FSI_PAYER), typeof(char), 1, false);
		public static readonly Schema.COLUMN FSI_SND_DTM = new(nameof(FSI_SND_DTM), typeof(DateTime));
		public static readonly Schema.COLUMN FSI_SND_ID = new (nameof(FSI_SND_ID), typeof(string), 25);
		public static readonly Schema.COLUMN BT10 = new(nameof(BT10), typeof(string), 50, false);
		public static readonly Schema.COLUMN BT23 = new(nameof(BT23), typeof(string), 100, false);
		public static readonly Schema.COLUMN BT72 = new(nameof(BT72), typeof(DateTime), false);
		public static readonly Schema.COLUMN FSI_AMOUNT = new(nameof(FSI_AMOUNT), typeof(decimal), false);
		public static readonly Schema.COLUMN FSI_GROSS = new(nameof(FSI_GROSS), typeof(decimal), false);
		public static readonly Schema.COLUMN FIQ_INDEX = new(nameof(FIQ_INDEX), typeof(int), false);
		public static readonly Schema.COLUMN FIQ_ORDER = new(nameof(FIQ_ORDER), typeof(int), false);
		/// <summary>
		/// Declared last so that FIQ_INDEX and FIQ_ORDER are already initialized when this key's
		/// constructor reads them.
		/// </summary>
		public static readonly Schema.UNIQUE AK1 = new(1,FIQ_INDEX,FIQ_ORDER);
	}
	/// <summary>
	/// Holds two single-column keys instead of one two-column key, so BT10 and FSI_INDEX are each
	/// keyed on their own rather than as a pair. The first constructor argument, 1 or 2, matches
	/// the AK1 and AK2 field names.
	/// </summary>
	public readonly struct FSC_INV_CAP
	{
		public static readonly Schema.TABLE Table = new("FSC_INV_CAP");
		public static readonly Schema.COUNTER FSC_INDEX = new(nameof(FSC_INDEX));
		public static readonly Schema.COLUMN BT10 = new(nameof(BT10), typeof(string), 50, false);
		public static readonly Schema.COLUMN FSI_INDEX = new(nameof(FSI_INDEX), typeof(int), false);
		/// <summary>
		/// Both keys depend on initialization order: each must stay below the column it names, and
		/// their Actions entries must keep AK1 before AK2.
		/// </summary>
		public static readonly Schema.UNIQUE AK1 = new(1,BT10);
		public static readonly Schema.UNIQUE AK2 = new(2, FSI_INDEX);
	}
}
