/*
 * Declares a separate member-less exception whose constructors only forward to Exception, so
 * handlers can catch it by type.
 */
using System;

namespace SYSARO.HzzoInvAgent
{
    public class InvoicingException : Exception
    {
        public InvoicingException() { }
        public InvoicingException(string message) : base(message) { }
        public InvoicingException(string message, Exception innerException) : base(message, innerException) { }
    }
}
