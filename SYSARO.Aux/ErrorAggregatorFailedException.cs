/*
 * Signals that ErrorAggregator had no collected exception to return.
 */
namespace SYSARO.Aux;

public class ErrorAggregatorFailedException : Exception
{
}
