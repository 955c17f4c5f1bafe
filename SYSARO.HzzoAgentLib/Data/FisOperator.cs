/*
 * Pairs an operator handle with an OIB. The constructor throws when exactly one of them is blank,
 * so a constructed operator has both or neither, and IsSpecified is true only when both are given.
 */
using System;

namespace SYSARO.HzzoAgentLib.Data;

public readonly struct FisOperator
{
	public readonly string Handle;
	public readonly string Oib;

	public bool IsSpecified => !String.IsNullOrWhiteSpace( Handle ) || !String.IsNullOrWhiteSpace( Oib );

	public FisOperator ( string moniker, string oib )
	{
		if ( String.IsNullOrWhiteSpace( moniker ) && !String.IsNullOrWhiteSpace( oib ) )
			throw new ArgumentNullException( nameof( moniker ) );

		if ( String.IsNullOrWhiteSpace( oib ) && !String.IsNullOrWhiteSpace( moniker ) )
			throw new ArgumentNullException( nameof( oib ) );

		this.Handle = moniker;
		this.Oib = oib;
	}
}
