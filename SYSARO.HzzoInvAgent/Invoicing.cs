/*
 * Checks that a specification and its recapitulation agree, then creates and stores fiscal invoice
 * records for either a recap or a capitation record. ValidateForInvoicing is a separate check that
 * the CreateInvoiceRecord overloads do not call. Each overload verifies that the record belongs to
 * this seller and org unit, then builds an invoicing device and draws the next number from the
 * counter for the current year. It inserts the record through the source, commits the counter, and
 * updates the invoice number lock in that order. The exception types carry messages in Croatian
 * that identify the specification and recap involved.
 */
using SYSARO.HzzoAgentLib;
using SYSARO.HzzoAgentLib.Data;
using System;

namespace SYSARO.HzzoInvAgent
{
	internal class SpecRecapException : InvoicingException
	{
		public SpecRecapException(string description, SpecRecord spec, RecapRecord recap) :
			base($"{description}: indeks specifikacije {spec.RecordIndex}, broj specifikacije {spec.SpecNumber}, rekapitulacije {recap.BT10},")
		{ }
	}
	internal class SpecRecapNumberMismatchException : SpecRecapException
	{
		public SpecRecapNumberMismatchException(SpecRecord spec, RecapRecord recap) :
			base($"Različit broj specifikacije od rekapitulacije", spec, recap)
		{ }
	}
	internal class SpecRecapDateMismatchException : SpecRecapException
	{
		public SpecRecapDateMismatchException(SpecRecord spec, RecapRecord recap) :
			base($"Različit datum specifikacije ({spec.SpecDate}) od rekapitulacije ({recap.DocumentDate})", spec, recap)
		{ }
	}
	internal class RecapNetNullException : SpecRecapException
	{
		public RecapNetNullException(SpecRecord spec, RecapRecord recap) :
			base($"U rekapitulaciji nije upisan neto iznos.", spec, recap)
		{ }
	}
	internal class RecapGrossNullException : SpecRecapException
	{
		public RecapGrossNullException(SpecRecord spec, RecapRecord recap) :
			base($"U rekapitulaciji nije upisan bruto iznos.", spec, recap)
		{ }
	}
	internal class RecapHasTaxException : SpecRecapException
	{
		public RecapHasTaxException(SpecRecord spec, RecapRecord recap) :
			base($"U rekapitulaciji se bruto i neto iznosi razlikuju (obračunat porez?).", spec, recap)
		{ }
	}
	internal class SpecRecapGrossMismatchException : SpecRecapException
	{
		public SpecRecapGrossMismatchException(SpecRecord spec, RecapRecord recap) :
			base($"Različit bruto iznos specifikacije ({spec.GrossAmount}) od rekapitulacije", spec, recap)
		{ }
	}
	internal class InvalidDocumentNumber : InvoicingException
	{
		public InvalidDocumentNumber(string documentNumber) :
			base($"Neispravno formiran broj dokumenta {documentNumber}.")
		{ }
	}
	internal class UnexpectedBusinessProcessTypeException : InvoicingException
	{
		public UnexpectedBusinessProcessTypeException(InvoiceRecord invoice) :
			base($"Neočekivana šifra poslovnog procesa u polju BT23 računa broj {invoice.InvoiceNumberString}: {invoice.InvoiceRecap.BT23}.")
		{ }
	}

	internal class Invoicing
	{
		public Invoicing(AdminSource admin, InvAgentSettings.InvoicingSettings settings)
		{
			m_admin = admin;
			m_settings = settings;
		}

		/// <summary>
		/// The checks run in this order and the first failure throws. For example, net 100 with
		/// gross 125 passes the null checks but fails the tax check, and net and gross of 100 with
		/// a specification gross of 90 fails the last check.
		/// </summary>
		public void ValidateForInvoicing(SpecRecord spec, RecapRecord recap)
		{
			// An ordinal comparison, so case and culture differences count as a mismatch.
			if (string.CompareOrdinal(spec.SpecNumber, recap.BT10) != 0)
			{
				throw new SpecRecapNumberMismatchException(spec, recap);
			}
			if (spec.SpecDate != recap.DocumentDate)
			{
				throw new SpecRecapDateMismatchException(spec, recap);
			}
			if (!recap.Amount1.HasValue)
			{
				throw new RecapNetNullException(spec, recap);
			}
			if (!recap.GrossAmountAll.HasValue)
			{
				throw new RecapGrossNullException(spec, recap);
			}
			if (recap.GrossAmountAll != recap.Amount1)
			{
				throw new RecapHasTaxException(spec, recap);
			}
			if (!(spec.GrossAmount == recap.GrossAmountAll))
			{
				throw new SpecRecapGrossMismatchException(spec, recap);
			}
		}

		public InvoiceRecord CreateInvoiceRecord(IInvoiceCounter invoiceCounter, InvoiceSource source,
			SpecRecord spec, RecapRecord recap, string fisOperatorHandle)
		{
			if (!StringComparer.Ordinal.Equals(m_admin.SellerProfile.InstitutionCode, recap.HzzoUnitId.InstCode))
			{
				throw new UnexpectedException();
			}
			var orgUnit = source.OrgUnitProfile;
			if (!StringComparer.Ordinal.Equals(orgUnit.HzzoUnitId, recap.HzzoUnitId))
			{
				throw new UnexpectedException();
			}
			// BT10 must parse as a document number using the org unit's separator. Its terminal
			// becomes the terminal of the new invoice's device.
			if (!DocumentNumber.TryParse(false, recap.BT10, orgUnit.SpecNumberPartSeparator, out var invDocNo))
			{
				throw new UnexpectedException();
			}
			var device = new InvoicingDevice(m_admin.SellerProfile.FisUnitCode, invDocNo.Device.Terminal, true);
			var now = DateTime.Now;
			// Numbers are drawn per calendar year of the local clock and per device.
			var invNo = invoiceCounter.GetNextInvoiceNumber(now.Year, device);

			var invoice = new InvoiceRecord(now, invNo, m_admin.SellerProfile.InvoiceNumberPartSeparator,
				fisOperatorHandle, spec.PayerCode,
				new InvoiceRecap(
					recap.BT10, recap.BT23, spec.DeliveredToDate,
					recap.Amount1 ?? throw new UnexpectedException(), recap.GrossAmountAll ?? throw new UnexpectedException()),
				recap.InvoiceSourceRef);

			var invoiceRecord = source.InsertInvoiceForRecap(invoice, spec);

			// The counter is committed only after the insert returns, so an insert that throws
			// leaves the drawn number uncommitted.
			invoiceCounter.Commit();
			source.UpdateInvoiceNumberLock(invoiceRecord);

			return invoiceRecord;
		}

		public InvoiceRecord CreateInvoiceRecord(IInvoiceCounter invoiceCounter, InvoiceSource source,
			CapitRecord capit, string fisOperatorHandle)
		{
			if (!StringComparer.Ordinal.Equals(m_admin.SellerProfile.InstitutionCode, capit.HzzoUnitId.InstCode))
			{
				throw new UnexpectedException();
			}
			var orgUnit = source.OrgUnitProfile;
			if (!StringComparer.Ordinal.Equals(orgUnit.HzzoUnitId, capit.HzzoUnitId))
			{
				throw new UnexpectedException();
			}
			// With no invoicing device there is no terminal to number the invoice on.
			if (source.InvoicingDevices.Count == 0)
			{
				throw new UnexpectedException();
			}
			// Capitation invoices always use the terminal of the first configured device.
			var device = new InvoicingDevice(m_admin.SellerProfile.FisUnitCode, source.InvoicingDevices[0].Terminal, true);
			var now = DateTime.Now;
			var invNo = invoiceCounter.GetNextInvoiceNumber(now.Year, device);

			var invoice = new InvoiceRecord(now, invNo, m_admin.SellerProfile.InvoiceNumberPartSeparator,
					fisOperatorHandle, PayerCode.CapitationCobis,
					new InvoiceRecap(capit.BT10, capit.BT23, new DateTime(capit.ControlDate.Year, capit.ControlDate.Month, 1), capit.Amount, capit.Amount),
					capit.InvoiceSourceRef);

			var invoiceRecord = source.InsertInvoiceForCapit(invoice);

			invoiceCounter.Commit();
			source.UpdateInvoiceNumberLock(invoiceRecord);

			return invoiceRecord;
		}

		readonly AdminSource m_admin;
		readonly InvAgentSettings.InvoicingSettings m_settings;
	}
}
