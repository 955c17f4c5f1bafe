using System.Data.OleDb;
using System.Globalization;
using SYSARO.HzzoAgentLib.Data;

namespace SYSARO.HzzoAgentLib
{
public abstract partial class DataSourceBase
{
	// The base class for schema specializations.
	// It manages potentially universal details such as specific enum parsing.
	public abstract class SchemaBase
	{
		// Access:
		public abstract string SchemaName {get;}

	    protected abstract (string Table, string[] Columns)[] SchemaTables {get;}

	    // The public interface. Derived classes may use it to add validation code in override to be called internally.

	    internal virtual List<Missing> ValidateShema(OleDbConnection connection) => ValidateDatabaseSchema(connection, SchemaName, SchemaTables);

		/// <summary>
		/// A missing table is reported once, with an empty column list; its columns are not
		/// checked.
		/// </summary>
		static List<Missing> ValidateDatabaseSchema(OleDbConnection connection, string shemaName, (string Table, string[] Columns)[] tables)
		{
			var ret = new List<Missing>();
			foreach( var t in tables )
			{
				if( !OleDbHelper.TableExists(connection, t.Table) )
					ret.Add(new Missing(shemaName, t.Table, Array.Empty<string>()));
				else if( !OleDbHelper.TryValidateTableFields(connection, t.Table, t.Columns, out string[] missingColumns) )
					ret.Add(new Missing(shemaName, t.Table, missingColumns));
			}
			return ret;
		}

	    // -- The reusables:

		// Throws:
		//	InvalidColumnValueException
		protected decimal ParseDecimal(OleDbDataReader r, string column)
		{
			// Only digits and a decimal point are accepted, with no sign or thousands separator,
			// so a negative value fails and raises the column error.
			if( !decimal.TryParse(OleDbHelper.GetStringOpt(r, column), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var ret ) )
				throw new InvalidColumnValueException(r.GetInt32(0), column, SchemaName);
			return ret;
		}

		// Fails if not valid enum (null T possibly accepted as valueIfNull).
		// Returns false if v does not represent any field of T.
		protected static bool TryToEnum<T, E>(T? v, E valueIfNull, out E e) where T:struct where E:Enum
		{
			e = default;
			if( !v.HasValue )
			{
				e = valueIfNull;
			}
			else if( Enum.IsDefined(typeof(E), v!) )
			{
				e = (E)Enum.ToObject(typeof(E), v!);
			}
			else
			{
				return false;
			}
			return true;
		}

		// Throws:
		//	InvalidColumnValueException
		protected E ParseEnum<T, E>(OleDbDataReader r, string column, E defaultValue) where T:struct where E:Enum
		{
			if( !TryToEnum(OleDbHelper.GetValueOpt<T>(r, column), defaultValue, out E ret) )
				throw new InvalidColumnValueException(r.GetInt32(0), column, SchemaName);
			return ret;
		}

		// Essentialy, for the chars encoded as DU685 code number.
		// Throws:
		//	InvalidColumnValueException
		protected E ParseEnumChar<E>(OleDbDataReader r, string column, E defaultValue) where E:Enum
		{
			string v = OleDbHelper.GetStringOpt(r, column);
			// The single character's code point is the enum value; an empty value, a longer string
			// or an undefined code fails, even though a default value is passed.
			if( string.IsNullOrEmpty(v) || v.Length != 1 || !TryToEnum<ushort, E>(v[0], defaultValue, out E ret) )
				throw new InvalidColumnValueException(r.GetInt32(0), column, SchemaName);
			return ret;
		}

		// Fails if not valid enum.
		// Returns false if v does not represent any field of T.
		protected static bool TryToEnum<T, E>(T v, out E e) where T:struct where E:Enum
		{
			e = default;
			if( Enum.IsDefined(typeof(E), v! ) )
			{
				e = (E)Enum.ToObject(typeof(E), v!);
			}
			else
			{
				return false;
			}
			return true;
		}

		// Throws:
		//	InvalidColumnValueException
		protected E ParseEnum<T, E>(OleDbDataReader r, string column) where T:struct where E:Enum
		{
			if( !TryToEnum(NonNull<T>(r, column), out E ret) )
				throw new InvalidColumnValueException(r.GetInt32(0), column, SchemaName);
			return ret;
		}

		// Essentialy, for the chars encoded as DU685 code number.
		// Throws:
		//	InvalidColumnValueException
		protected static E ParseEnumChar<E>(OleDbDataReader r, string column, string schemaName) where E:Enum
		{
			string v = NonBlank(r, column, schemaName);
			if( v.Length != 1 || !TryToEnum((ushort)v[0], out E ret) )
				throw new InvalidColumnValueException(r.GetInt32(0), column, schemaName);
			return ret;
		}

		// Essentialy, for the chars encoded as DU685 code number.
		// Throws:
		//	InvalidColumnValueException
		protected E ParseEnumChar<E>(OleDbDataReader r, string column) where E:Enum
			=> ParseEnumChar<E>(r, column, SchemaName);

		// Returns:
		//	The given T if not null.
		// Throws:
		//	InvalidColumnValueException
		protected static T NonNull<T>(OleDbDataReader r, string column, string shemaName) where T:struct
		{
			T? ret = OleDbHelper.GetValueOpt<T>(r, column);
			if( !ret.HasValue )
				throw new InvalidColumnValueException(r.GetInt32(0), column, shemaName);
			return ret.Value;
		}

		protected T NonNull<T>(OleDbDataReader r, string column) where T:struct => NonNull<T>(r, column, SchemaName);

		// Returns:
		//	The given string if not empty.
		// Throws:
		//	InvalidColumnValueException
		protected static string NonBlank(OleDbDataReader r, string column, string shemaName)
		{
			string ret = OleDbHelper.GetStringOpt(r, column);
			// Whitespace-only text fails the same way as null or empty text.
			if( string.IsNullOrWhiteSpace(ret) )
				throw new InvalidColumnValueException(r.GetInt32(0), column, shemaName);
			return ret;
		}

		protected string NonBlank(OleDbDataReader r, string column) => NonBlank(r, column, SchemaName);

	    public readonly struct Missing
	    {
		    public readonly string Schema;
		    public readonly string Table;
		    public readonly ICollection<string> Columns;

		    internal Missing(string shema, string table, ICollection<string> columns)
		    {
			    Schema = shema;
			    Table = table;
			    Columns = columns;
	    }	    }
	}
}
}
