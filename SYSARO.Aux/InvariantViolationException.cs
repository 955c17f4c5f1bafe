/*
 * Exception type for broken invariants; every constructor chains into the
 * message-and-inner-exception one, which calls the base Exception constructor.
 */
using System;

namespace SYSARO.Aux;

public class InvariantViolationException : Exception
{
    public InvariantViolationException(string message, Exception innerException)
        : base(message, innerException)
    { }

    /// <summary>
    /// A null message makes Exception report its default message text.
    /// </summary>
    public InvariantViolationException(Exception innerException)
        : this(null, innerException)
    { }

    public InvariantViolationException(string message)
        : this(message, null)
    { }
}
