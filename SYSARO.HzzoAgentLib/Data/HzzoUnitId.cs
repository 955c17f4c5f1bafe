/*
 * Identifies a unit by institution code and unit code, both of which the constructor requires to
 * be non-blank, though a default instance still has null codes. Comparer matches and hashes both
 * codes without regard to case, so it can key a dictionary where "ab" and "AB" are the same unit;
 * the overridden GetHashCode is case-sensitive.
 */
namespace SYSARO.HzzoAgentLib.Data;

public readonly struct HzzoUnitId
{
	public readonly string      InstCode;
	public readonly string      UnitCode;


	public HzzoUnitId ( string instCode, string unitCode )
	{
		if ( String.IsNullOrWhiteSpace( instCode ) )
			throw new ArgumentNullException( nameof( instCode ) );

		if ( String.IsNullOrWhiteSpace( unitCode ) )
			throw new ArgumentNullException( nameof( unitCode ) );

		InstCode = instCode;
		UnitCode = unitCode;
	}


	public static readonly IEqualityComparer<HzzoUnitId> Comparer = new EqualityComparer();

	public override int GetHashCode ()
	{
		// Throws NullReferenceException for a default instance, whose codes are null.
		return InstCode.GetHashCode() ^ UnitCode.GetHashCode();
	}


	private class EqualityComparer : IEqualityComparer<HzzoUnitId>
	{
		public bool Equals ( HzzoUnitId x, HzzoUnitId y )
		{
			var sameInst = ( x.InstCode == null && y.InstCode == null )
								|| StringComparer.OrdinalIgnoreCase.Compare( x.InstCode, y.InstCode ) == 0;

			var sameUnit = ( x.UnitCode == null && y.UnitCode == null )
								|| StringComparer.OrdinalIgnoreCase.Compare( x.UnitCode, y.UnitCode ) == 0;

			return sameInst && sameUnit;
		}

		public int GetHashCode ( HzzoUnitId obj )
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode( obj.InstCode ) ^ StringComparer.OrdinalIgnoreCase.GetHashCode( obj.UnitCode );
		}
	}
}
