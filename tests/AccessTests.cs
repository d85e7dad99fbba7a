/*
 * These xUnit tests register the PostgreSQL adapter, build a local connection file in the folder
 * given by Setup.Folder, and open connections through it. They check named queries with
 * parameters, transactions, which dictionary wins, closed accesses, how failures are kept, and the
 * error for an engine type without an adapter. xUnit builds a new instance for each test, so the
 * constructor prepares 'Ventas' again every time. It adds 'propia' with its own dictionary and
 * schema 'ventas', and 'comun' as the default with no dictionary. The test tables are temporary,
 * so they live only as long as the session of the Access that created them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using talnoza.Connections;
using talnoza.Data.DataAccess;
using Xunit;

namespace talnoza.Tests
{
	/// <summary>
	/// Opening a connection of the local repository through the PostgreSQL adapter and running its queries
	/// </summary>
	public class AccessTests
	{
		string dir = Setup.Folder();
		IConnectionSet set;

		public AccessTests()
		{
			Setup.RegisterAdapter();
			set = Manager.initLocalISet(Path.Combine(dir, "connections.xml"));
			set.AddApplication("Ventas", new Dictionary<string, string> {
				{ "PostgreSQL", Setup.Dictionary(dir, "quien", "select 'app'") } });
			// The application dictionary and this connection's dictionary both define 'quien'; the
			// tests expect this connection's version to be used.
			set.AddConnection("Ventas", "propia", false, "PostgreSQL", Setup.Settings("ventas"), Setup.Dictionary(dir,
				"quien", "select 'propia'",
				"crear", "create temp table t (nombre text)",
				"insertar", "insert into t values (@Nombre)",
				"contar", "select count(*) from t where nombre like @Inicio",
				"nombres", "select nombre from t order by nombre",
				"mala", "select from nada",
				"esquema", "select current_setting('search_path')"));
			set.AddConnection("Ventas", "comun", true, "PostgreSQL", Setup.Settings(), null);
		}

		[Fact]
		public void NewAccess_ConnectsAndRunsNamedQueriesWithParameters()
		{
			Access ac = set.NewAccess("propia@Ventas");
			Query q = ac.getDataQuery();
			Parameters p = new Parameters();

			// "crear" makes a temporary table, so each new Access starts with its own empty t.
			Assert.True(q.execute("crear"));
			foreach(string name in new[] { "Ana", "Luis", "Alba" })
			{
				p.clear();
				p.add("Nombre", name);
				Assert.True(q.execute("insertar", p));
			}

			p.clear();
			p.add("Inicio", "A%");
			// PostgreSQL returns count(*) as bigint, hence 2L; "A%" matches Ana and Alba but not
			// Luis.
			Assert.Equal(2L, q.scalar("contar", p));
			DataTable t = q.datatable("nombres");
			// Ordering by nombre puts Alba before Ana.
			Assert.Equal(new object[] { "Alba", "Ana", "Luis" }, new[] { t.Rows[0][0], t.Rows[1][0], t.Rows[2][0] });

			List<string> read = new List<string>();
			IDataReader r = q.rowset("nombres");
			while(r.Read()) read.Add(r.GetString(0));
			// rowset leaves its reader open, and the connection must be free of it before another
			// command can run on it.
			r.Close();
			Assert.Equal(new[] { "Alba", "Ana", "Luis" }, read);
			Assert.Null(ac.LastException.Exception);
		}

		[Fact]
		public void Transactions_AreCommittedOrRolledBack()
		{
			Access ac = set.NewAccess("propia@Ventas");
			Query q = ac.getDataQuery();
			Manipulation m = ac.getDataManipulation();
			Parameters p = new Parameters();
			p.add("Nombre", "Ana");
			q.execute("crear");

			Assert.True(m.begin());
			// Access.command attaches the open transaction to every command, so this insert is
			// undone by the rollback, while the table made before begin survives.
			q.execute("insertar", p);
			Assert.True(m.rollback());
			p.add("Inicio", "%");
			Assert.Equal(0L, q.scalar("contar", p));

			m.begin();
			q.execute("insertar", p);
			Assert.True(m.commit());
			Assert.Equal(1L, q.scalar("contar", p));
		}

		[Fact]
		public void Dictionary_OfTheConnectionWinsOverTheApplications()
		{
			Assert.Equal("propia", set.NewAccess("propia@Ventas").getDataQuery().scalar("quien"));
			// With no connection name, the application's default connection, 'comun', is used;
			// having no dictionary of its own, it falls back to the application's.
			Assert.Equal("app", set.NewAccess("Ventas").getDataQuery().scalar("quien"));
			// The test expects the connection name to match regardless of case.
			Assert.Equal("app", set.NewAccess("COMUN@Ventas").getDataQuery().scalar("quien"));
		}

		[Fact]
		public void NewEngine_CarriesTheSettings_AndAClosedAccessIsNotConnected()
		{
			Engine e = set.NewEngine("propia@Ventas");
			Assert.Equal("PostgreSQL", e.Name);
			Assert.Equal("ventas", e.DefaultSchema);
			// The two dictionaries hold eight queries in total, but the connection's 'quien'
			// replaces the application's, leaving seven.
			Assert.Equal(7, e.SQLdictionary.count);

			Access ac = set.NewAccess("propia@Ventas", true);
			Assert.Null(ac.Engine);
			// With Engine null, scalar catches the NullReferenceException and returns null.
			Assert.Null(ac.getDataQuery().scalar("quien"));
			ac.connect(e);
			// search_path comes from the <schema> in the settings, here "ventas".
			Assert.Equal("ventas", ac.getDataQuery().scalar("esquema"));
		}

		[Fact]
		public void Failures_AreLeftInLastException()
		{
			Access ac = set.NewAccess("propia@Ventas");
			Query q = ac.getDataQuery();

			Assert.Null(q.scalar("ninguna"));
			// A name missing from the dictionary makes QueryDictionary's indexer throw, and its
			// message includes the name.
			Assert.Contains("ninguna", ac.LastException.Exception.Message);
			Assert.False(q.execute("mala"));
			// An error reported by the server arrives as Npgsql's PostgresException.
			Assert.IsType<Npgsql.PostgresException>(ac.LastException.Exception);
			Assert.Null(q.datatable("mala"));
			Assert.Null(q.rowset("mala"));
		}

		[Fact]
		public void EngineTypeWithoutAdapter_RaisesError15()
		{
			set.AddConnection("Ventas", "otra", false, "Desconocido", Setup.Settings(), null);
			Assert.Equal("No hay un adaptador de acceso a datos para el motor solicitado",
				Assert.Throws<Exception>(() => set.NewAccess("otra@Ventas")).Message);
			// The set keeps code 15 in lastErrorCode as well as throwing.
			Assert.Equal(15, set.lastErrorCode);
			Assert.Throws<Exception>(() => set.NewEngine("otra@Ventas"));
		}
	}
}
