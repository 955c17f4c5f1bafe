/*
 * An exception type with the three usual constructors plus one that builds its message from a data
 * source schema and wraps an inner exception.
 */
using System;

namespace SYSARO.HzzoAgentLib
{
    class InvoiceSourceException : Exception
    {
        public InvoiceSourceException() : base() { }

        public InvoiceSourceException(string message) : base(message) { }

        public InvoiceSourceException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// The message is a fixed text, then SchemaName, then a period; a null shema throws
        /// NullReferenceException before this exception is built.
        /// </summary>
        public InvoiceSourceException(DataSourceBase.SchemaBase shema, Exception innerException)
            : this("Greška nad bazom računa " + shema.SchemaName + ".", innerException)
        { }

    }
}
