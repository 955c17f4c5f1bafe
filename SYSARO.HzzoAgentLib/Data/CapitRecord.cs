/*
 * Holds one capitation entry as an immutable value. The entry starts as a temporary record, with
 * index zero and the source reference (0, 0). It is later promoted by copying it into a record
 * with a positive index and a valid source reference. A non-null invoice record index marks the
 * invoice as created. Two entries count as the same capitation when their control dates fall on
 * the same calendar day and their BT10 values match without regard to case.
 */
namespace SYSARO.HzzoAgentLib.Data;

public readonly struct CapitRecord
{
	public readonly int RecordIndex;
	public readonly InvoiceSourceRef InvoiceSourceRef;
	public readonly HzzoUnitId HzzoUnitId;
	public readonly string      BT10;
	public readonly string      BT23;
	public readonly DateTime   ControlDate;
	public readonly short	   Month;
	public readonly short	   Year;
	public readonly string      CalculationTypeCode;
	public readonly DateTime   CalculationDateFrom;
	public readonly DateTime   CalculationDateTo;
	public readonly string      MedicalActivityCode;
	public readonly decimal	   Amount;
	public readonly int?	       InvoiceRecordIndex;

	public bool IsInvoiceCreated => InvoiceRecordIndex.HasValue;	
	/// <summary>
	/// A zero index marks a record built by the short constructor and not yet given an index.
	/// </summary>
	public bool IsTemporaryRecord => RecordIndex == 0;	

	public CapitRecord ( int recordIndex,
							InvoiceSourceRef invoiceSourceRef,
							HzzoUnitId hzzoUnitId,
							string bt10,
							string bt23,
							DateTime controlDate,
							short month,
							short year,
							string calculationTypeCode,
							DateTime calculationDateFrom,
							DateTime calculationDateTo,
							string medicalActivityCode,
							decimal amount,
							int? invoiceRecordIndex )
	{
			RecordIndex	             = recordIndex;
			InvoiceSourceRef	 = invoiceSourceRef;
			HzzoUnitId = hzzoUnitId;
			BT10           = bt10;
			BT23           = bt23;
			ControlDate	 = controlDate;
			Month          = month;
			Year           = year;
			CalculationTypeCode	     = calculationTypeCode;
			CalculationDateFrom = calculationDateFrom;
			CalculationDateTo   = calculationDateTo;
			MedicalActivityCode = medicalActivityCode;
			Amount              = amount;
			InvoiceRecordIndex	 = invoiceRecordIndex;
	}


	/// <summary>
	/// Builds a temporary record with index 0 and source reference (0, 0), which
	/// InvoiceSourceRef.IsValid rejects.
	/// </summary>
	public CapitRecord ( HzzoUnitId hzzoUnitId,
							string bt10,
							string bt23,
							DateTime controlDate,
							short month,
							short year,
							string calculationTypeCode,
							DateTime calculationDateFrom,
							DateTime calculationDateTo,
							string medicalActivityCode,
							decimal amount,
							int? invoiceRecordIndex )
		: this( 0,
				new InvoiceSourceRef( 0, 0 ),
				hzzoUnitId,
				bt10,
				bt23,
				controlDate,
				month,
				year,
				calculationTypeCode,
				calculationDateFrom,
				calculationDateTo,
				medicalActivityCode,
				amount,
				invoiceRecordIndex )
	{}


	/// <summary>
	/// Promotes a temporary record: every field except the index and source reference is copied
	/// from temp. The checks below run after the chained constructor has assigned the fields, so a
	/// bad argument throws before any value is returned.
	/// </summary>
	public CapitRecord ( int recordIndex, InvoiceSourceRef invoiceSourceRef, CapitRecord temp )
		: this( recordIndex,
				invoiceSourceRef,
				temp.HzzoUnitId,
				temp.BT10,
				temp.BT23,
				temp.ControlDate,
				temp.Month,
				temp.Year,
				temp.CalculationTypeCode,
				temp.CalculationDateFrom,
				temp.CalculationDateTo,
				temp.MedicalActivityCode,
				temp.Amount,
				temp.InvoiceRecordIndex )
	{
		// For example, recordIndex 5 with source (2, 7) and a temp of index 0 succeeds, while
		// recordIndex 0, a source of (0, 3) or a temp whose index is 4 each throw.
		if ( recordIndex <= 0 )
			throw new ArgumentOutOfRangeException( nameof( recordIndex ) );
		
		if ( !invoiceSourceRef.IsValid )
			throw new ArgumentOutOfRangeException( nameof( invoiceSourceRef ) );

		if ( !temp.IsTemporaryRecord )
			throw new UnexpectedException();
	}


	/// <summary>
	/// Time of day is ignored, so entries dated 10:00 and 15:30 on the same day match, and BT10
	/// "ab1" equals "AB1".
	/// </summary>
	public bool ReferencesSameCapit ( CapitRecord other )
	{
		return this.ControlDate.Date == other.ControlDate.Date
				&& StringComparer.OrdinalIgnoreCase.Equals( this.BT10, other.BT10 );
	}
}
