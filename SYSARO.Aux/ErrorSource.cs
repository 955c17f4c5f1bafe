/*
 * Records where an error was raised: the assembly name comes from an AssemblyName or a type, and
 * the file, member and line from the caller. It derives from Exception so it can be attached as an
 * inner exception; Message formats the location and Source returns the assembly name.
 * SourceWin32Exception wraps the last P/Invoke error in a Win32Exception carrying such a source.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SYSARO.Aux;

public class ErrorSource : Exception
{
    public readonly string AssemblyName = default!;
    public readonly string FileName = default!;
    public readonly int LineNumber;
    public readonly string MemberName = default!;

    public ErrorSource(AssemblyName assemblyName, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        AssemblyName = assemblyName.Name ?? string.Empty;
        // Only the bare file name is kept, e.g. "/src/Reader.cs" becomes "Reader".
        FileName = Path.GetFileNameWithoutExtension(filePath);
        LineNumber = lineNumber;
        MemberName = memberName;
    }

    public ErrorSource(Type type, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        : this(type.Assembly.GetName(), filePath, memberName, lineNumber)
    {
    }

    public override string Message => $"{FileName} ({LineNumber}), {MemberName}";

    public override string Source 
    { 
        get => AssemblyName; 
        set => throw new NotImplementedException(); 
    }

    public static Win32Exception SourceWin32Exception(AssemblyName assemblyName, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        var source = new ErrorSource(assemblyName, filePath, memberName, lineNumber);
        // The message joins the last P/Invoke error text and the location with " @ ", and the
        // source becomes the inner exception; call this straight after the failing native call so
        // the error code is still current.
        return new Win32Exception(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()) + " @ " + source.Message, source);
    }

    public static Win32Exception SourceWin32Exception(Type type, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        return SourceWin32Exception(type.Assembly.GetName(), filePath, memberName, lineNumber);
    }
}
