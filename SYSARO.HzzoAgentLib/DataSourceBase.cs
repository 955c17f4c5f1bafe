/*
 * Owns one OleDb connection, closes it on Dispose, and routes SchemaName and ValidateSchema
 * through the schema that the derived class returns from GetSchema.
 */
using System.Data.OleDb;
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib
{
	public abstract partial class DataSourceBase : IDisposable
	{
		// -- THE PUBLIC INTERFACE --

		public string SchemaName {get{return GetSchema().SchemaName;}}

		public void Dispose()
		{
			OleDbHelper.CloseDatabase(m_db);
			GC.SuppressFinalize(this);
		}

		public ICollection<SchemaBase.Missing> ValidateSchema() => GetSchema().ValidateShema(m_db);

		// -- INTERNALS --

		protected DataSourceBase(OleDbConnection db)
		{
			m_db = db;
		}

		protected abstract SchemaBase GetSchema();

		protected readonly OleDbConnection m_db;
	}
}
