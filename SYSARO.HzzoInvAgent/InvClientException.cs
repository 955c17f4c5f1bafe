/*
 * Declares an exception type with no added state; each constructor only forwards its arguments to
 * Exception.
 */
using System;

namespace SYSARO.HzzoInvAgent
{
    public class InvClientException : Exception
    {
        public InvClientException() { }
        public InvClientException(string message) : base(message) { }
        public InvClientException(string message, Exception innerException) : base(message, innerException) { }
    }
}
