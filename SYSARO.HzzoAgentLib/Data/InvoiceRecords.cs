/*
 * Defines the records behind an invoice: a source reference naming a request and a record number,
 * a recap of amounts from the document, and the invoice record itself. An invoice record starts as
 * a draft with index zero and is copied into a record carrying a given index through the promoting
 * constructor, which rejects a source that is not a draft.
 */
using System;

namespace SYSARO.HzzoAgentLib.Data;

public readonly struct InvoiceSourceRef
{
	public readonly int RequestIndex;
	public readonly int RecordNo;


	public InvoiceSourceRef ( int requestIndex, int recordNo )
	{
		this.RequestIndex	= requestIndex;
		this.RecordNo		= recordNo;
	}

	/// <summary>
	/// Both parts must be positive, so the (0, 0) reference carried by temporary records is invalid
	/// and (3, 1) is valid.
	/// </summary>
	public bool IsValid => 0 < RequestIndex && 0 < RecordNo;
}


public readonly struct InvoiceRecap
{
	public readonly string      BT10;
	public readonly string      BT23;
	public readonly DateTime	BT72;
	public readonly decimal     Amount;
	public readonly decimal     GrossAmount;

	public InvoiceRecap ( string bt10, string bt23, DateTime bt72, decimal amount, decimal grossAmount )
	{
		BT10        = bt10;
		BT23        = bt23;
		BT72		= bt72;
		Amount      = amount;
		GrossAmount = grossAmount;
	}
}


public readonly struct InvoiceRecord
{
	public readonly int				RecordIndex;
	public readonly DateTime		InvoiceDateTime;
	public readonly DocumentNumber	InvoiceNumber;
	public readonly char			InvoiceNumberPartSeparator;
	public readonly string			FisOperatorHandle;
	public readonly PayerCode       PayerCode;
	public readonly InvoiceRecap	InvoiceRecap;
	public readonly InvoiceSourceRef SourceRef;

	public bool IsTemporaryRecord => RecordIndex == 0;

	/// <summary>
	/// Builds the printed form, for example "17/A1/3" when the separator is '/'.
	/// </summary>
	public string InvoiceNumberString
		=> InvoiceNumber.ToString( InvoiceNumberPartSeparator );


	public InvoiceRecord ( int				recordIndex,
							DateTime		invoiceDateTime,
							DocumentNumber	invoiceNumber,
							char			invoiceNumberPartSeparator,
							string			fisOperatorHandle,
							PayerCode       payerCode,
							InvoiceRecap	invoiceRecap,
							InvoiceSourceRef sourceRef )
	{
		RecordIndex				   = recordIndex;
		InvoiceDateTime		   = invoiceDateTime;
		InvoiceNumber				   = invoiceNumber;
		InvoiceNumberPartSeparator  = invoiceNumberPartSeparator;
		FisOperatorHandle			   = fisOperatorHandle;
		PayerCode					   = payerCode;
		InvoiceRecap				   = invoiceRecap;
		SourceRef                      = sourceRef;
	}


	/// <summary>
	/// Builds a draft with index 0; the source reference is passed in and kept rather than set to
	/// (0, 0).
	/// </summary>
	public InvoiceRecord ( DateTime invoiceDateTime,
						   DocumentNumber invoiceNumber,
						   char invoiceNumberPartSeparator,
						   string fisOperatorHandle,
						   PayerCode       payerCode,
						   InvoiceRecap invoiceRecap,
						   InvoiceSourceRef sourceRef )
		: this( 0,
				invoiceDateTime,
				invoiceNumber,
				invoiceNumberPartSeparator,
				fisOperatorHandle,
				payerCode,
				invoiceRecap,
				sourceRef )
	{}


	/// <summary>
	/// Only the draft's zero index is checked here; recordIndex and SourceRef are taken as given.
	/// </summary>
	public InvoiceRecord ( int recordIndex, InvoiceRecord draft )
		: this( recordIndex,
				draft.InvoiceDateTime,
				draft.InvoiceNumber,
				draft.InvoiceNumberPartSeparator,
				draft.FisOperatorHandle,
				draft.PayerCode,
				draft.InvoiceRecap,
				draft.SourceRef )
	{
		if ( !draft.IsTemporaryRecord )
			throw new UnexpectedException();
	}
}
