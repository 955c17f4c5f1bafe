/*
 * Opens the database file that settings locate for a schema, either under the schema's own name
 * or, for archive access, under another name, and runs DDL statements on that connection.
 */
using System.Data.OleDb;

namespace SYSARO.HzzoAgentLib
{

// This is not a schema-aseptic implementation.
public class DataSource : DataSourceBase
{
	protected override SchemaBase GetSchema() {return m_schema;}

	public DataSource(HeraSettings settings, SchemaBase shema, bool readOnly) : base(OpenDatabase(settings, shema, readOnly, null))
	{
		try
		{
			m_schema = shema;
		}
		catch
		{
			OleDbHelper.CloseDatabase(m_db);
			throw;
		}
	}

	// Archvie support ctor:
	public DataSource(HeraSettings settings, SchemaBase shema, string altSchemaName) : base(OpenDatabase(settings, shema, false, altSchemaName))
	{
		try
		{
			m_schema = shema;
		}
		catch
		{
			OleDbHelper.CloseDatabase(m_db);
			throw;
		}
	}

	/// <summary>
	/// The statement runs directly on the shared connection with no transaction.
	/// </summary>
	public void ExecuteDDL(string ddl)
	{
		using (var cmd =  OleDbHelper.CreateCommand(ddl, m_db))
			cmd.ExecuteNonQuery();
	}

	// -- INTERNALS --
	
	readonly SchemaBase m_schema;

	/// <summary>
	/// altSchemaName changes only which file is opened. m_schema still names and validates the same
	/// schema.
	/// </summary>
	static OleDbConnection OpenDatabase(HeraSettings settings, SchemaBase schema, bool readOnly, string? altSchemaName)
		=> OleDbHelper.OpenDatabase(settings.OleDbProvider, settings.GetDatabasePath(altSchemaName ?? schema.SchemaName), readOnly);
}
}
