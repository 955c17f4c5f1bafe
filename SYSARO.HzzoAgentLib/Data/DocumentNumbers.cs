/*
 * Represents a document number tied to the invoicing device that issued it, and the choice of
 * sequencing invoices per org unit or per terminal. ToString(char) writes number, unit code and
 * terminal joined by a separator, and TryParse splits that form back, building the device for
 * invoicing or for specs. Validity rests only on the device flags, so Nil and default instances
 * are invalid. Comparer matches number and unit code without regard to case and the terminal
 * exactly.
 */
using System.Collections;
using System.Globalization;

using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib.Data;

public enum InvoiceSequencingModes { ByOrgUnit, ByTerminal }


public readonly struct DocumentNumber
{
	public readonly string          Number;
	public readonly InvoicingDevice Device;

	public int NumberValue
	{
		get
		{
			// NumberStyles.None allows digits only, so "42" gives 42 while " 42", "+42" or "4,2"
			// throw DocumentNumberNotIntegerException, as does a null Number.
			var isNumerical = Int32.TryParse( Number, NumberStyles.None, 
														 CultureInfo.InvariantCulture, 
														 out int intValue );
			if ( !isNumerical )
				throw new DocumentNumberNotIntegerException( this );

			return intValue;
		}
	}

	/// <summary>
	/// Each public InvoicingDevice constructor sets exactly one of the two flags, so only Nil or a
	/// default device makes a number invalid.
	/// </summary>
	public bool Valid => Device.IsForInvoicing || Device.IsForSpecs;


	public DocumentNumber ( string number, InvoicingDevice device )
	{
		this.Number = number;
		this.Device = device;
	}

	public DocumentNumber ( int number, InvoicingDevice device )
	{
		// Zero and negatives are refused; 17 is stored as "17".
		if ( number <= 0 )
			throw new ArgumentException( nameof( number ) );

		this.Number = number.ToString( CultureInfo.InvariantCulture );
		this.Device = device;
	}


	public string ToString ( char separator )
	{
		// For example, number "17", unit "A1", terminal 3 and separator '/' give "17/A1/3".
		return Number + separator + Device.UnitCode + separator + Device.Terminal.ToString();
	}

	
	/// <summary>
	/// Reverses ToString(char): exactly three parts, each trimmed. Any other part count, a blank unit
	/// or a bad terminal yields Nil and false.
	/// </summary>
	public static bool TryParse ( bool isForInvoicing, string number, char sep, out DocumentNumber parsedNumber )
	{
		// Split keeps empty parts, so "17//3" still yields three parts and reaches the device
		// constructor with a blank unit.
		var parts = number.Split( sep );
		if ( 3 != parts.Length )
		{
			parsedNumber = Nil;
		}
		else
		{
			try
			{
				parsedNumber = new DocumentNumber( parts[ 0 ].Trim(),
																   new InvoicingDevice( parts[ 1 ].Trim(),
																						  parts[ 2 ].Trim(),
																						  isForInvoicing ) );
			}
			catch ( ArgumentException )
			{
				parsedNumber = Nil;
			}
		}
		// The result is the device-based flag, so a Nil result always reports false.
		return parsedNumber.Valid;
	}

	public static readonly DocumentNumber Nil = new DocumentNumber( "", InvoicingDevice.Nil );

	public static readonly IEqualityComparer<DocumentNumber> Comparer = new EqualityComparer();

	/// <summary>
	/// Hash is case-sensitive, as the default Equals; Comparer hashes without regard to case. This
	/// throws for Nil only if Number is null, which Nil avoids by using "".
	/// </summary>
	public override int GetHashCode ()
	{
		return Number.GetHashCode() ^ Device.GetHashCode();
	}


	private class EqualityComparer : IEqualityComparer<DocumentNumber>
	{
		public bool Equals ( DocumentNumber x, DocumentNumber y )
		{
			// A valid number never equals an invalid one, even when the text and device fields
			// match.
			if ( x.Valid != y.Valid )
				return false;

			// Number text is compared without regard to case, so "a17" matches "A17".
			var sameNumber = ( x.Number == null && y.Number == null )
								|| StringComparer.OrdinalIgnoreCase.Compare( x.Number, y.Number ) == 0;
			if ( !sameNumber )
				return false;

			return InvoicingDevice.Comparer.Equals( x.Device, y.Device );
		}

		public int GetHashCode ( DocumentNumber obj )
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode( obj.Number ) ^ InvoicingDevice.Comparer.GetHashCode( obj.Device );
		}
	}
}
