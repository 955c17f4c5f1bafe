/*
 * Carries the data for recap exchanges: a request for a unit with a receipt-date range and a spec
 * number, the summary returned for it, and one recap record per document with status, amounts and
 * per-rate VAT lines. Recap records follow a two-step lifecycle: they are built as temporary
 * values with index zero and the reference (0, 0), then copied into records with a positive index
 * and a valid reference. Two records refer to the same spec when their document dates fall on the
 * same day and their BT10 values match without regard to case.
 */
using System;

namespace SYSARO.HzzoAgentLib.Data;

public readonly struct RecapRequest
{
	public readonly HzzoUnitId	HzzoUnitId;
	public readonly DateTime	DateReceivedFrom;
	public readonly DateTime	DateReceivedTo;
	public readonly string		SpecNumber;


	/// <summary>
	/// Stored as given; the two range ends are not checked against each other.
	/// </summary>
	public RecapRequest ( HzzoUnitId	hzzoUnitId,
						  DateTime		dateReceivedFrom,
						  DateTime		dateReceivedTo,
						  string		specNumber )
	{
		HzzoUnitId					= hzzoUnitId;
		DateReceivedFrom			= dateReceivedFrom;
		DateReceivedTo				= dateReceivedTo;
		SpecNumber					= specNumber;
	}
}


public readonly struct RecapResult
{
	public readonly int			ResponseCode;
	public readonly string		ResponseMessage;
	public readonly DateTime?	RequestedOn;
	public readonly string      HealthcareInstitutionCode;
	public readonly int			Recaps;

	public RecapResult ( int			responseCode, 
						 string			responseMessage, 
						 DateTime?		requestedOn, 
						 string			healthcareInstitutionCode,
						 int			recaps )
	{
		ResponseCode				= responseCode;
		ResponseMessage				= responseMessage;
		RequestedOn					= requestedOn;
		HealthcareInstitutionCode	= healthcareInstitutionCode;
		Recaps						= recaps;
	}
}


/// <summary>
/// Status codes are stored as character values, for example 'A' for Approved.
/// </summary>
public enum RecapStatus : ushort { InProgress = 'I', Approved = 'A', Returned = 'R', Unknown = 'U', Unexpected = 'X' }
/// <summary>
/// Numeric invoice type codes, where 0 marks a code that was not expected.
/// </summary>
public enum RecapInvoiceType : short { Unexpected = 0, Skz = 1, Pzz = 5 }


/// <summary>
/// Every value is nullable, so a missing amount or rate stays distinct from zero.
/// </summary>
public readonly struct VatRecap
{
	public readonly short?   VatRate;
	public readonly decimal? NetAmount;
	public readonly decimal? VatAmount;
	public readonly decimal? GrossAmount;

	public VatRecap ( short? vatRate, decimal? netAmount, decimal? vatAmount, decimal? grossAmount )
	{
		VatRate = vatRate;
		NetAmount = netAmount;
		VatAmount = vatAmount;
		GrossAmount = grossAmount;
	}   
}


public readonly struct RecapRecord
{
	public readonly int	RecordIndex;
	public readonly InvoiceSourceRef InvoiceSourceRef;
	public readonly RecapStatus      StatusCode;
	public readonly string BT10;
	public readonly RecapInvoiceType? InvoiceTypeCode;
	public readonly short?      InvoiceType;
	public readonly HzzoUnitId  HzzoUnitId;
	public readonly DateTime   DocumentDate;
	public readonly DateTime   DateReceived;
	public readonly string      BT23;
	public readonly string     Status;
	public readonly decimal?	Amount1;
	/// <summary>
	/// The array reference is kept as passed, so its elements can still change after construction
	/// even though the field cannot be reassigned.
	/// </summary>
	public readonly VatRecap[]		VatRecap;
	public readonly decimal?		GrossAmountAll;
	public readonly int			Errors;
	
	/// <summary>
	/// A zero index marks a record built by the short constructor and not yet given an index.
	/// </summary>
	public bool IsTemporaryRecord => RecordIndex == 0;

	public RecapRecord ( int									recordIndex,
						 InvoiceSourceRef invoiceSourceRef,
						 RecapStatus      statusCode,
						 string      bt10,
						 RecapInvoiceType? invoiceTypeCode,
						 short?      invoiceType,
						 HzzoUnitId  hzzoUnitId,
						 DateTime   documentDate,
						 DateTime   dateReceived,
						 string      bt23,
						 string     status,
						 decimal?	amount1, 
						 VatRecap[]		vatRecap, 
						 decimal?		grossAmountAll, 
						 int			errors )
	{
		this.RecordIndex					   = recordIndex;
		this.InvoiceSourceRef              = invoiceSourceRef;
		this.StatusCode                        = statusCode;
		this.BT10                            = bt10;
		this.InvoiceTypeCode               = invoiceTypeCode;
		this.InvoiceType                       = invoiceType;
		this.HzzoUnitId                      = hzzoUnitId;
		this.DocumentDate                  = documentDate;
		this.DateReceived                    = dateReceived;
		this.BT23				                  = bt23;
		this.Status			               = status;
		this.Amount1		                       = amount1;
		this.VatRecap					       = vatRecap;
		this.GrossAmountAll                       = grossAmountAll;
		this.Errors							   = errors;
	}


	/// <summary>
	/// Builds a temporary record with index 0 and source reference (0, 0).
	/// </summary>
	public RecapRecord ( RecapStatus     statusCode,
						 string     bt10,
						 RecapInvoiceType? invoiceTypeCode,
						 short?      invoiceType,
						 HzzoUnitId  hzzoUnitId,
						 DateTime   documentDate,
						 DateTime   dateReceived,
						 string     bt23,
						 string     status,
						 decimal?	amount1,
						 VatRecap[]	vatRecap,
						 decimal?	grossAmountAll,
						 int	    errors )
		: this( 0,
				new InvoiceSourceRef( 0, 0 ),
				statusCode,
				bt10,
				invoiceTypeCode,
				invoiceType,
				hzzoUnitId,
				documentDate,
				dateReceived,
				bt23,
				status,
				amount1,
				vatRecap,
				grossAmountAll,
				errors )
	{}


	/// <summary>
	/// Promotes a temporary record, copying every field except the index and source reference from
	/// temp. The checks run after the chained constructor has assigned the fields.
	/// </summary>
	public RecapRecord ( int recordIndex, InvoiceSourceRef invoiceSourceRef, RecapRecord temp )
	: this( recordIndex,
			invoiceSourceRef,
			temp.StatusCode,
			temp.BT10,
			temp.InvoiceTypeCode,
			temp.InvoiceType,
			temp.HzzoUnitId,
			temp.DocumentDate,
			temp.DateReceived,
			temp.BT23,
			temp.Status,
			temp.Amount1,
			temp.VatRecap,
			temp.GrossAmountAll,
			temp.Errors )
	{
		// For example, recordIndex 4 with source (1, 2) and a temp of index 0 succeeds, while
		// recordIndex -1, a source of (1, 0) or a temp whose index is 9 each throw.
		if ( recordIndex <= 0 )
			throw new ArgumentOutOfRangeException( nameof( recordIndex ) );

		if ( !invoiceSourceRef.IsValid )
			throw new ArgumentOutOfRangeException( nameof( invoiceSourceRef ) );

		if ( !temp.IsTemporaryRecord )
			throw new UnexpectedException();
	}


	/// <summary>
	/// Time of day is ignored, so documents dated 08:00 and 17:45 on the same day with BT10 "x9"
	/// and "X9" match.
	/// </summary>
	public bool ReferencesSameSpec ( RecapRecord other )
	{
		return this.DocumentDate.Date == other.DocumentDate.Date
				&& StringComparer.OrdinalIgnoreCase.Equals( this.BT10, other.BT10 );
	}
}
