/*
 * Holds seller settings that can be read from JSON through the attributed constructor. The street
 * name is stored joined with the house number, so "Main" and "5" give "Main 5", and a blank house
 * number leaves only the trimmed street. A positive start number selects sequencing by org unit
 * and zero selects sequencing by terminal. The automatic fiscal operator is derived from the
 * institution name and the OIB.
 */
using System.Text.Json.Serialization;

namespace SYSARO.HzzoAgentLib.Data;

public readonly struct SellerProfile
{
	public readonly string			InstitutionCode;
	public readonly string			Oib;
	public readonly bool			VatExempt;
	public readonly string			VatExemptionReason = "";
	public readonly string			FisUnitCode;
	public readonly char		    InvoiceNumberPartSeparator;
	public readonly string          AccUnitcode;
	public readonly string          InstitutionName   = "";
	public readonly string          StreetName        = "";
	public readonly string          HouseNo           = "";
	public readonly string          PostCode          = "";
	public readonly string          City              = "";
	public readonly uint            InvoiceStartNumber;
	public readonly InvoicePartyContact? SellerContact  = null;
	/// <summary>
	/// A new value is built on each read; the FisOperator constructor throws when exactly one of
	/// the name and the OIB is blank.
	/// </summary>
	public FisOperator				AutomaticFisOperator => new FisOperator( InstitutionName, Oib );
	public InvoiceSequencingModes   InvoiceSequencingMode
										=> 0u < InvoiceStartNumber
												? InvoiceSequencingModes.ByOrgUnit
												: InvoiceSequencingModes.ByTerminal;


	[JsonConstructor]
	public SellerProfile ( string			institutionCode,
						   string			oib,
						   bool				vatExempt,
						   string			vatExemptionReason,
						   string			fisUnitCode,
						   string			institutionName,
						   string			streetName,
						   string			houseNo,
						   string			city,
						   string			postCode,
						   char			    invoiceNumberPartSeparator,
						   uint			    invoiceStartNumber,
						   InvoicePartyContact? sellerContact )
	{
		InstitutionCode				= institutionCode;
		Oib					        = oib;
		VatExempt			        = vatExempt;
		VatExemptionReason	        = vatExemptionReason;
		FisUnitCode			        = fisUnitCode;
		// AccUnitcode is set to null here, whatever the input.
		AccUnitcode			        = null;
		InstitutionName		  	    = institutionName;
		// Trim drops the joining space when either side is empty, so a street of "Main" and an
		// empty house number give "Main".
		StreetName			        = (streetName + " " + houseNo).Trim();
		HouseNo				        = houseNo;
		PostCode			        = postCode;
		City					    = city;
		InvoiceNumberPartSeparator  = invoiceNumberPartSeparator;
		InvoiceStartNumber          = invoiceStartNumber;
		SellerContact               = sellerContact;
	}
}
