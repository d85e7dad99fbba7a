/*
 * PostgreSQLEngine turns the settings XML into an Npgsql connection string and records the schema
 * as DefaultSchema. PostgreSQLAccess opens a connection with that string and supplies the
 * PostgreSQL pieces of SQL that the shared Access, Definition and Manipulation code builds on.
 * SetProperties must run before connect, because connect reads ConnectionString from the engine
 * cast to PostgreSQLEngine. A database of the layer is a schema, chosen through search_path.
 */
using System.Data.Common;
using System.Xml.Linq;
using Npgsql;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;

namespace talnoza.Adapters.PostgreSQL
{
	/// <summary>
	/// Motor PostgreSQL. Propiedades: &lt;settings&gt;&lt;host/&gt;&lt;port/&gt;&lt;user/&gt;&lt;password/&gt;&lt;database/&gt;&lt;schema/&gt;&lt;/settings&gt;
	/// </summary>
	public class PostgreSQLEngine : Engine
	{
		internal string ConnectionString;

		public PostgreSQLEngine(string dictionary) : base(dictionary)
		{
		}

		public override string Name {
			get { return "PostgreSQL"; }
		}

		public override void SetProperties(string xml)
		{
			XElement settings = XElement.Parse(xml);
			NpgsqlConnectionStringBuilder cnn = new NpgsqlConnectionStringBuilder();

			cnn.Host = (string)settings.Element("host");
			// A missing <port> element casts to null and falls back to 5432; a port that is not a
			// number makes the explicit XElement cast throw FormatException.
			cnn.Port = (int?)settings.Element("port") ?? 5432;
			cnn.Username = (string)settings.Element("user");
			cnn.Password = (string)settings.Element("password");
			cnn.Database = (string)settings.Element("database");
			DefaultSchema = (string)settings.Element("schema");
			// An empty or absent schema leaves SearchPath unset, so the server's own search path
			// applies.
			if(!string.IsNullOrEmpty(DefaultSchema)) cnn.SearchPath = DefaultSchema;

			ConnectionString = cnn.ConnectionString;
		}
	}

	/// <summary>
	/// Acceso a PostgreSQL; una base de datos de la capa es un esquema
	/// </summary>
	public class PostgreSQLAccess : Access
	{
		public override void connect(Engine engine)
		{
			Engine = engine;
			// Passing an engine of any other type makes this cast throw InvalidCastException.
			Connection = new NpgsqlConnection(((PostgreSQLEngine)engine).ConnectionString);
			Connection.Open();
		}

		public override void setDB(string name)
		{
			if(string.IsNullOrEmpty(name)) return;

			Parameters p = new Parameters();
			p.add("Schema", name);
			// With false, set_config changes search_path for the whole session rather than only
			// the current transaction; the name travels as a parameter instead of in the SQL text.
			using(DbCommand cmd = command("select set_config('search_path', @Schema, false)", p)) cmd.ExecuteNonQuery();
		}

		protected override string columnType(fieldTypes type)
		{
			switch(type)
			{
				case fieldTypes.boolean: return "boolean";
				// An entity field stores the referenced row's sys_pk, so it takes the same integer
				// type as the serial key.
				case fieldTypes.entity: return "integer";
				default: return "text";
			}
		}

		protected override string keyColumn {
			get { return "sys_pk serial primary key"; }
		}

		protected override string insertCommand(string table, string columns, string values)
		{
			// "returning sys_pk" lets Manipulation read the new key from the insert with
			// ExecuteScalar.
			return "insert into " + table + " (" + columns + ") values (" + values + ") returning sys_pk";
		}

		protected override string columnsQuery {
			// Table names are created unquoted, and PostgreSQL folds them to lowercase, so "AppDB"
			// is stored as "appdb"; lower(@Table) matches that.
			get { return "select column_name from information_schema.columns where table_schema = current_schema() and table_name = lower(@Table)"; }
		}
	}
}
