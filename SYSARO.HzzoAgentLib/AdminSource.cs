/*
 * Opens the seller's administrative database, reads its seller profile row during construction,
 * and then serves well-known payer profiles and branch invoice numbers from that database. The
 * nested Schema supplies the SQL, parameter arrays and row readers that the outer methods and the
 * private counter call. The outer class owns the connection m_db. The counter opens its own
 * connection and hands out one number per transaction: GetNextInvoiceNumber inserts a counter row
 * and reads its number, then Commit or Dispose ends that transaction.
 */
using System.Data.OleDb;
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib
{

// The databse.
public sealed class AdminSource : DataSourceBase
{
	public Data.SellerProfile SellerProfile {get{return m_sellerProfile;}}

	protected override SchemaBase GetSchema() {return m_schema;}

	/// <summary>
	/// Each call returns a new counter holding a second open connection. The caller owns it and
	/// must Dispose it, which closes that connection and rolls back any number not yet committed.
	/// </summary>
	public IInvoiceCounter GetBranchInvoiceCounter() {return new InvoiceCounter(m_db, m_sellerProfile, m_schema);}

	public BuyerProfile GetWellKnownPayerProfile(PayerCode payerCode, InvoicePartyContact? sellerContact)
	{
		try
		{
			// Any exception that is already an InvoiceSourceException is rethrown unchanged by the
			// catch below, so it is not wrapped twice. Every other failure is wrapped with the
			// schema.
			using( var cmd = OleDbHelper.CreateCommand
				( Schema.SelectWellKnownPayerProfileSql, m_db, Schema.GetSelectWellKnownPayerProfileParams(payerCode) ) )
			using( var r = cmd.ExecuteReader() )
			{
				// Exactly one row must match the payer code. No row throws the missing-profile
				// exception, and a second successful Read throws the multiple-profiles exception,
				// so ret is returned only for a unique match.
				if( !r.Read() )
					throw new WellKnownPayerProfileMissingException(payerCode, m_schema);
				
				BuyerProfile ret = m_schema.GetWellKnownPayerProfileValue (r, sellerContact);

				if( r.Read() )
					throw new MultipleWellKnownPayerProfilesException(payerCode, m_schema);
				
				return ret;
		}	}
		catch (InvoiceSourceException) { throw; }
		catch( Exception e ) {throw new InvoiceSourceException(m_schema, e);}
	}
	
	/// <summary>
	/// The invoice argument is not read, so every invoice gets the profile's AutomaticFisOperator.
	/// </summary>
	public FisOperator GetFisOperator(InvoiceRecord invoice) {return m_sellerProfile.AutomaticFisOperator;}

	public sealed class Schema : SchemaBase
	{
		public override string SchemaName => "FinBase";

		internal static string InsertBuyerProfileSql => Sql.InsertBuyerProfile;

		/// <summary>
		/// The PayerCode value is cast to char and bound as a one-character string, the same
		/// encoding used by the payer select parameters.
		/// </summary>
		internal static OleDbHelper.Par[] GetInsertBuyerProfileParams(Data.BuyerProfile profile)
			=> new OleDbHelper.Par[]
			{
				  new    OleDbHelper.Par ("p_FSB_PAYER",    ((char) profile.PayerCode).ToString() ),
				  new    OleDbHelper.Par ("p_FSB_ID",       profile.Oib),
				  new    OleDbHelper.Par ("p_FSB_BT44",     profile.BuyerName),
                  new    OleDbHelper.Par ("p_FSB_BT45",     null),
                  new    OleDbHelper.Par ("p_FSB_BT50",     profile.StreetName),
                  new    OleDbHelper.Par ("p_FSB_BT50_A",   profile.HouseNumber),
                  new    OleDbHelper.Par ("p_FSB_BT51",     null),
                  new    OleDbHelper.Par ("p_FSB_BT163",    null),
                  new    OleDbHelper.Par ("p_FSB_BT52",     profile.City),
                  new    OleDbHelper.Par ("p_FSB_BT53",     profile.PostCode),
                  new    OleDbHelper.Par ("p_FSB_BT53",     null),
                  new    OleDbHelper.Par ("p_FSB_BT54",     profile.CountryCode)
			};

		internal static string InsertNextBranchInvoiceCounterSql => Sql.InsertNextBranchInvoiceCounter;

        internal static OleDbHelper.Par[] GetInsertNextBranchInvoiceCounterParams(Data.InvoicingDevice device, short year, int counterStart, char partSeparator)
		{
			// The year arrives already narrowed to short by GetNextInvoiceNumber's checked cast.
			if( !device.IsForInvoicing )
				throw new ArgumentException(nameof(device));

            return new OleDbHelper.Par[]
            {
                  new    OleDbHelper.Par ("p_FSN_YEAR",     year),
                  new    OleDbHelper.Par ("p_FSK_POSID",	device.UnitCode),
                  new    OleDbHelper.Par ("p_FSK_START",    counterStart),
                  new    OleDbHelper.Par ("p_FSN_TRMNL",    device.Terminal),
                  new    OleDbHelper.Par ("p_FSN_SEP",      partSeparator),
            };
		}

		internal static string SelectBranchInvoiceNumberSql => Sql.SelectBranchInvoiceNumber;

		internal static OleDbHelper.Par[] GetSelectBranchInvoiceNumberParams(int recordIndex) 
			=> new OleDbHelper.Par[] { new OleDbHelper.Par ("P_FSN_INDEX", recordIndex) };

		internal static int GetBranchInvoiceNumberValue(OleDbCommand q)
		{
			// A null here means the counter row that was just inserted yielded no number, which is
			// treated as an internal error rather than a data error.
			int? ret = OleDbHelper.DbCast<int>(q.ExecuteScalar());
			if( ret == null ) throw new UnexpectedException();
			return ret.Value;
		}

		internal static string SelectSellerProfileSql => Sql.SelectSellerProfile;

		internal Data.SellerProfile GetSellerProfileValue(OleDbDataReader r, char invoiceNumberPartSeparator)
		{
			int? nullableInvoiceStartNumber = OleDbHelper.GetValueOpt<int>(r, "InvoiceStartNumber");
			// A missing or negative start number becomes 0, so the uint cast below cannot wrap: -5
			// gives 0 and 42 gives 42. A 0 start is rejected later by InvoiceCounter's
			// constructor.
			var invoiceStartNumber = !nullableInvoiceStartNumber.HasValue ? 0 : nullableInvoiceStartNumber.Value < 0 ? 0 : nullableInvoiceStartNumber.Value;

			// Each NonBlank column must hold non-whitespace text, otherwise
			// InvalidColumnValueException is thrown, keyed by the row's first column.
			string instituteCode = NonBlank(r, "InstitutionCode");
			string oib = NonBlank(r, "Oib");
			// Any non-zero short counts as exempt, so -1 and 1 both give true. A null value
			// throws.
			bool vatExempt = NonNull<short>(r, "VatExempt") != 0;
			string vatExemptionReason = NonBlank(r, "VatExemptionReason");

			string invoiceBranchCode = NonBlank(r, "InvoiceBranchCode");

			string tradingName = NonBlank(r, "TradingName");
			string streetName = NonBlank(r, "StreetName");
			string houseNumber = NonBlank(r, "HouseNo");
			string city = NonBlank(r, "City");
			string postCode = NonBlank(r, "PostCode");

			// The separator comes from settings, not from the row.
			return new(instituteCode, oib, vatExempt, vatExemptionReason,
				invoiceBranchCode, tradingName,
				streetName, houseNumber, city, postCode, 
				invoiceNumberPartSeparator, (uint)invoiceStartNumber, null);
		}

		internal static string SelectWellKnownPayerProfileSql => Sql.SelectWellKnownPayerProfile;

		internal static OleDbHelper.Par[] GetSelectWellKnownPayerProfileParams(PayerCode payerCode) 
			=> new OleDbHelper.Par[] { new OleDbHelper.Par ("p_FSB_PAYER", ((char) payerCode).ToString() ) };

		/// <summary>
		/// FSB_PAYER must be exactly one character that names a PayerCode member, and every other
		/// column must be non-blank. The seller contact passes through unchanged.
		/// </summary>
		internal Data.BuyerProfile GetWellKnownPayerProfileValue(OleDbDataReader r, InvoicePartyContact? sellerContact)
			=> new(ParseEnumChar<PayerCode>(r, "FSB_PAYER"), NonBlank(r, "FSB_ID"),
				NonBlank(r, "FSB_BT44"), NonBlank(r, "FSB_BT50"), NonBlank(r, "FSB_BT50_A"), NonBlank(r, "FSB_BT52"),
				 NonBlank(r, "FSB_BT53"), NonBlank(r, "FSB_BT55"), sellerContact);

		/// <summary>
		/// These are the table and columns that ValidateSchema checks for presence.
		/// </summary>
		protected override (string Table, string[] Columns)[] SchemaTables
			=> new (string, string[])[]
				{
					("PRJ_POD", new[] {"POD_NAZIV", "UST_OIB", "UST_PDV_ACT", "UST_PDV_TEXT", "FSK_POSID",
						"FSK_ULICA", "FSK_KBROJ", "FSK_BRPST", "FSK_MJEST"}),
				};
	}

	/// <summary>
	/// OpenDatabase runs in the constructor chain, so the profile is read before the object exists.
	/// On failure it closes the connection itself, and no AdminSource is created.
	/// </summary>
	public AdminSource(HeraSettings settings, Schema schema)
		: this(OpenDatabase(settings, schema, out var profile), profile, schema) {}

	// -- INTERNALS --

	AdminSource(OleDbConnection db, Data.SellerProfile profile, Schema schema) : base(db)
	{
		m_sellerProfile = profile;
		m_schema = schema;
	}

	readonly Data.SellerProfile m_sellerProfile;
	
	readonly Schema m_schema;

	static OleDbConnection OpenDatabase(HeraSettings settings, Schema schema, out Data.SellerProfile profile)
	{
		// The file is PathData combined with SchemaName plus .mdb, for example FinBase.mdb. The
		// false flag is in the position where DataSource passes readOnly.
		var db = OleDbHelper.OpenDatabase(settings.OleDbProvider, Path.Combine(settings.PathData, schema.SchemaName + ".mdb"), false);

		try
		{
			// Only the first row returned is used as the seller profile.
			using( var cmd = OleDbHelper.CreateCommand(Schema.SelectSellerProfileSql, db) )
			using( var r = cmd.ExecuteReader( System.Data.CommandBehavior.SingleRow ) )
			{
				if( !r.Read() )
					throw new HeraConfigRecordMissingException(schema.SchemaName);

				profile = schema.GetSellerProfileValue(r, settings.InvoiceNumberPartSeparator);

		}	}
		catch( InvoiceSourceException )
		{
			// The connection is closed on both failure paths because the caller never receives it.
			OleDbHelper.CloseDatabase(db);
			throw;
		}
		catch( Exception e )
		{
			OleDbHelper.CloseDatabase(db);
			throw new InvoiceSourceException (schema, e);
		}
		return db;
	}

	// The object is not thread-safe.
	private class InvoiceCounter : IInvoiceCounter
	{
		public InvoiceCounter(OleDbConnection db, Data.SellerProfile seller, Schema schema)
		{
			// The start number must lie in 1..Int32.MaxValue so the checked int cast cannot
			// overflow. A profile read with a missing or negative start, which becomes 0, fails
			// here.
			if( seller.InvoiceStartNumber < 1 || Int32.MaxValue < seller.InvoiceStartNumber )
				throw new UnexpectedException();
			m_startNumber = checked((int) seller.InvoiceStartNumber);
			m_partSeparator = seller.InvoiceNumberPartSeparator;
			m_schema = schema;
			// The separate connection keeps the counter's transactions apart from the source's own
			// connection, and Dispose closes it.
			m_db = new OleDbConnection(db.ConnectionString);
			m_db.Open();
		}

		// Commits the number that was scheduled in the last call to GetNextInvoiceNumber.
		public void Commit()
		{
			if( m_tran is null )
				throw new UnexpectedException();
			try
			{
				m_tran.Commit();
			}
			catch( Exception e )
			{
				throw new InvoiceSourceException (m_schema, e);
			}
			finally
			{
				// The finally clears the pending state whether or not the commit succeeded, so the
				// counter accepts a new GetNextInvoiceNumber call even after a failed commit.
				m_tran.Dispose();
				m_tran = null;
				m_recordIndex = null;
		}	}

		public void Dispose()
		{
			if( m_tran is not null )
			{
				try
				{
					// Note: Reached only if the last scheduled number was not committed.
					m_tran.Rollback();
					m_tran.Dispose();
				}
				catch
				{
					// Pend it. The calling code cannot fix it, and Dispose would throw in catch expressions,if exceptions were rethrown.
				}
			}
			OleDbHelper.CloseDatabase(m_db);
			GC.SuppressFinalize(this);
		}

		// Each call must be followed by Commit before the next call.
		// If Commit previously fails, the numbers will be reused starting from the first new number.
		public DocumentNumber GetNextInvoiceNumber (int year, InvoicingDevice device)
		{
			// A pending transaction means the previous number was neither committed nor discarded.
			if( m_tran is not null )
				throw new UnexpectedException();
			
			// The year must lie in 2026..32767, where the upper bound matches the checked short
			// cast below. For example, 2025 and 40000 both throw.
			if( year < 2026 || Int16.MaxValue < year )
				throw new ArgumentOutOfRangeException(nameof(year));
			if( !device.IsForInvoicing )
				throw new UnexpectedException();

			// The transaction begins after the argument checks, and a failure below rolls it back,
			// so a failed call leaves no number scheduled.
			m_tran = m_db.BeginTransaction();

			try
			{
				using( var q = OleDbHelper.CreateCommand(Schema.InsertNextBranchInvoiceCounterSql, m_db,
					Schema.GetInsertNextBranchInvoiceCounterParams(device, checked((short) year), m_startNumber, m_partSeparator), true) )
				{
					q.Transaction = m_tran;
					// The insert must affect exactly one row. A count of 0 or 2 throws, and the
					// catch below discards the transaction.
					if( 1 != q.ExecuteNonQuery() )
						throw new InvalidUpdateRecordCountException();
				}
				// The autonumber of the row just inserted, read in the same transaction, is the
				// key of the select that returns its number.
				m_recordIndex = OleDbHelper.GetLastAutoNumber(m_db, m_tran);

				using( var q = OleDbHelper.CreateCommand(Schema.SelectBranchInvoiceNumberSql, m_db,
					Schema.GetSelectBranchInvoiceNumberParams(m_recordIndex.Value), true) )
				{
					q.Transaction = m_tran;
 					// The transaction stays open after return, and the number becomes final only
 					// when Commit runs.
 					return new DocumentNumber(Schema.GetBranchInvoiceNumberValue(q), device);
			}	}
			catch( Exception e )
			{
				// Disposing the uncommitted transaction discards the inserted row, and clearing
				// the fields makes the counter usable again.
				m_tran.Dispose();
				m_tran = null;
				m_recordIndex = null;
				throw new InvoiceSourceException(m_schema, e);
			}
		}

		// Parameters:
		private readonly int m_startNumber;
		private readonly char m_partSeparator;
		private readonly Schema m_schema;

		private readonly OleDbConnection m_db;

		// State for a number scheduling:
		private OleDbTransaction? m_tran = null;
		/// <summary>
		/// m_tran and this index are non-null only between a successful GetNextInvoiceNumber and
		/// the following Commit or Dispose.
		/// </summary>
		private int? m_recordIndex = null;
	}
}
}
