/*
 * Exposes the ErrorReporter that an implementer's errors are reported through.
 */
namespace SYSARO.Aux;

public interface IErrorController
{
    ErrorReporter GetErrorReporter();
}
