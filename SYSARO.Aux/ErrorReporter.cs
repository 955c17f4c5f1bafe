/*
 * Base for error sinks. Each Report overload builds an ErrorSource from the given type's assembly
 * and the caller's file, member and line, stores it and the extra data in the exception's Data
 * under two keys, and passes the exception to the abstract Report. Generic overloads forward
 * typeof(T); data-only overloads report a private exception type. Nil discards every report.
 */
using System.Runtime.CompilerServices;

namespace SYSARO.Aux;

public abstract class ErrorReporter
{
    /// <summary>
    /// These evaluate to "ErrorReporter.ErrorSource" and "ErrorReporter.Data"; the second
    /// constructor lets a subclass choose its own keys.
    /// </summary>
    public const string DefaultErrorSourceKey = $"{nameof(ErrorReporter)}.{nameof(ErrorSource)}";
    public const string DefaultErrorDataKey = $"{nameof(ErrorReporter)}.Data";

    protected readonly string m_errorDataKey;
    protected readonly string m_errorSourceKey;

    /// <summary>
    /// Shared reporter whose Report ignores every exception.
    /// </summary>
    public static readonly ErrorReporter Nil = new NilErrorReporter();

    public abstract void Report(Exception ex);

    public ErrorReporter()
    {
        m_errorDataKey = DefaultErrorDataKey;
        m_errorSourceKey = DefaultErrorSourceKey;
    }

    public ErrorReporter(string errorSourceKey, string errorDataKey)
    {
        m_errorDataKey = errorDataKey;
        m_errorSourceKey = errorSourceKey;
    }

    /// <summary>
    /// The caller-info parameters are filled in by C# at each call site, so callers pass only the
    /// type, exception and data.
    /// </summary>
    public void Report(Type type, Exception ex, IEnumerable<object> data, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Report(new ErrorSource(type.Assembly.GetName(), filePath, memberName, lineNumber), ex, data);
    }

    public void Report(Type type, Exception ex, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Report(new ErrorSource(type.Assembly.GetName(), filePath, memberName, lineNumber), ex, Array.Empty<object>());
    }
    
    public void Report(Type type, IEnumerable<object> data, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Report(new ErrorSource(type.Assembly.GetName(), filePath, memberName, lineNumber), default, data);
    }

    public void Report<T>(Exception ex, IEnumerable<object> data, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Report(typeof(T), ex, data, filePath, memberName, lineNumber);
    }

    public void Report<T>(Exception ex, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Report(typeof(T), ex, filePath, memberName, lineNumber);
    }

    public void Report<T>(IEnumerable<object> data, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Report(typeof(T), data, filePath, memberName, lineNumber);
    }

    private void Report(ErrorSource source, Exception? ex, IEnumerable<object> data)
    {
        try
        {
            // Data-only reports get a fresh ReportedErrorException to carry the source and data.
            ex ??= new ReportedErrorException();

            // An exception reported again keeps the latest source and data.
            ex.Data[m_errorSourceKey] = source;
            ex.Data[m_errorDataKey] = data;

            Report(ex);
        }
        catch (OutOfMemoryException)
        {
            throw;
        }
        catch
        {
        }
    }

    private class NilErrorReporter : ErrorReporter
    {
        public override void Report(Exception ex)
        {
        }
    }

    private class ReportedErrorException : Exception
    {
    }
}
