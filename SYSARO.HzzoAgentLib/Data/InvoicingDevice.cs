/*
 * Describes the unit and terminal that issue document numbers, together with party contact data
 * and payer codes. A device is built either for invoicing or for specs, and the public
 * constructors set exactly one of the two flags; the private constructor, used for Nil, clears
 * both. Terminal numbers must be non-zero, and the string form must be plain digits without a
 * leading zero. Comparer matches the unit code without regard to case and the terminal exactly.
 */
using System.Collections;
using System.Globalization;

using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib.Data;

public readonly struct InvoicePartyContact
{
	public readonly string Name;
	public readonly string Phone;
	public readonly string EMail;

	[System.Text.Json.Serialization.JsonConstructor]
	public InvoicePartyContact ( string name = null, string phone = null, string email = null )
	{
		// Blank values are stored as null, so empty and missing contact details look the same.
		this.Name  = String.IsNullOrWhiteSpace( name ) ? null : name;
		this.Phone = String.IsNullOrWhiteSpace( phone ) ? null : phone;
		this.EMail = String.IsNullOrWhiteSpace( email ) ? null : email;
	} 
}


public enum PayerCode : ushort { HealthInsuranceFund = 'H', MinistryOfHealth = 'M', CapitationCobis = 'C' }


public readonly struct InvoicingDevice
{
	public readonly string   UnitCode;
	public readonly ushort   Terminal;
	public readonly bool	 IsForInvoicing;
	public readonly bool    IsForSpecs;


	public InvoicingDevice ( string unitCode, ushort terminal, bool isForInvoicing )
	{
		if ( String.IsNullOrWhiteSpace( unitCode ) )
			throw new MissingInvoicingUnitCode( nameof( unitCode ) );

		if ( terminal == 0 )
			throw new InvalidInvoicingTerminalNumber( terminal, nameof( terminal ) );

		this.UnitCode			  = unitCode;
		this.Terminal			  = terminal;
		this.IsForInvoicing = isForInvoicing;
		this.IsForSpecs	    = !isForInvoicing;
	}


	public InvoicingDevice ( string unitCode, string terminal, bool isForInvoicing )
	{
		if ( String.IsNullOrWhiteSpace( unitCode ) )
			throw new MissingInvoicingUnitCode( nameof( unitCode ) );

		// A leading zero is rejected before parsing, so "07" and "0" throw while "7" passes; an
		// empty string skips this check and then fails the parse. A null terminal throws
		// NullReferenceException at the Length check.
		if ( 0 < terminal.Length && '0' == terminal[ 0 ] )
			throw new InvalidInvoicingTerminalNumber( terminal, nameof( terminal ) );

		// NumberStyles.None rejects signs and whitespace, and values above 65535 do not fit a
		// ushort and fail the parse.
		var isNumber = UInt16.TryParse( terminal, NumberStyles.None, CultureInfo.InvariantCulture, out var number );
		if ( !isNumber )
			throw new InvalidInvoicingTerminalNumber( terminal, nameof( terminal ) );

		if ( number == 0 )
			throw new InvalidInvoicingTerminalNumber( terminal, nameof( terminal ) );


		this.UnitCode			  = unitCode;
		this.Terminal			  = number;
		this.IsForInvoicing = isForInvoicing;
		this.IsForSpecs	    = !isForInvoicing;
	}


	private InvoicingDevice ( string unitCode, ushort terminal )
	{
		UnitCode = unitCode;
		Terminal = terminal;
		IsForInvoicing = false;
		IsForSpecs = false;
	}


	/// <summary>
	/// Nil has an empty unit code and terminal 0, values the public constructors refuse, and both
	/// flags false.
	/// </summary>
	public static readonly InvoicingDevice Nil = new InvoicingDevice( "", 0 );

	public static readonly IEqualityComparer<InvoicingDevice> Comparer = new EqualityComparer();

	public override int GetHashCode ()
	{
		// Hash is case-sensitive, as the default Equals; Comparer hashes without regard to case.
		// This throws for a default instance because UnitCode is null.
		return UnitCode.GetHashCode() ^ Terminal.GetHashCode();
	}


	private class EqualityComparer : IEqualityComparer<InvoicingDevice>
	{
		public bool Equals ( InvoicingDevice x, InvoicingDevice y )
		{
			var sameUnit = ( x.UnitCode == null && y.UnitCode == null )
								|| StringComparer.OrdinalIgnoreCase.Compare( x.UnitCode, y.UnitCode ) == 0;

			return sameUnit && x.Terminal == y.Terminal;
		}

		public int GetHashCode ( InvoicingDevice obj )
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode( obj.UnitCode ) ^ obj.Terminal.GetHashCode();
		}
	}
}
