/*
 * Holds one spec entry with its total gross amount and the part borne by supplemental insurance.
 * The basic part is the remainder, and GrossAmount picks the part that matches the cost
 * allocation. A spec covers a single day, so the delivery from and to dates both equal the spec
 * date. A non-null invoice record index marks the spec as invoiced.
 */
using System;

namespace SYSARO.HzzoAgentLib.Data
{
	public readonly struct SpecRecord
	{
		public readonly  int				RecordIndex;
		public readonly  CostAllocation	CostAllocation;
		public readonly  PayerCode			PayerCode;
		public readonly  decimal			GrossAmountSI;
		public readonly  string			    SpecNumber;          
		public readonly  DateTime		    SpecDate;            
		public readonly  decimal			TotalGrossAmount;
		public readonly  int?              InvoiceRecordIndex;
		public decimal					GrossAmountCI => TotalGrossAmount - GrossAmountSI;
		/// <summary>
		/// For example, with a total of 100 and an SI part of 30, BasicInsurance gives 70 and
		/// SupplementalInsurance gives 30; any other enum value throws.
		/// </summary>
		public decimal					GrossAmount => CostAllocation == CostAllocation.BasicInsurance
																? GrossAmountCI
																: CostAllocation == CostAllocation.SupplementalInsurance
																		? GrossAmountSI
																		: throw new UnexpectedException();
		public bool IsInvoiceCreated => InvoiceRecordIndex.HasValue;

		public DateTime	DeliveredFromDate => SpecDate;
		public DateTime DeliveredToDate   => SpecDate;


		public SpecRecord ( int				recordIndex, 
							CostAllocation		costAllocation, 
							PayerCode			payerCode,
							string			    specNumber,	  
							DateTime		    specDate,		  
							decimal			totalGrossAmount, 
							decimal			grossAmountSI,
							int?               invoiceRecordIndex )
		{
			RecordIndex				= recordIndex;
			CostAllocation				= costAllocation;
			PayerCode					= payerCode;
			SpecNumber				    = specNumber;
			SpecDate				    = specDate;
			TotalGrossAmount			= totalGrossAmount;
			GrossAmountSI			    = grossAmountSI;
			this.InvoiceRecordIndex		= invoiceRecordIndex;
		}
	}
}
