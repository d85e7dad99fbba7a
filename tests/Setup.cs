using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Npgsql;
using talnoza.Adapters.PostgreSQL;
using talnoza.Connections;
using talnoza.Connections.Adapters;
using Xunit;

// Manager is static and adapters.xml is one file: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talnoza.Tests
{
	/// <summary>
	/// Files the tests make: a temporary folder, settings for the PostgreSQL server of .ci/run
	/// (PGHOST, PGPORT, PGUSER, PGPASSWORD, PGDATABASE), dictionaries and the adapter's registration.
	/// </summary>
	static class Setup
	{
		public static string Folder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "talnoza-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		static string Env(string name, string value)
		{
			return Environment.GetEnvironmentVariable(name) ?? value;
		}

		static readonly string Host = Env("PGHOST", "localhost"), Port = Env("PGPORT", "5432"), User = Env("PGUSER", "talnoza"),
			Password = Env("PGPASSWORD", "talnoza"), Database = Env("PGDATABASE", "talnoza");

		/// <summary>
		/// Stored settings (Base64 of the settings XML)
		/// </summary>
		public static string Settings(string schema = "")
		{
			string xml = "<settings><host>" + Host + "</host><port>" + Port + "</port><user>" + User + "</user><password>" + Password
				+ "</password><database>" + Database + "</database><schema>" + schema + "</schema></settings>";
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
		}

		/// <summary>
		/// Runs SQL on the test server outside the library, for what a test prepares or checks
		/// </summary>
		public static object Sql(string sql)
		{
			NpgsqlConnectionStringBuilder cnn = new NpgsqlConnectionStringBuilder {
				Host = Host, Port = int.Parse(Port), Username = User, Password = Password, Database = Database };
			using(NpgsqlConnection c = new NpgsqlConnection(cnn.ConnectionString))
			{
				c.Open();
				using(NpgsqlCommand cmd = new NpgsqlCommand(sql, c)) return cmd.ExecuteScalar();
			}
		}

		public static string Dictionary(string folder, params string[] nameAndSql)
		{
			StringBuilder xml = new StringBuilder("<dictionary>");
			for(int i = 0; i < nameAndSql.Length; i += 2)
				xml.Append("<query name=\"" + nameAndSql[i] + "\"><![CDATA[" + nameAndSql[i + 1] + "]]></query>");

			string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(file, xml.Append("</dictionary>").ToString());
			return file;
		}

		public static void RegisterAdapter()
		{
			Directory.CreateDirectory(Paths.Schemas);
			AdapterInf pg = new AdapterInf { File = typeof(PostgreSQLEngine).Assembly.Location, EngineType = "PostgreSQL", Title = "PostgreSQL", Version = "1.0" };
			using(StreamWriter w = new StreamWriter(Path.Combine(Paths.Schemas, "adapters.xml")))
				new XmlSerializer(typeof(List<AdapterInf>)).Serialize(w, new List<AdapterInf> { pg });
		}
	}
}
