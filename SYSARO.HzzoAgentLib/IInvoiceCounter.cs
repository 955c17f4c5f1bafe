/*
 * Gives the next invoice number for a year and device, with Commit and disposal.
 */
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib;

public interface IInvoiceCounter : IDisposable
{
	DocumentNumber GetNextInvoiceNumber( int year, InvoicingDevice device );

	void Commit();
}
