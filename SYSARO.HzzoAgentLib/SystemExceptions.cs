/*
 * Defines internal-error exceptions that record where they were raised, plus argument and state
 * errors for invoicing terminals, unit codes and document numbers. Callers that pass no arguments
 * get their own member, file and line filled in by the caller-info attributes. Message formats
 * that location after a Description that subclasses override.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SYSARO.HzzoAgentLib
{

// An implementational error. A client side exception is always a programming error, too.
// These are never expected to pend uncaught, so the internal information is safe to include.
public class UnexpectedException : Exception
{
	public UnexpectedException ([CallerMemberName] string memberName = "",
		[CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
	{
		MemberName = string.IsNullOrWhiteSpace(memberName) ? "nepoznata metoda" : memberName;
		SourceFilePath = string.IsNullOrWhiteSpace(sourceFilePath) ? "nepoznati modul" : sourceFilePath;
		SourceLineNumber = sourceLineNumber == 0 ? "nepoznata linija" : sourceLineNumber.ToString(CultureInfo.InvariantCulture);
	}
	
	/// <summary>
	/// Only the file name, without folder or extension, is shown, followed by the line and the
	/// member in parentheses.
	/// </summary>
	public override string Message
		=> $"{Description} {Path.GetFileNameWithoutExtension(SourceFilePath)} {SourceLineNumber} ({MemberName}).";

	protected virtual string Description => "Neočekivana pogreška";
	
	public readonly string MemberName;
	public readonly string SourceFilePath;
	public readonly string SourceLineNumber;
}

internal class OleDbUnexpectedException : UnexpectedException
{
	/// <summary>
	/// The constructor forwards its own caller info to the base, so the location recorded is the
	/// code that creates this exception, not this constructor.
	/// </summary>
	public OleDbUnexpectedException (string databaseName,
		[CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
		:base(memberName, sourceFilePath, sourceLineNumber)
	{
		DatabaseName = databaseName;
	}
	
	protected override string Description => $"Neočekivana pogreška operacije nad bazom podataka '{DatabaseName}'";
	
	public readonly string DatabaseName;
}

// ----- FORMATTER -----

internal class InvalidInvoicingTerminalNumber : ArgumentException
{
	public InvalidInvoicingTerminalNumber (ushort terminal, string paramName)
		:base($"Neipravan broj broj naplatnog uređaja: '{terminal}'.", paramName) {}

	public InvalidInvoicingTerminalNumber (string terminal, string paramName)
		:base($"Neipravan format broja naplatnog uređaja: '{terminal}'.", paramName) {}
}

internal class MissingInvoicingUnitCode : ArgumentException
{
	public MissingInvoicingUnitCode (string paramName)
		:base($"Oznaka poslovne jedinice, odn. poslovnog prostora nije zadana.", paramName) {}
}

// ----- DB DOCUMENT NUMBER ----

internal class DocumentNumberNotIntegerException : InvalidOperationException
{
	/// <summary>
	/// The message is built from the number's text together with the device's unit code and
	/// terminal.
	/// </summary>
	public DocumentNumberNotIntegerException(Data.DocumentNumber number)
		:base($"Broj dokumenta {number.Number} poslovnice {number.Device.UnitCode} i uređaja {number.Device.Terminal} nije cijeli broj .") {}
}
}
