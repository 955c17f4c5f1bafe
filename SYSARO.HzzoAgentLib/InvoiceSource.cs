/*
 * Reads and writes the invoicing data of one organisational unit in an OLE DB database: request
 * rows, the capit and recap rows each request returns, invoices built from them, and the links
 * from source rows to invoices. The public constructor opens the connection and loads the unit
 * profile and its invoicing devices before any other call can run. A private request counter ties
 * each inserted capit or recap row to the request row that fetched it. That makes the call order
 * fixed: insert the request, mark it succeeded, then insert its records. Statement text, parameter
 * arrays and row mapping come from the nested Schema class, whose subclasses supply the SQL that
 * differs per database, the schema name and the expected tables.
 */
using SYSARO.HzzoAgentLib.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using static SYSARO.HzzoAgentLib.InvoiceSource;

#nullable enable

namespace SYSARO.HzzoAgentLib
{
  /// <summary>
  /// Most methods catch any exception other than InvoiceSourceException and rethrow it wrapped with
  /// the schema, so callers usually see one exception type. The three iterator queries have no such
  /// wrapper, and their database errors surface unwrapped while the caller enumerates.
  /// </summary>
  public sealed class InvoiceSource : DataSourceBase
  {
    /// <summary>
    /// Built once in OpenDatabase from the single profile row. IsOrgUnit compares against its unit
    /// id, and the unit code also filtered the device list.
    /// </summary>
    private readonly OrgUnitProfile    m_orgUnitProfile;
    /// <summary>
    /// Filled once in OpenDatabase from the rows matching the profile's unit code and never
    /// reloaded. Callers get it through a read-only view.
    /// </summary>
    private readonly List<InvoicingDevice> m_invoicingDevices;
    /// <summary>
    /// Supplies the per-database SQL and row mappers. It is also attached to every exception this
    /// class wraps, so the failing schema can be identified.
    /// </summary>
    private readonly Schema            m_schema;


    public OrgUnitProfile OrgUnitProfile                        => m_orgUnitProfile;
    public IReadOnlyList<InvoicingDevice> InvoicingDevices      => m_invoicingDevices;


    /// <summary>
    /// Hands the concrete schema to the base class through its abstract hook.
    /// </summary>
    protected override SchemaBase GetSchema()                   => m_schema;

    /// <summary>
    /// Null until InsertCapitRequest or InsertRecapRequest succeeds, and replaced by each later
    /// request insert. Members that use it with the null-forgiving operator dereference null if
    /// called earlier. That NullReferenceException happens inside their try blocks, so it reaches
    /// the caller wrapped in InvoiceSourceException.
    /// </summary>
    private InvoiceSourceCounter? m_invoiceSourceCounter;


    /// <summary>
    /// OpenDatabase runs as the first argument of the chained call. Arguments are evaluated left to
    /// right, so profile and devices are already assigned when they are passed on. If it throws, it
    /// has closed the connection itself and no object is created.
    /// </summary>
    public InvoiceSource(string institutionCode, HeraSettings settings, Schema schema)
      : this(OpenDatabase(settings, schema, institutionCode, out var profile, out var devices), profile, devices, schema)
    {
    }

    /// <summary>
    /// The base constructor receives the open connection, which the methods here reach as m_db.
    /// </summary>
    private InvoiceSource(OleDbConnection db, OrgUnitProfile profile, List<InvoicingDevice> devices, Schema schema) : base(db)
    {
      m_orgUnitProfile   = profile;
      m_invoicingDevices = devices;
      m_schema           = schema;
    }


    /// <summary>
    /// Numbers invoices per year, unit and terminal, following the invoices already in this database.
    /// </summary>
    public IInvoiceCounter GetTerminalInvoiceCounter() => new TerminalInvoiceCounter(m_db, m_schema);

    /// <summary>
    /// Equality follows HzzoUnitId.Comparer rather than reference or default equality, so whatever
    /// that comparer ignores is ignored here too.
    /// </summary>
    public bool IsOrgUnit(HzzoUnitId hzzoUnitId)
    {
      return HzzoUnitId.Comparer.Equals(hzzoUnitId, m_orgUnitProfile.HzzoUnitId);
    }

    /// <summary>
    /// The record must still be temporary, and that check sits outside the try, so this method does
    /// not wrap its exception. The parameter builder reads the counter's current reference through
    /// the implicit conversion, and the later Take returns that same reference and advances. The
    /// returned record therefore carries exactly the FIQ_INDEX and FIQ_ORDER that were written. For
    /// example, after Start the first call writes order 1 and leaves the counter at 2.
    /// UpdateLastCapitRequestSucceeded must run first so the counter has been started.
    /// </summary>
    public CapitRecord InsertCapit(CapitRecord rec)
    {
      if (!rec.IsTemporaryRecord)
        throw new UnexpectedException();

      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.InsertCapitSql,
                        connection:     m_db,
                        parameters:     Schema.GetInsertCapitParams(m_invoiceSourceCounter!, rec),
                        noBlankStrings: true
                      );

        // Exactly one row must be inserted; zero or several raise
        // InvalidUpdateRecordCountException.
        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();

        // The autonumber is read immediately after the insert on the same connection, with no
        // statement in between, so it is this row's key. Take runs only after the row-count check
        // passes, so a rejected insert does not use up an order number.
        return new CapitRecord
               (
                  OleDbHelper.GetLastAutoNumber(m_db),
                  m_invoiceSourceCounter!.Take(),
                  rec
               );
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        // The earlier catch lets an InvoiceSourceException pass unchanged so it is not wrapped
        // twice. Every other failure is wrapped together with the schema.
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Writes the request row with its call time, trimmed window bounds and institution code. It
    /// then replaces the counter with one keyed to the new row, so any numbering left from an
    /// earlier request is discarded.
    /// </summary>
    public void InsertCapitRequest(DateTime now, CapitRequest rec)
    {
      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.InsertCapitRequestSql,
                        connection:     m_db,
                        parameters:     Schema.GetInsertCapitRequestParams(now, rec),
                        noBlankStrings: true
                      );

        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();

        // The new counter starts at record number 0. Start, called by
        // UpdateLastCapitRequestSucceeded, must move it to 1 before Take will hand out references.
        m_invoiceSourceCounter = new InvoiceSourceCounter(OleDbHelper.GetLastAutoNumber(m_db));
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Inserts the invoice and its capit link as one unit: if either statement fails or affects a
    /// row count other than one, both are rolled back. The returned record carries the key the
    /// database assigned.
    /// </summary>
    public InvoiceRecord InsertInvoiceForCapit(InvoiceRecord rec)
    {
      try
      {
        if (!rec.IsTemporaryRecord)
          throw new UnexpectedException();

        InvoiceRecord invoiceRecord;

        // While a local transaction is pending on a connection, ADO.NET requires each command on
        // that connection to be given the transaction. That is why both commands get Transaction
        // set and the autonumber lookup receives it too.
        using var transaction = m_db.BeginTransaction();
        try
        {
          using var q1 = OleDbHelper.CreateCommand
                        (
                          queryText:      Schema.InsertInvoiceSql,
                          connection:     m_db,
                          parameters:     Schema.GetInsertInvoiceSqlParams(rec),
                          noBlankStrings: true
                        );

          q1.Transaction = transaction;

          var res = q1.ExecuteNonQuery();
          if (1 != res)
            throw new InvalidUpdateRecordCountException();

          // The key must be read before the link insert, because the link parameters use the new
          // RecordIndex.
          invoiceRecord = new InvoiceRecord(OleDbHelper.GetLastAutoNumber(m_db, transaction), rec);

          // Passes the invoice's BT10 and its new FSI_INDEX. A BT10 that matches no row or several
          // rows makes the count differ from one, and then the invoice row is rolled back as well.
          using var q2 = OleDbHelper.CreateCommand
                        (
                          queryText:      Schema.InsertInvoiceCapitSql,
                          connection:     m_db,
                          parameters:     Schema.GetInsertInvoiceCapitSqlParams(invoiceRecord),
                          noBlankStrings: false
                        );

          q2.Transaction = transaction;

          res = q2.ExecuteNonQuery();
          if (1 != res)
            throw new UnexpectedException();
        }
        catch
        {
          // An error thrown by Rollback itself is swallowed so that the bare throw re-raises the
          // original failure with its stack trace.
          try { transaction.Rollback(); } catch { }
          throw;
        }
        // Commit runs only when both statements affected one row each. A failure in Commit is
        // wrapped by the outer catch, and the transaction is disposed by its using declaration.
        transaction.Commit();

        return invoiceRecord;
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Follows the same transactional pattern as InsertInvoiceForCapit. Here the second statement
    /// writes the new invoice key into the spec row, and the column it writes depends on the spec's
    /// cost allocation.
    /// </summary>
    public InvoiceRecord InsertInvoiceForRecap(InvoiceRecord rec, SpecRecord spec)
    {
      try
      {
        if (!rec.IsTemporaryRecord)
          throw new UnexpectedException();

        InvoiceRecord invoiceRecord;

        using var transaction = m_db.BeginTransaction();
        try
        {
          using var q1 = OleDbHelper.CreateCommand
                        (
                          queryText:      Schema.InsertInvoiceSql,
                          connection:     m_db,
                          parameters:     Schema.GetInsertInvoiceSqlParams(rec),
                          noBlankStrings: true
                        );

          q1.Transaction = transaction;

          var res = q1.ExecuteNonQuery();
          if (1 != res)
            throw new InvalidUpdateRecordCountException();

          invoiceRecord = new InvoiceRecord(OleDbHelper.GetLastAutoNumber(m_db, transaction), rec);

          string sqlSpecInvRef;

          // Basic insurance selects the basic-reference update and supplemental insurance selects
          // the supplemental one. Any other value throws inside the transaction, so the invoice
          // row just inserted is rolled back.
          switch (spec.CostAllocation)
          {
            case CostAllocation.BasicInsurance:

              sqlSpecInvRef = m_schema.UpdateSpecBasicInvoiceRefSql;
              break;

            case CostAllocation.SupplementalInsurance:

              sqlSpecInvRef = m_schema.UpdateSpecSupplementalInvoiceRefSql;
              break;

            default:

              throw new UnexpectedException();
          }

          using var q2 = OleDbHelper.CreateCommand
                        (
                          queryText:      sqlSpecInvRef,
                          connection:     m_db,
                          parameters:     Schema.GetUpdateSpecInvoiceRefParams(invoiceRecord, spec),
                          noBlankStrings: false
                        );

          q2.Transaction = transaction;

          // The update is keyed by spec.RecordIndex; if no row or more than one row matches, the
          // whole invoice insert is undone.
          res = q2.ExecuteNonQuery();
          if (1 != res)
            throw new UnexpectedException();
        }
        catch
        {
          try { transaction.Rollback(); } catch { }
          throw;
        }
        transaction.Commit();

        return invoiceRecord;
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Same sequence as InsertCapit. The recap row is written with the counter's current reference,
    /// and after a one-row insert Take returns that reference and advances it. The counter
    /// therefore has to be started by UpdateLastRecapRequestSucceeded first.
    /// </summary>
    public RecapRecord InsertRecap(RecapRecord rec)
    {
      if (!rec.IsTemporaryRecord)
        throw new UnexpectedException();

      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.InsertRecapSql,
                        connection:     m_db,
                        parameters:     Schema.GetInsertRecapParams(m_invoiceSourceCounter!, rec),
                        noBlankStrings: true
                      );

        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();

        return new RecapRecord
               (
                  OleDbHelper.GetLastAutoNumber(m_db),
                  m_invoiceSourceCounter!.Take(),
                  rec
               );
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }
      
    /// <summary>
    /// Writes the recap request row, including the spec number and a null invoice type, then starts
    /// a fresh counter at record 0 keyed to the row's autonumber.
    /// </summary>
    public void InsertRecapRequest(DateTime now, RecapRequest rec)
    {
      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.InsertRecapRequestSql,
                        connection:     m_db,
                        parameters:     Schema.GetInsertRecapRequestParams(now, rec),
                        noBlankStrings: true
                      );

        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();

        m_invoiceSourceCounter = new InvoiceSourceCounter(OleDbHelper.GetLastAutoNumber(m_db));
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// An iterator: nothing runs until enumeration starts, and the command and reader stay open
    /// until enumeration ends or the enumerator is disposed. Exceptions are not wrapped here.
    /// </summary>
    public IEnumerable<(CapitRecord rec, uint count)> SelectCapitsForInvoicing(DateTime dateFrom, DateTime dateTo, short? month, short? year)
    {
      using var q = OleDbHelper.CreateCommand
                    (
                      queryText:      m_schema.SelectCapitsForInvoicingSql,
                      connection:     m_db,
                      parameters:     Schema.GetSelectCapitsForInvoicingParams(dateFrom, dateTo, month, year),
                      noBlankStrings: true
                    );

      using var r = q.ExecuteReader();

      // hasMoreRecords always tells whether the reader is positioned on a row that has not been
      // consumed yet, so the outer loop starts each group on an unread row.
      var hasMoreRecords = r.Read();
      
      while (hasMoreRecords)
      {
        var capitRec  = m_schema.GetCapitRecordValue(r);
        var recCount  = 0U;

        hasMoreRecords = r.Read();
        // Only rows immediately following the group's first row are compared with it. Two rows for
        // the same capit separated by a different one therefore yield two separate tuples.
        while (hasMoreRecords && m_schema.GetCapitRecordValue(r).ReferencesSameCapit(capitRec))
        {
          ++recCount;
          hasMoreRecords = r.Read();
        }

        // The count excludes the first row. For rows A, A, A, B the iterator yields (A, 2) and
        // then (B, 0).
        yield return (capitRec, recCount);
      }
    }

    /// <summary>
    /// A deferred iterator that maps each row in turn. The reader stays open until the caller
    /// finishes enumerating or disposes the enumerator.
    /// </summary>
    public IEnumerable<InvoiceRecord> SelectInvoicesForSending(DateTime dateFrom, DateTime dateTo, DocumentNumber invoiceNumber)
    {
      using var q = OleDbHelper.CreateCommand
                    (
                      queryText:      Schema.SelectInvoicesForSendingSql,
                      connection:     m_db,
                      parameters:     Schema.GetSelectInvoicesForSendingParams(dateFrom, dateTo, invoiceNumber),
                      noBlankStrings: true
                    );

      using var r = q.ExecuteReader();

      while (r.Read())
        yield return m_schema.GetInvoiceRecordValue(r, m_orgUnitProfile.HzzoUnitId.InstCode);
    }

      /// <summary>
      /// Runs a scalar query with minDate as the lower bound and returns whatever
      /// DbCast&lt;DateTime&gt; makes of the result, which may be null. Failures are wrapped like
      /// the writing methods.
      /// </summary>
      public DateTime? SelectOldestNonRecapedSpecDate(DateTime minDate)
      {
        try
        {
          using var q = OleDbHelper.CreateCommand
                        (
                          queryText: m_schema.SelectOldestNonRecapedSpecDateSql,
                          connection: m_db,
                          parameters: Schema.GetSelectOldestNonRecapedSpecDateParams(minDate),
                          noBlankStrings: true
                        );

          return Schema.GetSelectOldestNonRecapedSpecDateValue(q);
        }
        catch (InvoiceSourceException) { throw; }
        catch (Exception ex)
        {
          throw new InvoiceSourceException(m_schema, ex);
        }
      }
    
    /// <summary>
    /// Deferred and unwrapped like SelectCapitsForInvoicing. The query is always limited to recaps
    /// whose status is Approved. Each tuple holds the spec and recap of a group's first row, plus
    /// how many directly following rows reference the same spec.
    /// </summary>
    public IEnumerable<(SpecRecord spec, RecapRecord recap, uint count)> SelectRecapsForInvoicing(DateTime dateFrom, DateTime dateTo, string specNumber)
    {
      using var q = OleDbHelper.CreateCommand
                    (
                      queryText:      m_schema.SelectRecapsForInvoicingSql,
                      connection:     m_db,
                      parameters:     Schema.GetSelectRecapsForInvoicingParams(dateFrom, dateTo, specNumber, RecapStatus.Approved),
                      noBlankStrings: true
                    );

      using var r = q.ExecuteReader();

      var hasMoreRecords = r.Read();
      
      while (hasMoreRecords)
      {
        var recapRec  = m_schema.GetRecapRecordValue(r);
        // Both mappers read the same row, so the query must return recap and spec columns
        // together. The spec mapper takes column 0 as its index, while the recap mapper reads
        // FIR_INDEX by name.
        var specRec   = m_schema.GetSpecRecordValue(r);
        var recCount  = 0U;

        hasMoreRecords = r.Read();
        // As in the capit grouping, for recap rows of specs S, S, T the iterator yields S with
        // count 1 and then T with count 0.
        while (hasMoreRecords && m_schema.GetRecapRecordValue(r).ReferencesSameSpec(recapRec))
        {
          ++recCount;
          hasMoreRecords = r.Read();
        }

        yield return (specRec, recapRec, recCount);
      }
    }

    /// <summary>
    /// Only a stored invoice can be locked, because the update is keyed by its RecordIndex; a
    /// temporary record is rejected first. Exactly one row must change.
    /// </summary>
    public void UpdateInvoiceNumberLock(InvoiceRecord rec)
    {
      try
      {
        if (rec.IsTemporaryRecord)
          throw new UnexpectedException();

        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.UpdateInvoiceNumberLockSql,
                        connection:     m_db,
                        parameters:     Schema.GetUpdateInvoiceNumberLockParams(rec),
                        noBlankStrings: true
                      );

        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// A null broker id is allowed, but a blank one is refused by the parameter builder. That
    /// ArgumentException is raised inside the try, so it reaches the caller wrapped.
    /// </summary>
    public void UpdateInvoiceSendingStatus(InvoiceRecord rec, DateTime sendingDtm, string? invoiceBrokerId)
    {
      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.UpdateInvoiceSendingStatusSql,
                        connection:     m_db,
                        parameters:     Schema.GetUpdateInvoiceSendingStatusParams(rec, sendingDtm, invoiceBrokerId),
                        noBlankStrings: true
                      );

        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Updates the current request row using only its RequestIndex, then calls Start. Start runs
    /// only after the update reported one row, so a failed update leaves the counter unstarted and
    /// Take keeps refusing references. Start also throws if the counter was already started for
    /// this request.
    /// </summary>
    public void UpdateLastCapitRequestSucceeded(CapitResult rec)
    {
      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.UpdateRequestSuccededSql,
                        connection:     m_db,
                        parameters:     Schema.GetUpdateCapitRequestSuccededParams(m_invoiceSourceCounter!, rec),
                        noBlankStrings: true
                      );

        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();

        m_invoiceSourceCounter!.Start();
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Records the exception message on the current request row. The counter is not started, so
    /// Take will not issue references under a failed request.
    /// </summary>
    public void UpdateLastRequestFailed(Exception exFail)
    {
      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.UpdateRequestFailedSql,
                        connection:     m_db,
                        parameters:     m_schema.GetUpdateRequestFailedParams(m_invoiceSourceCounter!, exFail),
                        noBlankStrings: true
                      );
        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Uses the same statement as the capit variant; only the value given for p_Records differs.
    /// Start follows only after a one-row update.
    /// </summary>
    public void UpdateLastRecapRequestSucceeded(RecapResult rec)
    {
      try
      {
        using var q = OleDbHelper.CreateCommand
                      (
                        queryText:      Schema.UpdateRequestSuccededSql,
                        connection:     m_db,
                        parameters:     Schema.GetUpdateRecapRequestSuccededParams(m_invoiceSourceCounter!, rec),
                        noBlankStrings: true
                      );
        var res = q.ExecuteNonQuery();
        if (1 != res)
          throw new InvalidUpdateRecordCountException();

        m_invoiceSourceCounter!.Start();
      }
      catch (InvoiceSourceException) { throw; }
      catch (Exception ex)
      {
        throw new InvoiceSourceException(m_schema, ex);
      }
    }

    /// <summary>
    /// Opens the database file chosen by the schema name, then reads the profile before the
    /// devices, because the device query filters on the profile's unit code. A missing profile row
    /// raises HeraConfigRecordMissingException, which the catch below wraps like any other error.
    /// On every failure the connection is closed before rethrowing, so the caller never receives a
    /// half-initialised connection.
    /// </summary>
    private static OleDbConnection OpenDatabase(HeraSettings settings, Schema schema, string institutionCode, out OrgUnitProfile profile, out List<InvoicingDevice> invoicingDevices)
    {
      var db = OleDbHelper.OpenDatabase(settings.OleDbProvider, settings.GetDatabasePath(schema.SchemaName), false);
      try
      {
        using (var q = OleDbHelper.CreateCommand(queryText: schema.SelectOrgUnitProfileSql, connection: db))
        {
          // SingleRow asks the provider for one row at most; only the first profile row is read,
          // and any further rows are ignored.
          using var r = q.ExecuteReader(CommandBehavior.SingleRow);
          if (!r.Read())
            throw new HeraConfigRecordMissingException(schema.SchemaName);

          profile = schema.GetOrgUnitProfileValue(r, institutionCode);
        }

        using (var q = OleDbHelper.CreateCommand(queryText: schema.SelectInvoicingDevicesSql, connection: db, parameters: Schema.GetSelectInvoicingDevicesParams(profile.HzzoUnitId)))
        {
          using var r = q.ExecuteReader();

          invoicingDevices = new List<InvoicingDevice>();
          while (r.Read())
            invoicingDevices.Add(Schema.GetInvoicingDeviceValue(r));
        }
      }
      catch (Exception ex)
      {
        OleDbHelper.CloseDatabase(db);
        throw new InvoiceSourceException(schema, ex);
      }

      return db;
    }




    /// <summary>
    /// Holds the reference under which the current request's records are written: the request row
    /// key plus a running record number. Example for request key 57: created as (57, 0); Start
    /// gives (57, 1); Take returns (57, 1) and leaves (57, 2); the next Take returns (57, 2).
    /// </summary>
    private class InvoiceSourceCounter
    {
      private InvoiceSourceRef m_current;


      public InvoiceSourceCounter(int requestIndex)
      {
        m_current = new(requestIndex, 0);
      }


      /// <summary>
      /// Throws if the current reference already counts as valid, so a request cannot be started
      /// twice. The request key is kept and only the record number is set to 1.
      /// </summary>
      public void Start()
      {
        if (m_current.IsValid)
          throw new UnexpectedException();
        m_current = new InvoiceSourceRef(m_current.RequestIndex, 1);
      }

      /// <summary>
      /// Returns the current reference and then advances the record number by one. It throws while
      /// the reference is not valid.
      /// </summary>
      public InvoiceSourceRef Take()
      {
        var ret = m_current;
        if (!ret.IsValid)
          throw new UnexpectedException();

        m_current = new InvoiceSourceRef(m_current.RequestIndex, m_current.RecordNo + 1);
        return ret;
      }

      /// <summary>
      /// Returns the current reference without advancing it. This lets a parameter builder take the
      /// counter where an InvoiceSourceRef is expected and see exactly the reference the following
      /// Take will return.
      /// </summary>
      public static implicit operator InvoiceSourceRef(InvoiceSourceCounter counter)
      {
        return counter.m_current;
      }
    }


    /// <summary>
    /// The next number is the last one of the year, unit and terminal plus one; it is taken when its
    /// invoice is inserted, so each call must be followed by Commit before the next.
    /// </summary>
    private sealed class TerminalInvoiceCounter : IInvoiceCounter
    {
      private readonly OleDbConnection m_db;
      private readonly Schema          m_schema;
      /// <summary>
      /// True from a successful GetNextInvoiceNumber until Commit. While it is set, no second
      /// number can be read, so two invoices cannot both receive the same last-plus-one value.
      /// </summary>
      private bool                     m_scheduled;

      public TerminalInvoiceCounter(OleDbConnection db, Schema schema)
      {
        m_db     = db;
        m_schema = schema;
      }

      /// <summary>
      /// Rejects the call while a number is pending or when the device is not flagged for
      /// invoicing; both checks run before the try and are not wrapped. For example, if the last
      /// number for this year and device is 41, the result is 42; with no invoices that year it is
      /// 1.
      /// </summary>
      public DocumentNumber GetNextInvoiceNumber(int year, InvoicingDevice device)
      {
        if (m_scheduled || !device.IsForInvoicing)
          throw new UnexpectedException();

        try
        {
          using var q = OleDbHelper.CreateCommand
                        (
                          queryText:      Schema.SelectLastTerminalInvoiceNumberSql,
                          connection:     m_db,
                          parameters:     Schema.GetSelectLastTerminalInvoiceNumberParams(year, device),
                          noBlankStrings: true
                        );

          // ExecuteScalar returns null when there is no row at all. Coalescing to DBNull makes
          // that case look the same to DbCast as a NULL aggregate, and both end up as 0.
          var last = OleDbHelper.DbCast<int>(q.ExecuteScalar() ?? DBNull.Value);
          // The flag is set only after the query succeeded, so a failed read leaves the counter
          // ready for another attempt.
          m_scheduled = true;
          return new DocumentNumber((last ?? 0) + 1, device);
        }
        catch (Exception ex)
        {
          throw new InvoiceSourceException(m_schema, ex);
        }
      }

      /// <summary>
      /// Only clears the pending flag and writes nothing. Call it after the invoice carrying the
      /// number has been inserted, because the next read depends on that row.
      /// </summary>
      public void Commit()
      {
        if (!m_scheduled)
          throw new UnexpectedException();
        m_scheduled = false;
      }

      /// <summary>
      /// Nothing to release: the connection belongs to the InvoiceSource that created this counter.
      /// </summary>
      public void Dispose()
      {
      }
    }


    /// <summary>
    /// Combines static parameter builders and shared SQL with abstract or virtual statements that
    /// each database supplies. Its instance mappers turn reader rows into records by column name,
    /// using NonNull and NonBlank for required columns and the OleDbHelper Opt readers for columns
    /// that may be empty.
    /// </summary>
    public abstract class Schema : SchemaBase
    {
      /// <summary>
      /// Length limits passed as maxLen with string parameters. Some calls pass a literal 10
      /// instead of a named constant.
      /// </summary>
      private const ushort  ResponseMessage_Size    = 200;
      private const ushort  HealthcareInstitutionCode_Size = 9;
      private const ushort  FIQ_ERROR_Size          = 200;
      private const ushort  BT10_Size               = 50;
      private const ushort  UnitCode_Size           = 50;
      private const ushort  BT23_Size               = 100;
      private const ushort  Status_Size             = 20;

      
      
      // **************************************************************************************
      //             Capit specific
      // **************************************************************************************

      internal static string InsertCapitSql                 => Sql.InsertCapit;
      /// <summary>
      /// The OLE DB provider binds parameters by position, so the order of this array has to follow
      /// the placeholders in the statement. FIQ_INDEX and FIQ_ORDER come from the counter's
      /// reference, and the remaining values come from the record.
      /// </summary>
      internal static OleDbHelper.Par[] GetInsertCapitParams(InvoiceSourceRef invoiceSourceRef, CapitRecord rec)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIQ_INDEX",               value: invoiceSourceRef.RequestIndex),
          new OleDbHelper.Par(name: "p_FIQ_ORDER",               value: invoiceSourceRef.RecordNo),
          new OleDbHelper.Par(name: "p_UnitCode",                value: rec.HzzoUnitId.UnitCode,      maxLen: UnitCode_Size),
          new OleDbHelper.Par(name: "p_BT10",                    value: rec.BT10,                     maxLen: BT10_Size),
          new OleDbHelper.Par(name: "p_BT23",                    value: rec.BT23,                     maxLen: BT23_Size),
          new OleDbHelper.Par(name: "p_ControlDate",             value: rec.ControlDate.TrimToSec()),
          new OleDbHelper.Par(name: "p_CalculationMonth",        value: rec.Month),
          new OleDbHelper.Par(name: "p_CalculationYear",         value: rec.Year),
          new OleDbHelper.Par(name: "p_CalculationTypeCode",     value: rec.CalculationTypeCode,       maxLen: 10),
          new OleDbHelper.Par(name: "p_CalculationDateFrom",     value: rec.CalculationDateFrom.TrimToSec()),
          new OleDbHelper.Par(name: "p_CalculationDateTo",       value: rec.CalculationDateTo.TrimToSec()),
          new OleDbHelper.Par(name: "p_MedicalActivityCode",     value: rec.MedicalActivityCode,       maxLen: 10),
          new OleDbHelper.Par(name: "p_Amount",                  value: rec.Amount)
        ];
      }

      internal static string InsertCapitRequestSql          => Sql.InsertCapitRequest;
      /// <summary>
      /// The call time is passed as given, while the window bounds go through TrimToSec.
      /// </summary>
      internal static OleDbHelper.Par[] GetInsertCapitRequestParams(DateTime now, CapitRequest req)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIQ_DTM",                 value: now),
          new OleDbHelper.Par(name: "p_FIQ_DT_FROM",             value: req.ControlDateFrom.TrimToSec()),
          new OleDbHelper.Par(name: "p_FIQ_DT_TO",               value: req.ControlDateTo.TrimToSec()),
          new OleDbHelper.Par(name: "p_HealthcareInstitutionCode", value: req.HzzoUnitId.InstCode)
        ];
      }
      
      /// <summary>
      /// Virtual rather than abstract: every schema uses the shared statement unless a subclass
      /// overrides it.
      /// </summary>
      internal virtual string SelectCapitsForInvoicingSql   => Sql.SelectCapitsForInvoicing;      
      /// <summary>
      /// The lower bound goes through ToStartOfDaySec and the upper through ToEndOfDaySec. A null
      /// month or year is passed on as a null parameter value.
      /// </summary>
      internal static OleDbHelper.Par[] GetSelectCapitsForInvoicingParams(DateTime dateFrom, DateTime dateTo, short? month, short? year)
      {
        return
        [
          new OleDbHelper.Par(name: "p_DateFrom",                value: dateFrom.ToStartOfDaySec()),
          new OleDbHelper.Par(name: "p_DateTo",                  value: dateTo.ToEndOfDaySec()),
          new OleDbHelper.Par(name: "p_Month",                   value: month),
          new OleDbHelper.Par(name: "p_Year",                    value: year)
        ];
      }

      /// <summary>
      /// The FIQ pair rebuilds the request reference the row was written under. BT23 and FSI_INDEX
      /// are the only optional columns, so invoiceRecordIndex is null wherever FSI_INDEX is null.
      /// </summary>
      internal CapitRecord GetCapitRecordValue(OleDbDataReader r)
      {
        return new CapitRecord
        (
          recordIndex:          NonNull<int>(r, "FIC_INDEX"),
          invoiceSourceRef:     new InvoiceSourceRef(NonNull<int>(r, "FIQ_INDEX"), NonNull<int>(r, "FIQ_ORDER")),
          hzzoUnitId:           new HzzoUnitId(instCode: NonBlank(r, "HealthcareInstitutionCode"), unitCode: NonBlank(r, "UnitCode")),
          bt10:                 NonBlank(r, "BT10"),
          bt23:                 OleDbHelper.GetStringOpt(r, "BT23"),
          controlDate:          NonNull<DateTime>(r, "ControlDate"),
          month:                NonNull<short>(r, "CalculationMonth"),
          year:                 NonNull<short>(r, "CalculationYear"),
          calculationTypeCode:  NonBlank(r, "CalculationTypeCode"),
          calculationDateFrom:  NonNull<DateTime>(r, "CalculationDateFrom"),
          calculationDateTo:    NonNull<DateTime>(r, "CalculationDateTo"),
          medicalActivityCode:  NonBlank(r, "MedicalActivityCode"),
          amount:               NonNull<decimal>(r, "Amount"),
          invoiceRecordIndex:   OleDbHelper.GetValueOpt<int>(r, "FSI_INDEX")
        );
      }


      // **************************************************************************************
      //             Invoice specific
      // **************************************************************************************

      internal static string InsertInvoiceSql               => Sql.InsertInvoice;
      /// <summary>
      /// The number parts come from the DocumentNumber and its device. The payer enum's underlying
      /// value is cast to char and stored as a one-character string, the same form ParseEnumChar
      /// reads back.
      /// </summary>
      internal static OleDbHelper.Par[] GetInsertInvoiceSqlParams(InvoiceRecord r)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FSI_INV_DTM",           value: r.InvoiceDateTime.TrimToSec()),
          new OleDbHelper.Par(name: "p_FSI_BUSPRM",            value: r.InvoiceNumber.Device.UnitCode),
          new OleDbHelper.Par(name: "p_FSI_INV_NUM",           value: r.InvoiceNumber.NumberValue),
          new OleDbHelper.Par(name: "p_FSI_TERMNL",            value: r.InvoiceNumber.Device.Terminal),
          new OleDbHelper.Par(name: "p_FSI_INV_SEP",           value: r.InvoiceNumberPartSeparator),
          new OleDbHelper.Par(name: "p_FSO_HANDLE",            value: r.FisOperatorHandle),
          new OleDbHelper.Par(name: "p_FSI_PAYER",             value: ((char)r.PayerCode).ToString()),
          new OleDbHelper.Par(name: "p_BT10",                  value: r.InvoiceRecap.BT10),
          new OleDbHelper.Par(name: "p_BT23",                  value: r.InvoiceRecap.BT23),
          new OleDbHelper.Par(name: "p_BT72",                  value: r.InvoiceRecap.BT72.TrimToSec()),
          new OleDbHelper.Par(name: "p_FSI_AMOUNT",            value: r.InvoiceRecap.Amount),
          new OleDbHelper.Par(name: "p_FSI_GROSS",             value: r.InvoiceRecap.GrossAmount),
          new OleDbHelper.Par(name: "p_FIQ_INDEX",             value: r.SourceRef.RequestIndex),
          new OleDbHelper.Par(name: "p_FIQ_ORDER",             value: r.SourceRef.RecordNo)
        ];
      }
                  
      internal static string InsertInvoiceCapitSql          => Sql.InsertInvoiceCapit;
      /// <summary>
      /// Only BT10 and the new invoice key are bound, so the record must already hold its database
      /// key.
      /// </summary>
      internal static OleDbHelper.Par[] GetInsertInvoiceCapitSqlParams(InvoiceRecord r)
      {
        return
        [
          new OleDbHelper.Par(name: "p_BT10",                  value: r.InvoiceRecap.BT10),
          new OleDbHelper.Par(name: "p_FSI_INDEX",             value: r.RecordIndex)
        ];
      }

      internal static string SelectLastTerminalInvoiceNumberSql => Sql.SelectLastTerminalInvoiceNumber;
      /// <summary>
      /// Covers the whole calendar year: for year Y, from the start of 1 January to the end of 31
      /// December of Y, restricted to one unit code and terminal.
      /// </summary>
      internal static OleDbHelper.Par[] GetSelectLastTerminalInvoiceNumberParams(int year, InvoicingDevice device)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FSI_BUSPRM",             value: device.UnitCode),
          new OleDbHelper.Par(name: "p_FSI_TERMNL",             value: device.Terminal),
          new OleDbHelper.Par(name: "p_DateFrom",               value: new DateTime(year, 1, 1).ToStartOfDaySec()),
          new OleDbHelper.Par(name: "p_DateTo",                 value: new DateTime(year, 12, 31).ToEndOfDaySec())
        ];
      }

      internal static string SelectInvoicesForSendingSql    => Sql.SelectInvoicesForSending;
      /// <summary>
      /// When the number is not Valid, all three number filters are sent as null and only the date
      /// range is bound.
      /// </summary>
      internal static OleDbHelper.Par[] GetSelectInvoicesForSendingParams(DateTime dateFrom, DateTime dateTo, DocumentNumber invoiceNumber)
      {
        return
        [
          new OleDbHelper.Par(name: "p_DateFrom",              value: dateFrom.ToStartOfDaySec()),
          new OleDbHelper.Par(name: "p_DateTo",                value: dateTo.ToEndOfDaySec()),
          new OleDbHelper.Par(name: "p_FSI_BUSPRM",            value: invoiceNumber.Valid ? invoiceNumber.Device.UnitCode : null),
          new OleDbHelper.Par(name: "p_FSI_INV_NUM",           value: invoiceNumber.Valid ? invoiceNumber.NumberValue : null),
          new OleDbHelper.Par(name: "p_FSI_TERMNL",            value: invoiceNumber.Valid ? invoiceNumber.Device.Terminal : null),
        ];
      }

      /// <summary>
      /// The invoice key is read by position from column 0, so the query must return it first. The
      /// separator must be exactly one character; one of two characters raises
      /// HeraInvalidDocumentNumberPartSeparatorException.
      /// </summary>
      internal InvoiceRecord GetInvoiceRecordValue(OleDbDataReader r, string institutionCode)
      {
        var invoiceIndex  = r.GetInt32(0);

        var docNumberPartSep = NonBlank(r, "FSI_INV_SEP");
        if (1 != docNumberPartSep.Length)
          throw new HeraInvalidDocumentNumberPartSeparatorException(docNumberPartSep, SchemaName);

        var invoiceRecap = new InvoiceRecap
                           (
                            bt10:      NonBlank(r, "BT10"),
                            bt23:      NonBlank(r, "BT23"),
                            bt72:      NonNull<DateTime>(r, "BT72"),
                            amount:    NonNull<decimal>(r, "FSI_AMOUNT"),
                            grossAmount: NonNull<decimal>(r, "FSI_GROSS")
                           );

        var invoiceNumber = new DocumentNumber
                            (
                              number:       NonNull<int>(r, "FSI_INV_NUM"),
                              device:       new InvoicingDevice
                                            (
                                              unitCode:       NonBlank(r, "FSI_BUSPRM"),
                                              terminal:       checked((ushort)NonNull<short>(r, "FSI_TERMNL")),
                                              isForInvoicing: true
                                            )
                           );

        return new InvoiceRecord
                (
                  recordIndex:              invoiceIndex,
                  invoiceDateTime:          NonNull<DateTime>(r, "FSI_INV_DTM"),
                  invoiceNumber:            invoiceNumber,
                  invoiceNumberPartSeparator: docNumberPartSep[0],
                  fisOperatorHandle:        OleDbHelper.GetStringOpt(r, "FSO_HANDLE"),
                  payerCode:                ParseEnumChar<PayerCode>(r, "FSI_PAYER"),
                  invoiceRecap:             invoiceRecap,
                  sourceRef:                new InvoiceSourceRef
                                            (
                                              NonNull<int>(r, "FIQ_INDEX"),
                                              NonNull<int>(r, "FIQ_ORDER")
                                            )
                );
      }


      internal abstract string SelectInvoicingDevicesSql    { get; }
      /// <summary>
      /// Devices are selected by the profile's unit code only.
      /// </summary>
      internal static OleDbHelper.Par[] GetSelectInvoicingDevicesParams(HzzoUnitId hzzoUnitId)
      {
        return
        [
          new OleDbHelper.Par(name: "p_UnitCode",            value: hzzoUnitId.UnitCode),
        ];
      }

      /// <summary>
      /// Both columns are optional and trimmed. Devices built here always pass false for
      /// isForInvoicing.
      /// </summary>
      internal static InvoicingDevice GetInvoicingDeviceValue(OleDbDataReader r)
      {
        return new InvoicingDevice
        (
          unitCode:       OleDbHelper.GetStringOpt(r, "SpecUnitCode")?.Trim(),
          terminal:       OleDbHelper.GetStringOpt(r, "Terminal")?.Trim(),
          isForInvoicing: false
        );
      }

      // **************************************************************************************
      //             Recap specific
      // **************************************************************************************

      internal static string InsertRecapSql                 => Sql.InsertRecap;
      /// <summary>
      /// The four VAT entries at indices 0 to 3 map to the column groups numbered 2 to 5, so
      /// rec.VatRecap needs at least four entries.
      /// </summary>
      internal static OleDbHelper.Par[] GetInsertRecapParams(InvoiceSourceRef invoiceSourceRef, RecapRecord rec)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIR_STATUS",            value: ((char)rec.StatusCode).ToString()),
          new OleDbHelper.Par(name: "p_FIQ_INDEX",             value: invoiceSourceRef.RequestIndex),
          new OleDbHelper.Par(name: "p_FIQ_ORDER",             value: invoiceSourceRef.RecordNo),
          new OleDbHelper.Par(name: "p_BT10",                  value: rec.BT10,                      maxLen: BT10_Size),
          new OleDbHelper.Par(name: "p_InvoiceType",           value: rec.InvoiceType),
          new OleDbHelper.Par(name: "p_UnitCode",              value: rec.HzzoUnitId.UnitCode,        maxLen: UnitCode_Size),
          new OleDbHelper.Par(name: "p_DocumentDate",          value: rec.DocumentDate.TrimToSec()),
          new OleDbHelper.Par(name: "p_DateReceived",          value: rec.DateReceived),
          new OleDbHelper.Par(name: "p_BT23",                  value: rec.BT23,                      maxLen: BT23_Size),
          new OleDbHelper.Par(name: "p_Status",                value: rec.Status,                    maxLen: Status_Size),
          new OleDbHelper.Par(name: "p_Amount1",               value: rec.Amount1),
          new OleDbHelper.Par(name: "p_VatRate2",              value: rec.VatRecap[0].VatRate),
          new OleDbHelper.Par(name: "p_NetAmount2",            value: rec.VatRecap[0].NetAmount),
          new OleDbHelper.Par(name: "p_VatAmount2",            value: rec.VatRecap[0].VatAmount),
          new OleDbHelper.Par(name: "p_GrossAmount2",          value: rec.VatRecap[0].GrossAmount),
          new OleDbHelper.Par(name: "p_VatRate3",              value: rec.VatRecap[1].VatRate),
          new OleDbHelper.Par(name: "p_NetAmount3",            value: rec.VatRecap[1].NetAmount),
          new OleDbHelper.Par(name: "p_VatAmount3",            value: rec.VatRecap[1].VatAmount),
          new OleDbHelper.Par(name: "p_GrossAmount3",          value: rec.VatRecap[1].GrossAmount),
          new OleDbHelper.Par(name: "p_VatRate4",              value: rec.VatRecap[2].VatRate),
          new OleDbHelper.Par(name: "p_NetAmount4",            value: rec.VatRecap[2].NetAmount),
          new OleDbHelper.Par(name: "p_VatAmount4",            value: rec.VatRecap[2].VatAmount),
          new OleDbHelper.Par(name: "p_GrossAmount4",          value: rec.VatRecap[2].GrossAmount),
          new OleDbHelper.Par(name: "p_VatRate5",              value: rec.VatRecap[3].VatRate),
          new OleDbHelper.Par(name: "p_NetAmount5",            value: rec.VatRecap[3].NetAmount),
          new OleDbHelper.Par(name: "p_VatAmount5",            value: rec.VatRecap[3].VatAmount),
          new OleDbHelper.Par(name: "p_GrossAmount5",          value: rec.VatRecap[3].GrossAmount),
          new OleDbHelper.Par(name: "p_GrossAmountAll",        value: rec.GrossAmountAll),
          new OleDbHelper.Par(name: "p_Errors",                value: rec.Errors)
        ];
      }
                  
      internal static string InsertRecapRequestSql          => Sql.InsertRecapRequest;
      /// <summary>
      /// The invoice type is always sent as null for a recap request.
      /// </summary>
      internal static OleDbHelper.Par[] GetInsertRecapRequestParams(DateTime now, RecapRequest rec)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIQ_DTM",               value: now),
          new OleDbHelper.Par(name: "p_FIQ_DT_FROM",           value: rec.DateReceivedFrom.TrimToSec()),
          new OleDbHelper.Par(name: "p_FIQ_DT_TO",             value: rec.DateReceivedTo.TrimToSec()),
          new OleDbHelper.Par(name: "p_HealthcareInstitutionCode", value: rec.HzzoUnitId.InstCode),
          new OleDbHelper.Par(name: "p_InvoiceNumber",         value: rec.SpecNumber),
          new OleDbHelper.Par(name: "p_InvoiceType",           value: null)
        ];
      }

      internal abstract string SelectRecapsForInvoicingSql  { get; }
      /// <summary>
      /// The status filter is sent as the enum value cast to a one-character string.
      /// </summary>
      internal static OleDbHelper.Par[] GetSelectRecapsForInvoicingParams(DateTime dateFrom, DateTime dateTo, string specNumber, RecapStatus recapStatus)
      {
        return
        [
          new OleDbHelper.Par(name: "p_DateFrom",              value: dateFrom.ToStartOfDaySec()),
          new OleDbHelper.Par(name: "p_DateTo",                value: dateTo.ToEndOfDaySec()),
          new OleDbHelper.Par(name: "p_SpecNumber",            value: specNumber),
          new OleDbHelper.Par(name: "p_FIR_STATUS",            value: ((char)recapStatus).ToString())
        ];
      }
            
      /// <summary>
      /// The spec key is read from column 0. Both spec numbers are compared ordinally, and two
      /// nulls also count as equal, which raises CostAllocationSpecNumbersEqualException.
      /// </summary>
      internal SpecRecord GetSpecRecordValue(OleDbDataReader r)
      {
        var specIndex = r.GetInt32(0);

        var specNumberCI  = OleDbHelper.GetStringOpt(r, "SpecNumberCI");
        var specNumberSI  = OleDbHelper.GetStringOpt(r, "SpecNumberSI");
        var bt10          = NonBlank(r, "BT10");

        if (StringComparer.Ordinal.Equals(specNumberCI, specNumberSI))
          throw new CostAllocationSpecNumbersEqualException(specIndex, SchemaName);

        // BT10 decides the allocation. If BT10 is X, SpecNumberCI is X and SpecNumberSI is Y, the
        // spec is basic and its invoice reference comes from FSI_INDEX. If BT10 matches neither,
        // UnexpectedException is raised.
        var costAllocation = StringComparer.Ordinal.Equals(bt10, specNumberCI) ? CostAllocation.BasicInsurance :
                             StringComparer.Ordinal.Equals(bt10, specNumberSI) ? CostAllocation.SupplementalInsurance :
                             throw new UnexpectedException();

        var  invoiceRef = costAllocation switch
        {
          CostAllocation.BasicInsurance       => OleDbHelper.GetValueOpt<int>(r, "FSI_INDEX"),
          CostAllocation.SupplementalInsurance=> OleDbHelper.GetValueOpt<int>(r, "FSI_INDEX_DO"),
          _ => throw new UnexpectedException()
        };

        // A value of 6 maps to MinistryOfHealth; every other value, including 0, maps to
        // HealthInsuranceFund.
        var payerCode = 6 == NonNull<short>(r, "PZZ_TIP_RAC")
                        ? PayerCode.MinistryOfHealth : PayerCode.HealthInsuranceFund; 

        return new SpecRecord
        (
          recordIndex:        specIndex,
          costAllocation:     costAllocation,
          payerCode:          payerCode,
          specNumber:         bt10,
          specDate:           NonNull<DateTime>(r, "SpecDate"),
          totalGrossAmount:   ParseDecimal(r, "TotalGrossAmount"),
          grossAmountSI:      ParseDecimal(r, "GrossAmountSI"),
          invoiceRecordIndex: invoiceRef
        );
      }

      /// <summary>
      /// InvoiceType is read twice: once parsed into the enum, with RecapInvoiceType.Unexpected as
      /// fallback, and once kept as the raw optional short. The four VAT groups mirror the layout
      /// used by GetInsertRecapParams.
      /// </summary>
      internal RecapRecord GetRecapRecordValue(OleDbDataReader r)
      {
        return new RecapRecord
        (
          recordIndex:          NonNull<int>(r, "FIR_INDEX"),
          invoiceSourceRef:     new InvoiceSourceRef(NonNull<int>(r, "FIQ_INDEX"), NonNull<int>(r, "FIQ_ORDER")),
          statusCode:           ParseEnumChar<RecapStatus>(r, "FIR_STATUS"),
          bt10:                 NonBlank(r, "BT10"),
          invoiceTypeCode:      ParseEnum<short, RecapInvoiceType>(r, "InvoiceType", RecapInvoiceType.Unexpected),
          invoiceType:          OleDbHelper.GetValueOpt<short>(r, "InvoiceType"),
          hzzoUnitId:           new HzzoUnitId(instCode: NonBlank(r, "HealthcareInstitutionCode"), unitCode: NonBlank(r, "UnitCode")),
          documentDate:         NonNull<DateTime>(r, "DocumentDate"),
          dateReceived:         NonNull<DateTime>(r, "DateReceived"),
          bt23:                 OleDbHelper.GetStringOpt(r, "BT23"),
          status:               OleDbHelper.GetStringOpt(r, "Status"),
          amount1:              OleDbHelper.GetValueOpt<decimal>(r, "Amount1"),
          vatRecap:             [
                                  new VatRecap(
                                    vatRate:      OleDbHelper.GetValueOpt<short>(r, "VatRate2"),
                                    netAmount:    OleDbHelper.GetValueOpt<decimal>(r, "NetAmount2"),
                                    vatAmount:    OleDbHelper.GetValueOpt<decimal>(r, "VatAmount2"),
                                    grossAmount:  OleDbHelper.GetValueOpt<decimal>(r, "GrossAmount2")
                                  ),
                                  new VatRecap(
                                    vatRate:      OleDbHelper.GetValueOpt<short>(r, "VatRate3"),
                                    netAmount:    OleDbHelper.GetValueOpt<decimal>(r, "NetAmount3"),
                                    vatAmount:    OleDbHelper.GetValueOpt<decimal>(r, "VatAmount3"),
                                    grossAmount:  OleDbHelper.GetValueOpt<decimal>(r, "GrossAmount3")
                                  ),
                                  new VatRecap(
                                    vatRate:      OleDbHelper.GetValueOpt<short>(r, "VatRate4"),
                                    netAmount:    OleDbHelper.GetValueOpt<decimal>(r, "NetAmount4"),
                                    vatAmount:    OleDbHelper.GetValueOpt<decimal>(r, "VatAmount4"),
                                    grossAmount:  OleDbHelper.GetValueOpt<decimal>(r, "GrossAmount4")
                                  ),
                                  new VatRecap(
                                    vatRate:      OleDbHelper.GetValueOpt<short>(r, "VatRate5"),
                                    netAmount:    OleDbHelper.GetValueOpt<decimal>(r, "NetAmount5"),
                                    vatAmount:    OleDbHelper.GetValueOpt<decimal>(r, "VatAmount5"),
                                    grossAmount:  OleDbHelper.GetValueOpt<decimal>(r, "GrossAmount5")
                                  )
                               ],
          grossAmountAll:       OleDbHelper.GetValueOpt<decimal>(r, "GrossAmountAll"),
          errors:               NonNull<int>(r, "Errors")
        );
      }

      internal abstract string UpdateSpecBasicInvoiceRefSql        { get; }
      internal abstract string UpdateSpecSupplementalInvoiceRefSql { get; }
      /// <summary>
      /// Refuses a temporary invoice, because its RecordIndex is the key being written into the
      /// spec row.
      /// </summary>
      internal static OleDbHelper.Par[] GetUpdateSpecInvoiceRefParams(InvoiceRecord inv, SpecRecord spec)
      {
        if (inv.IsTemporaryRecord)
          throw new UnexpectedException();

        return
        [
          new OleDbHelper.Par(name: "p_SpecRecordIndex",             value: spec.RecordIndex),
          new OleDbHelper.Par(name: "p_InvoiceRecordIndex",          value: inv.RecordIndex),
        ];
      }



      // **************************************************************************************
      //             UpdateRequest
      // **************************************************************************************      

      internal static string UpdateRequestSuccededSql       => Sql.UpdateRequestSucceded;

      /// <summary>
      /// Only RequestIndex is taken from the reference; the record number is ignored because the
      /// whole request row is updated.
      /// </summary>
      internal static OleDbHelper.Par[] GetUpdateCapitRequestSuccededParams(InvoiceSourceRef invoiceSourceRef, CapitResult rec)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIQ_INDEX",             value: invoiceSourceRef.RequestIndex),
          new OleDbHelper.Par(name: "p_ResponseCode",          value: rec.ResponseCode),
          new OleDbHelper.Par(name: "p_ResponseMessage",       value: rec.ResponseMessage,           maxLen: ResponseMessage_Size),
          new OleDbHelper.Par(name: "p_RequestedOn",           value: rec.RequestedOn.TrimToSecOpt()),
          new OleDbHelper.Par(name: "p_HealthcareInstitutionCode", value: rec.HealthcareInstitutionCode, maxLen: HealthcareInstitutionCode_Size),
          new OleDbHelper.Par(name: "p_Records",               value: rec.Capits)
        ];
      }
            
      /// <summary>
      /// Same layout as the capit variant, with the recap count sent as p_Records.
      /// </summary>
      internal static OleDbHelper.Par[] GetUpdateRecapRequestSuccededParams(InvoiceSourceRef invoiceSourceRef, RecapResult rec)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIQ_INDEX",             value: invoiceSourceRef.RequestIndex),
          new OleDbHelper.Par(name: "p_ResponseCode",          value: rec.ResponseCode),
          new OleDbHelper.Par(name: "p_ResponseMessage",       value: rec.ResponseMessage,           maxLen: ResponseMessage_Size),
          new OleDbHelper.Par(name: "p_RequestedOn",           value: rec.RequestedOn.TrimToSecOpt()),
          new OleDbHelper.Par(name: "p_HealthcareInstitutionCode", value: rec.HealthcareInstitutionCode, maxLen: HealthcareInstitutionCode_Size),
          new OleDbHelper.Par(name: "p_Records",               value: rec.Recaps)
        ];
      }
            
      internal static string UpdateRequestFailedSql         => Sql.UpdateRequestFailed;
      /// <summary>
      /// An instance method, unlike its static siblings. The stored text is the exception's own
      /// Message only, passed with the FIQ_ERROR_Size limit.
      /// </summary>
      internal OleDbHelper.Par[] GetUpdateRequestFailedParams(InvoiceSourceRef invoiceSourceRef, Exception ex)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FIQ_INDEX",           value: invoiceSourceRef.RequestIndex),
          new OleDbHelper.Par(name: "P_FIQ_ERROR",           value: ex.Message,                     maxLen: FIQ_ERROR_Size)
        ];        
      }
      
      
      // **************************************************************************************
      //             UpdateInvoiceNumberLock
      // **************************************************************************************

      internal static OleDbHelper.Par[] GetUpdateInvoiceNumberLockParams(InvoiceRecord r)
      {
        return
        [
          new OleDbHelper.Par(name: "p_FSI_INDEX",           value: r.RecordIndex)
        ];
      }

      internal static string UpdateInvoiceNumberLockSql     => Sql.UpdateInvoiceNumberLock;

            
      // **************************************************************************************
      //             UpdateInvoiceSendingStatus
      // **************************************************************************************

      internal static OleDbHelper.Par[] GetUpdateInvoiceSendingStatusParams(InvoiceRecord rec, DateTime sendingDateTime, string? invoiceBrokerId)
      {
        // Null passes through as a null parameter value. An empty or whitespace-only id such as "
        // " throws, while any other text is accepted.
        if (invoiceBrokerId != null && string.IsNullOrWhiteSpace(invoiceBrokerId))
          throw new ArgumentException(nameof(invoiceBrokerId));

        return
        [
          new OleDbHelper.Par(name: "p_FSI_INDEX",           value: rec.RecordIndex),
          new OleDbHelper.Par(name: "p_FSI_SND_DTM",         value: sendingDateTime.TrimToSec()),
          new OleDbHelper.Par(name: "p_FSI_SND_ID",          value: invoiceBrokerId)
        ];
      }
      
      internal static string UpdateInvoiceSendingStatusSql  => Sql.UpdateInvoiceSendingStatus;
      

      
      
      // **************************************************************************************
      //             SelectOldestNonRecapedSpecDate
      // **************************************************************************************

      internal static OleDbHelper.Par[] GetSelectOldestNonRecapedSpecDateParams(DateTime minDate)
      {
        return
        [
          new OleDbHelper.Par(name: "p_MinDate",                 value: minDate.ToStartOfDaySec()),
        ];
      }

      internal abstract string SelectOldestNonRecapedSpecDateSql { get; }

      internal static DateTime? GetSelectOldestNonRecapedSpecDateValue(OleDbCommand q)
      {
        // The scalar result goes straight to DbCast, with no coalescing as in
        // TerminalInvoiceCounter.
        return OleDbHelper.DbCast<DateTime>(q.ExecuteScalar());
      }
      
      
      
      // **************************************************************************************
      //             GetOrgUnitGeneralProfile
      // **************************************************************************************

    internal abstract string SelectOrgUnitProfileSql { get; }

    /// <summary>
    /// The institution code comes from the caller; every other value comes from the profile row and
    /// is trimmed.
    /// </summary>
    internal OrgUnitProfile GetOrgUnitProfileValue(OleDbDataReader r, string institutionCode)
    {
      #pragma warning disable IDE0055
      var docNumberPartSep  = NonBlank(r, "SpecNumberPartSeparator");   if (1 != docNumberPartSep.Length)  throw new HeraInvalidDocumentNumberPartSeparatorException(docNumberPartSep, SchemaName);
      // NumberStyles.None accepts digits only, parsed with invariant culture into a ushort. "123"
      // gives 123, while " 12", "-1" and "70000" all raise HeraInvalidHzzoOfficeCodeException.
      var hzzoOfficeCode    = NonBlank(r, "HzzoInvoiceOfficeCode"); if (! ushort.TryParse(hzzoOfficeCode, NumberStyles.None, NumberFormatInfo.InvariantInfo, out var hzzoOfficeCodeNum))  throw new HeraInvalidHzzoOfficeCodeException(hzzoOfficeCode, SchemaName);

      return new OrgUnitProfile
      (
        hzzoUnitId:                new HzzoUnitId(instCode: institutionCode, unitCode: NonBlank(r, "UnitCode").Trim()),
        medicalActivityCode:       NonBlank(r, "MedicalActivityCode").Trim(),
                                   NonBlank(r, "SpecUnitCode").Trim(),
        paymentAccountId:          NonBlank(r, "PaymentAccountId").Trim(),
          specNumberPartSeparator: docNumberPartSep[0],
          hzzoOfficeCode:          hzzoOfficeCodeNum
      );
      #pragma warning restore IDE0055
    }
            
      protected Schema()
      {
      }
    }


    /// <summary>
    /// Its SchemaName selects the database path in OpenDatabase and labels wrapped exceptions. The
    /// SQL properties point at this database's statements, and SchemaTables lists the tables and
    /// columns handed to the base class.
    /// </summary>
    public class PzzSchema : Schema
    {
      public override string   SchemaName                   => "PZZ_04";

      internal override string SelectOldestNonRecapedSpecDateSql => Sql.SelectOldestNonRecapedSpecDatePzz;
      internal override string SelectOrgUnitProfileSql           => Sql.SelectOrgUnitProfilePzz;
      internal override string SelectInvoicingDevicesSql         => Sql.SelectInvoicingDevicesPzz;
      internal override string SelectRecapsForInvoicingSql       => Sql.SelectRecapsForInvoicingPzz;
      internal override string UpdateSpecBasicInvoiceRefSql        => Sql.UpdateSpecBasicInvoiceRefPzz;
      internal override string UpdateSpecSupplementalInvoiceRefSql => Sql.UpdateSpecSupplementalInvoiceRefPzz;
      protected override (string Table, string[] Columns)[] SchemaTables
                                                            =>
                                                            [
                                                              ("PZZ_POD", ["PZZ_SIFRA", "PZZ_ZRN", "RAC_OZN_POS", "RAC_BRJ_NUR", "RAC_BRJ_NUR_H", "RAC_ZRZ", "HZZO_PU_NUMBER"]),
                                                              ("PZZ_PRM", ["PZZ_BRZU",  "PZZ_BRDO", "PZZ_DOBR", "PZZ_UKIZ", "PZZ_INDO"]) 
                                                            ];
    }

    /// <summary>
    /// Same shape as PzzSchema, with its own schema name, statements and table list.
    /// </summary>
    public class SkzSchema : Schema
    {
      public override string   SchemaName                   => "SKZZ_03";

      internal override string SelectOldestNonRecapedSpecDateSql   => Sql.SelectOldestNonRecapedSpecDateSkz;
      internal override string SelectOrgUnitProfileSql             => Sql.SelectOrgUnitProfileSkz;
      internal override string SelectInvoicingDevicesSql           => Sql.SelectInvoicingDevicesSkz;
      internal override string SelectRecapsForInvoicingSql         => Sql.SelectRecapsForInvoicingSkz;
      internal override string UpdateSpecBasicInvoiceRefSql        => Sql.UpdateSpecBasicInvoiceRefSkz;
      internal override string UpdateSpecSupplementalInvoiceRefSql => Sql.UpdateSpecSupplementalInvoiceRefSkz;
      protected override (string Table, string[] Columns)[] SchemaTables
                                                            =>
                                                            [
                                                              ("SKZ_POD", ["SKZ_SIFRA", "SKZ_ZRN","RAC_OZN_POS", "RAC_BRJ_NUR", "RAC_ZRZ", "HZZO_PU_NUMBER"]),
                                                              ("SKZ_PRM", ["SKZ_BRZU",  "SKZ_BRDO", "SKZ_DOBR", "SKZ_UKIZ", "SKZ_INDO"]) 
                                                            ];
    }

    
    /// <summary>
    /// Inherits every PzzSchema statement except the device query. Its table list drops
    /// RAC_BRJ_NUR_H and HZZO_PU_NUMBER from the first table.
    /// </summary>
    public class ZzrSchema : PzzSchema
    {
      public override string SchemaName                     => "ZZRP_08";
      
      internal override string SelectInvoicingDevicesSql    => Sql.SelectInvoicingDevicesZzr;
      protected override (string Table, string[] Columns)[] SchemaTables
                                                            =>
                                                            [ 
                                                              ("PZZ_POD", ["PZZ_SIFRA", "PZZ_ZRN", "RAC_OZN_POS", "RAC_BRJ_NUR", "RAC_ZRZ"]),
                                                              ("PZZ_PRM", ["PZZ_BRZU",  "PZZ_BRDO", "PZZ_DOBR", "PZZ_UKIZ", "PZZ_INDO"]) 
                                                            ];
    }
  }
}

#nullable disable
