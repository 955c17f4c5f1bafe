/*
 * Turns one internal invoice record into an e-invoice object and sends it through one of three
 * broker channels: two authenticate with a certificate reference, and one authenticates with a
 * user name and password. Each public constructor builds an init model and hands it to the private
 * constructor, which sets up the factory and creates the client once. SendAsync maps the Invoice
 * with Produce, may write a UBL 2.1 copy first, and then sends it. Every failed service response
 * is turned into an InvClientException. The nested enums and the Unsupported* exceptions keep the
 * mapping limited to the one value of each code that Invoice can hold.
 */
using Adriasoft.Common;
using Adriasoft.Common.Primitives;
using Adriasoft.Common.Primitives.Responses;
using Adriasoft.EInvoice;
using Adriasoft.EInvoice.Common;
using Adriasoft.EInvoice.Interface;
using SYSARO.HzzoAgentLib.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SYSARO.HzzoInvAgent
{
	/// <summary>
	/// Keeps the factory after construction because sending still needs it for tax categories and
	/// UBL export, not only for creating the client.
	/// </summary>
	internal sealed class InvClient
	{
		/// <summary>
		/// The authentication string is bracketed segments: a "[store]" marker, the certificate
		/// thumbprint from settings, and the certificate password from the options.
		/// </summary>
		public InvClient(InvAgentOptions options, SellerProfile seller,
			InvAgentSettings.InvClientSettings.FinaB2BSettings broker, InvAgentSettings.InvClientSettings.AdriasoftClientSettings adriasoft,
			InvoicePartyContact? sellerContact) :
			this(options, EInvoiceAgentEnum.B2B, new InitModel()
			{
				LicenseOwnerIdentifier = adriasoft.LicenseeOib,
				AuthenticationInfo = "[store][" + broker.AppCertThumbprint + "][" + options.AppCertPassword + "]",
				BaseUrl = broker.Address,
				SoftwareId = broker.SoftwareId,
				Company = Produce(seller, broker.PrezSellerOib, sellerContact),
			})
		{ }
		/// <summary>
		/// Identical to the other certificate-based constructor except that it selects the B2G
		/// agent and reads the B2G broker settings.
		/// </summary>
		public InvClient(InvAgentOptions options, SellerProfile seller,
			InvAgentSettings.InvClientSettings.FinaB2GSettings broker, InvAgentSettings.InvClientSettings.AdriasoftClientSettings adriasoft,
			InvoicePartyContact? sellerContact) :
			this(options, EInvoiceAgentEnum.B2G, new InitModel()
			{
				LicenseOwnerIdentifier = adriasoft.LicenseeOib,
				AuthenticationInfo = "[store][" + broker.AppCertThumbprint + "][" + options.AppCertPassword + "]",
				BaseUrl = broker.Address,
				SoftwareId = broker.SoftwareId,
				Company = Produce(seller, broker.PrezSellerOib, sellerContact),
			})
		{ }

		/// <summary>
		/// Authenticates with "[user][password]" instead of a certificate, and it is the only
		/// constructor that also sets CompanyIdentifier, to the licensee OIB.
		/// </summary>
		public InvClient(InvAgentOptions options, SellerProfile seller,
			InvAgentSettings.InvClientSettings.MerSettings broker, InvAgentSettings.InvClientSettings.AdriasoftClientSettings adriasoft,
			InvoicePartyContact? sellerContact) :
			this(options, EInvoiceAgentEnum.MER, new InitModel()
			{
				LicenseOwnerIdentifier = adriasoft.LicenseeOib,
				AuthenticationInfo = "[" + broker.UserName + "][" + broker.Password + "]",
				CompanyIdentifier = adriasoft.LicenseeOib,
				BaseUrl = broker.Address,
				SoftwareId = broker.SoftwareId,
				Company = Produce(seller, broker.PrezSellerOib, sellerContact),
			})
		{ }

		private InvClient(InvAgentOptions options, EInvoiceAgentEnum agent, InitModel model)
		{
			m_ublDir = options.UblDir;
			var loggerFactory = new LoggerWrapperFactory();
			m_factory = new EInvoiceClientFactory();
			// The init model, and the logger when there is one, are registered on the factory
			// before CreateClient is called.
			m_factory.SetInitModel(model);
			// Without a log directory no logger wrapper is set, and the factory is used as it is.
			if (options.LogDir != null)
			{
				var logger = loggerFactory.CreateInstance(
					"eInvoicingClient",
					"HzzoInvAgent",
					1,
					options.LogDir.FullName);
				m_factory.SetLoggerWrapper(logger);
			}
			m_client = m_factory.CreateClient(agent);
		}

		public async Task PingAsync(CancellationToken cancellation)
		{
			ThrowIfFailed(await m_client.PingAsync());
		}

		public async Task<string> SendAsync(Invoice invoice, CancellationToken cancellation)
		{
			var eInvoice = Produce(invoice);
			if (m_ublDir != null)
			{
				// The UBL file is written before sending, so it exists even if the send fails. Its
				// name is the document number with '-' separators plus ".xml".
				ExportUbl(invoice.DocumentNumber.ToString('-'), m_factory, eInvoice, m_ublDir);
			}
			// Returns the service's result string from a successful send.
			return ThrowIfFailed(await m_client.SendEInvoiceAsync(eInvoice));
		}

		/// <summary>
		/// Reports a failure as "code: text" from the response error. On success the result string
		/// is passed through.
		/// </summary>
		private string ThrowIfFailed(OutStringResponse response)
		{
			if (!response.IsSuccessful)
			{
				throw new InvClientException(response.Error.Code + ": " + response.Error.Text);
			}
			return response.Result;
		}
		private void ThrowIfFailed(OutResponse response)
		{
			if (!response.IsSuccessful)
			{
				throw new InvClientException(response.Error.Code + ": " + response.Error.Text);
			}
		}

		/// <summary>
		/// A non-null prezSellerOib replaces the seller's own OIB. The country is fixed to "HR".
		/// </summary>
		private static EInvoiceCompany Produce(SellerProfile seller, string? prezSellerOib, InvoicePartyContact? sellerContact)
		{
			return new()
			{
				RegistrationName = seller.InstitutionName,
				Name = seller.InstitutionName,
				Oib = prezSellerOib ?? seller.Oib,
				BusinessUnit = seller.AccUnitcode,
				PostalAddress = new()
				{
					StreetName = seller.StreetName,
					CityName = seller.City,
					PostalZone = seller.PostCode,
					CountryIdentificationCode = "HR",
				},
				Contact =
					seller.SellerContact.HasValue ? Produce(seller.SellerContact.Value) :
					sellerContact.HasValue ? Produce(sellerContact.Value) :
					null,
			};
		}

		/// <summary>
		/// Blank or whitespace-only fields are left unset rather than copied, so a contact with
		/// only a phone yields an object with only Phone set.
		/// </summary>
		private static EInvoiceContact Produce(InvoicePartyContact contact)
		{
			var ret = new EInvoiceContact();
			if (!string.IsNullOrWhiteSpace(contact.Name))
			{
				ret.Name = contact.Name;
			}
			if(!string.IsNullOrWhiteSpace(contact.Phone))
			{
				ret.Phone = contact.Phone;
			}
			if(!string.IsNullOrWhiteSpace(contact.EMail))
			{
				ret.EMail = contact.EMail;
			}
			return ret;
		}

		/// <summary>
		/// Each throw expression runs while the object initializer is evaluated, so an unsupported
		/// code stops SendAsync before the UBL export and before any request is sent.
		/// </summary>
		private EInvoiceObject Produce(Invoice invoice)
		{
			return new EInvoiceObject()
			{
				Id = invoice.InvoiceNumber,
				IssueDateTime = invoice.InvoiceIssueDateTime,
				InvoiceTypeCode =
					Invoice.InvoiceTypeCodes.CommercialInvoice == invoice.InvoiceType ? InvoiceTypeEnum.EInvoice :
					throw new UnsupportedInvoiceType(invoice.InvoiceType),
				TaxLiabilityDateType =
					Invoice.EventTimeCodes.InvoiceIssueDateTime == invoice.VatPointDateCode ? LiabilityDateTypeEnum.IssueDateTime :
					throw new UnsupportedEventTime(invoice.VatPointDateCode),
				DueDate = invoice.PaymentDueDate,
				BuyerReference = invoice.BuyerReference,
				Notes = new List<string>(invoice.InvoiceNotes),
				ProcessProfile =
					Invoice.BusinessProcessTypes.P99 == invoice.BusinessProcessType ? Adriasoft.EInvoice.Common.BusinessProcessProfileEnum.P99 :
					throw new UnsupportedBusinessProcessType(invoice.BusinessProcessType),
				CustomerProcessProfile = invoice.BuyerProcessProfile,
				SellerContact = new()
				{
					Name = invoice.FisOperatorMoniker,
					Id = invoice.FisOperatorOib
				},
				AccountingCustomerParty = new()
				{
					RegistrationName = invoice.BuyerName,
					Name = invoice.BuyerTradingName,
					Oib = invoice.BuyerOib,
					BusinessUnit = invoice.BuyerBusinessUnitId,
					PostalAddress = new()
					{
						StreetName = invoice.BuyerAddressLine1,
						CityName = invoice.BuyerCity,
						PostalZone = invoice.BuyerPostCode,
						CountryIdentificationCode = invoice.BuyerCountryCode,
					},
				},
				DeliveryDate = invoice.ActualDeliveryDate,
				PaymentMean = new()
				{
					PaymentMeansCode =
					Invoice.PaymentMeansTypeCodes.CreditTransfer == invoice.PaymentMeansTypeCode ? PaymentMeansCodeEnum.OtherCreditTransfer :
					throw new UnsupportedPaymentMeansType(invoice.PaymentMeansTypeCode),
					InstructionNote = invoice.PaymentMeansText,
					PaymentReference = invoice.RemittanceInformation,
					BankAccount = invoice.PaymentAccountIdentifier,
				},
				Items = new()
				{
					new()
					{
						// Always exactly one line item. Its quantity, unit code and base quantity
						// come from the fixed defaults in Invoice, so the line net amount equals
						// the unit price.
						Id = invoice.InvoiceLineId,
						Quantity = (double)invoice.InvoicedQuantity,
						UnitCode = invoice.InvoicedQuantityUnitCode,
						NetoAmount = (double)invoice.InvoicedLineNetAmount,
						UnitPrice = new()
						{
							PriceAmount = (double)invoice.ItemNetPrice,
							BaseQuantity = (double)invoice.ItemPriceBaseQuantity,
							BaseQuantityUnitCode = invoice.ItemPriceBaseQuantityUnitCode,
						},
						Item = new()
						{
							TaxCategory = m_factory.GetTaxCategory(
								Invoice.HRVatCategoryCodes.E == invoice.HRVatCategoryCode ? TaxCategoryCodeEnum.Exempted :
								throw new UnsupportedVatCategory(invoice.HRVatCategoryCode)),
							Name = invoice.ItemName,
							ClassificationCode = invoice.ItemClassificationId,
						},
					},
				},
			};
		}

		/// <summary>
		/// Combines the directory and the base name into the full file path. For example, base name
		/// "12-1-1" becomes "12-1-1.xml" in that directory.
		/// </summary>
		private static void ExportUbl(string fileBaseName, EInvoiceClientFactory factory, EInvoiceObject invoice, System.IO.DirectoryInfo dirInfo)
		{
			var ublFilePath = System.IO.Path.Combine(dirInfo.FullName, fileBaseName + ".xml");
			factory.SaveEInvoiceAsUblInvoice21(invoice, ublFilePath);
		}

		private readonly EInvoiceClientFactory m_factory;
		private readonly IEInvoiceClient m_client;
		private readonly System.IO.DirectoryInfo? m_ublDir;
	}

	/// <summary>
	/// Each exception below carries a message in Croatian naming the code that could not be mapped.
	/// </summary>
	class UnsupportedInvoiceType : InvClientException
	{
		public UnsupportedInvoiceType(Invoice.InvoiceTypeCodes code) : base($"Nepodržan tip računa {code}.")
		{ }
	}
	class UnsupportedEventTime : InvClientException
	{
		public UnsupportedEventTime(Invoice.EventTimeCodes code) : base($"Nepodržan vremenski događaj {code}.")
		{ }
	}
	class UnsupportedBusinessProcessType : InvClientException
	{
		public UnsupportedBusinessProcessType(Invoice.BusinessProcessTypes code) : base($"Nepodržan tip poslovnog procesa {code}.")
		{ }
	}
	class UnsupportedPaymentMeansType : InvClientException
	{
		public UnsupportedPaymentMeansType(Invoice.PaymentMeansTypeCodes code) : base($"Nepodržan način plaćanja {code}.")
		{ }
	}
	class UnsupportedVatCategory : InvClientException
	{
		public UnsupportedVatCategory(Invoice.HRVatCategoryCodes code) : base($"Nepodržana kategorija PDV-a {code}.")
		{ }
	}

	/// <summary>
	/// Flattened data for a single-line invoice, filled once from an invoice record plus seller,
	/// org unit, buyer, operator and settings data. Every field except PaymentDueDate is readonly.
	/// </summary>
	internal class Invoice
	{
		/// <summary>
		/// The invoice type, VAT point code and payment means fields keep these initializer
		/// defaults, because the constructor never assigns them.
		/// </summary>
		public readonly InvoiceTypeCodes InvoiceType = InvoiceTypeCodes.CommercialInvoice;
		public readonly string InvoiceNumber;
		public readonly DocumentNumber DocumentNumber;
		public readonly DateTime InvoiceIssueDateTime;
		public readonly EventTimeCodes VatPointDateCode = EventTimeCodes.InvoiceIssueDateTime;
		public DateTime PaymentDueDate;
		public readonly string BuyerReference;
		public readonly IReadOnlyList<string> InvoiceNotes;
		public readonly BusinessProcessTypes BusinessProcessType;
		public readonly string BuyerProcessProfile;
		public readonly string FisOperatorMoniker;
		public readonly string FisOperatorOib;
		public readonly string BuyerName;
		public readonly string BuyerTradingName;
		public readonly string BuyerOib;
		public readonly string BuyerBusinessUnitId;
		public readonly string BuyerAddressLine1;
		public readonly string BuyerCity;
		public readonly string BuyerPostCode;
		/// <summary>
		/// The "HR" default is always overwritten by the constructor with the buyer's country code.
		/// </summary>
		public readonly string BuyerCountryCode = "HR";
		public readonly DateTime ActualDeliveryDate;
		public readonly PaymentMeansTypeCodes PaymentMeansTypeCode = PaymentMeansTypeCodes.CreditTransfer;
		public readonly string PaymentMeansText;
		public readonly string RemittanceInformation;
		public readonly string PaymentAccountIdentifier;
		public readonly string VatExemptionReason;
		/// <summary>
		/// The line id, quantity, unit codes and base quantity keep these defaults, so the invoice
		/// always has one line of quantity 1.
		/// </summary>
		public readonly string InvoiceLineId = "1";
		public readonly decimal InvoicedQuantity = 1;
		public readonly string InvoicedQuantityUnitCode = "H87";
		public readonly decimal InvoicedLineNetAmount;
		public readonly decimal ItemNetPrice;
		public readonly decimal ItemPriceBaseQuantity = 1;
		public readonly string ItemPriceBaseQuantityUnitCode = "H87";
		public readonly HRVatCategoryCodes HRVatCategoryCode;
		public readonly string ItemName;
		public readonly string? ItemClassificationId;

		public Invoice(InvoiceRecord record, SellerProfile seller, OrgUnitProfile orgUnit, BuyerProfile buyer,
			string buyerBusinessUnitId, FisOperator fisOperator, InvAgentSettings.InvoicingSettings settings)
		{
			if (!fisOperator.IsSpecified)
			{
				// An operator that is not specified is rejected before any field is read.
				throw new ArgumentException(nameof(fisOperator));
			}

			DocumentNumber = record.InvoiceNumber;
			InvoiceNumber = record.InvoiceNumberString;
			InvoiceIssueDateTime = record.InvoiceDateTime;
			// The due date is the issue day's midnight plus the configured number of days. For
			// example, an invoice issued at 14:30 with 30 days is due at 00:00 thirty days after
			// the issue day.
			PaymentDueDate = InvoiceIssueDateTime.Date.AddDays(settings.PaymenDueInDays);
			BuyerReference = record.InvoiceRecap.BT10;
			// Starts empty and is never filled here, so the e-invoice gets an empty note list.
			InvoiceNotes = new List<string>();
			{
				// NOTE: šifra poslovnog procesa
				(BusinessProcessType, BuyerProcessProfile) = ParseBT23(record);
			}
			FisOperatorMoniker = fisOperator.Handle;
			FisOperatorOib = fisOperator.Oib;
			BuyerName = buyer.BuyerName;
			// The buyer's registration name and trading name are both set from buyer.BuyerName.
			BuyerTradingName = buyer.BuyerName;
			BuyerOib = buyer.Oib;
			BuyerBusinessUnitId = buyerBusinessUnitId;
			BuyerAddressLine1 = buyer.StreetName;
			BuyerCity = buyer.City;
			BuyerPostCode = buyer.PostCode;
			BuyerCountryCode = buyer.CountryCode;
			ActualDeliveryDate = record.InvoiceRecap.BT72;
			// BT10 of the recap is passed as the only format argument, so the template can use
			// {0}.
			PaymentMeansText = string.Format(settings.PaymentMeansTextTemplate, record.InvoiceRecap.BT10);
			// Built as "HR00 " followed by the document number with '-' separators.
			RemittanceInformation = "HR00 " + record.InvoiceNumber.ToString('-');
			PaymentAccountIdentifier = orgUnit.PaymentAccountId;
			VatExemptionReason = seller.VatExemptionReason;
			InvoicedLineNetAmount = record.InvoiceRecap.Amount;
			// Because the quantity and base quantity are 1, the unit price equals the line net
			// amount.
			ItemNetPrice = InvoicedLineNetAmount;
			ItemName = settings.ItemName;
			ItemClassificationId = settings.ItemClassificationId;
		}

		/// <summary>
		/// Expects BT23 in the form "P99:&lt;profile&gt;". For example, "P99:abc" yields (P99,
		/// "abc"), and any other prefix throws.
		/// </summary>
		private (BusinessProcessTypes Type, string Profile) ParseBT23(InvoiceRecord invoice)
		{
			if (!invoice.InvoiceRecap.BT23.StartsWith("P99:"))
			{
				throw new UnexpectedBusinessProcessTypeException(invoice);
			}
			return (BusinessProcessTypes.P99, invoice.InvoiceRecap.BT23.Substring("P99:".Length));
		}
		public enum InvoiceTypeCodes
		{
			CommercialInvoice = 380,
		}

		public enum EventTimeCodes
		{
			InvoiceIssueDateTime = 3,
		}

		public enum HRVatCategoryCodes
		{
			E,
		}

		public enum PaymentMeansTypeCodes
		{
			CreditTransfer = 30,
		}

		public enum BusinessProcessTypes
		{
			P99,
		}
	}
}
