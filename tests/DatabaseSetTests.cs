/*
 * Exercises the PostgreSQL-backed connection repository through Manager and IConnectionSet. The
 * constructor gives each test a fresh temporary folder and a unique schema. It saves a bootstrap
 * repo@Repo connection to that schema in a local connections.xml and has Manager build the
 * repository tables there, so Manager.Storage becomes the database set. Tests act through the set
 * and check rows with Setup.Sql, outside the library. Because Manager is static, each test depends
 * on the constructor reconfiguring it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using talnoza.Connections;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.Data.DataModel.AccessDriver;
using Xunit;

namespace talnoza.Tests
{
	/// <summary>
	/// The database repository, each test in a schema of its own, made through Manager from a
	/// connection of the local file and the shipped PostgreSQL.xml
	/// </summary>
	public class DatabaseSetTests
	{
		string dir = Setup.Folder();
		/// <summary>
		/// The leading letter keeps the name a valid unquoted PostgreSQL identifier when the GUID's
		/// hex begins with a digit.
		/// </summary>
		string schema = "t" + Guid.NewGuid().ToString("N");
		IConnectionSet set;

		/// <summary>
		/// ResetStorage drops what Manager held from an earlier test. FileName must be set before
		/// the bootstrap entries are saved, and QNameStorage and SqlDicPath must be set before
		/// CreateStructDataBaseConnecction.
		/// </summary>
		public DatabaseSetTests()
		{
			Setup.RegisterAdapter();
			Manager.ResetStorage();
			CnnRepo.FileName = Path.Combine(dir, "connections.xml");
			Manager.Storage.AddApplication("Repo", null);
			Manager.Storage.AddConnection("Repo", "repo", true, "PostgreSQL", Setup.Settings(schema), null);

			Manager.QNameStorage = "repo@Repo";
			Manager.SqlDicPath = AppContext.BaseDirectory;
			Manager.CreateStructDataBaseConnecction(true, false, schema);
			set = Manager.Storage;
		}

		/// <summary>
		/// PostgreSQL's count(*) is bigint, which ExecuteScalar returns boxed as a long, hence the
		/// cast.
		/// </summary>
		long Count(string table)
		{
			return (long)Setup.Sql("select count(*) from " + schema + "." + table);
		}

		[Fact]
		public void CreateStruct_MakesTheSchema_ThenOnlyTheMissingTables()
		{
			Assert.Equal(eConnecction.DataBase, Manager.TypeConnection);
			Assert.IsType<ConnectionSetDB>(set);
			Assert.Empty(set.Applications());

			set.AddApplication("Ventas", null);
			// Dropping only CnnDB leaves AppDB holding Ventas. Count below would throw unless the
			// rebuild recreates CnnDB, and Applications shows that AppDB was kept.
			Setup.Sql("drop table " + schema + ".CnnDB");
			Manager.ResetStorage();
			Manager.QNameStorage = "repo@Repo";
			Manager.SqlDicPath = AppContext.BaseDirectory;
			Manager.CreateStructDataBaseConnecction(false, true);

			Assert.Equal(0L, Count("CnnDB"));
			Assert.Equal(new[] { "Ventas" }, Manager.Storage.Applications());

			// Another name for the same connection rebuilds the set from the same dictionary folder.
			Manager.QNameStorage = "REPO@Repo";
			Assert.Equal(new[] { "Ventas" }, Manager.Storage.Applications());
		}

		[Fact]
		public void Applications_AndTheirDictionaries_AreKeptAndDeleted()
		{
			string pg = Setup.Dictionary(dir, "q", "select 1"), other = Setup.Dictionary(dir, "q", "select 2");
			set.AddApplication("Ventas", new Dictionary<string, string> { { "PostgreSQL", pg } });
			set.AddApplication("Compras", null);
			// The database set lists names sorted, not in insertion order.
			Assert.Equal(new[] { "Compras", "Ventas" }, set.Applications());
			// The set keeps the dictionary's text, not its path.
			Assert.Equal(File.ReadAllText(pg), set.DictionariesOf("Ventas")["PostgreSQL"]);

			set.SetDictionary("Ventas", "Otro", other);
			set.SetDictionary("Ventas", "PostgreSQL", other);
			Assert.Equal(File.ReadAllText(other), set.DictionariesOf("Ventas")["PostgreSQL"]);
			Assert.Equal(2, set.DictionariesOf("Ventas").Count);
			// SetDictionary adds an entry for a new engine key, replaces the entry for an existing
			// key, and removes it when given an empty path.
			set.SetDictionary("Ventas", "Otro", "");
			Assert.Equal(new[] { "PostgreSQL" }, set.DictionariesOf("Ventas").Keys);
			Assert.Empty(set.DictionariesOf("Compras"));

			set.AddConnection("Ventas", "uno", true, "PostgreSQL", "AAAA", pg);
			set.AddConnection("Ventas", "dos", false, "Otro", "BBBB", other);
			// A connection's own dictionary goes into DicDB, linked to its CnnDB row through
			// DicFkCnn and stored under that connection's engine, here Otro.
			Assert.Equal("Otro", Setup.Sql("select d.DicEngine from " + schema + ".DicDB d join " + schema + ".CnnDB c on d.DicFkCnn = c.sys_pk where c.CnnName = 'dos'"));
			set.DelApplication("Ventas");
			Assert.Equal(new[] { "Compras" }, set.Applications());
			// Deleting the application also removes its connections and every dictionary row, both
			// its own and theirs.
			Assert.Equal(0L, Count("CnnDB") + Count("DicDB"));
		}

		[Fact]
		public void Connections_AreAddedUpdatedMadeDefaultAndDeleted()
		{
			set.AddApplication("Ventas", null);
			set.AddApplication("Compras", null);
			set.AddConnection("Ventas", "uno", true, "PostgreSQL", "AAAA", Setup.Dictionary(dir, "q", "select 1"));
			// Adding dos as a default takes the flag from uno.
			set.AddConnection("Ventas", "dos", true, "Otro", "BBBB", null);
			set.AddConnection("Compras", "tres", true, "PostgreSQL", "CCCC", null);

			// One default per application, and the application asked is the one answered for.
			Assert.Equal("dos", set.GetDefaultConnectionName("Ventas"));
			set.SetAsDefault("uno@Ventas");
			Assert.Equal("uno", set.GetDefaultConnectionName("Ventas"));
			Assert.Equal("tres", set.GetDefaultConnectionName("Compras"));
			Assert.Equal("uno", set.GetDefaultConnectionName("Ventas"));

			Assert.Equal(new[] { "dos", "uno" }, set.Connections("Ventas"));
			Assert.Equal(new[] { "Otro", "PostgreSQL" }, set.EngineTypes());
			Assert.True(set.Exist("dos@Ventas"));
			// A bare application name counts as existing only while the application has a default
			// connection. After the default uno is deleted below, Ventas still holds dos, yet
			// Exist returns false.
			Assert.True(set.Exist("Ventas"));
			Assert.False(set.Exist("cuatro@Ventas"));

			set.UpdateConnection("Ventas", "dos", "DDDD");
			Assert.Equal("DDDD", Setup.Sql("select CnnSettings from " + schema + ".CnnDB where CnnName = 'dos'"));

			set.DelConnection("uno@Ventas");
			Assert.Equal(new[] { "dos" }, set.Connections("Ventas"));
			Assert.Equal(0L, Count("DicDB"));
			Assert.False(set.Exist("Ventas"));
		}

		[Fact]
		public void NewAccess_OpensTheStoredConnection_WithItsOwnDictionaryFirst()
		{
			set.AddApplication("Ventas", new Dictionary<string, string> { { "PostgreSQL", Setup.Dictionary(dir, "quien", "select 'app'") } });
			set.AddConnection("Ventas", "propia", false, "PostgreSQL", Setup.Settings("ventas"), Setup.Dictionary(dir,
				"quien", "select 'propia'", "esquema", "select current_setting('search_path')"));
			set.AddConnection("Ventas", "comun", true, "PostgreSQL", Setup.Settings(), null);

			// The count is two because the application's quien adds nothing beside the
			// connection's own quien and esquema.
			Engine e = set.NewEngine("propia@Ventas");
			Assert.Equal("ventas", e.DefaultSchema);
			Assert.Equal(2, e.SQLdictionary.count);
			Access ac = set.NewAccess("propia@Ventas");
			// On a name clash, the connection's own query wins over the application's.
			Assert.Equal("propia", ac.getDataQuery().scalar("quien"));
			// The esquema query returns the session's search_path, so this checks that the access
			// opens with the stored schema as that path.
			Assert.Equal("ventas", ac.getDataQuery().scalar("esquema"));
			Assert.Equal("app", set.NewAccess("comun@Ventas").getDataQuery().scalar("quien"));
			Assert.Null(set.NewAccess("comun@Ventas", true).Engine);
		}

		[Fact]
		public void Errors_RaiseTheirTexts_AndAFailedStepIsRolledBack()
		{
			set.AddApplication("Ventas", null);
			set.AddConnection("Ventas", "uno", false, "PostgreSQL", "AAAA", null);

			Assert.Equal("La aplicación ya se encuentra en el repositorio",
				Assert.Throws<Exception>(() => set.AddApplication("Ventas", null)).Message);
			Assert.Equal("El nombre de la aplicación no se encuentra en el repositorio",
				Assert.Throws<Exception>(() => set.Connections("Nadie")).Message);
			Assert.Equal("El nombre de la aplicación no se encuentra en el repositorio",
				Assert.Throws<Exception>(() => set.DelApplication("Nadie")).Message);
			Assert.Equal("El nombre de la aplicación no se encuentra en el repositorio",
				Assert.Throws<Exception>(() => set.SetDictionary("Nadie", "PostgreSQL", Setup.Dictionary(dir, "q", "select 1"))).Message);
			Assert.Equal("Ya existe una conexion con el nombre 'uno' para la aplicación 'Ventas'",
				Assert.Throws<Exception>(() => set.AddConnection("Ventas", "uno", false, "PostgreSQL", "", null)).Message);

			// Without DicData the dictionary insert fails, and the next assertion shows that the
			// failed call leaves no dos connection behind.
			Setup.Sql("alter table " + schema + ".DicDB drop column DicData");
			Assert.Throws<Exception>(() => set.AddConnection("Ventas", "dos", true, "PostgreSQL", "BBBB", Setup.Dictionary(dir, "q", "select 1")));
			Assert.Equal(new[] { "uno" }, set.Connections("Ventas"));
		}

		[Fact]
		public void Manager_TakesAGivenSet_OneFromStorage_AndResets()
		{
			set.AddApplication("Sistema", null);
			set.AddConnection("Sistema", "repo", true, "PostgreSQL", Setup.Settings(schema), Path.Combine(AppContext.BaseDirectory, "PostgreSQL.xml"));

			// InitiDBISet builds a separate set from the stored connection, which points at this
			// same schema. It therefore sees Sistema but not Repo, which lives only in the local
			// file.
			IConnectionSet other = Manager.InitiDBISet("repo@Sistema");
			Assert.NotSame(set, other);
			Assert.Equal(new[] { "Sistema" }, other.Applications());

			Manager.ResetStorage();
			Assert.Equal(eConnecction.Local, Manager.TypeConnection);
			// After the reset, Manager reads the local file again, where only the bootstrap Repo
			// application is stored.
			Assert.Equal(new[] { "Repo" }, Manager.Storage.Applications());
			Manager.setConnectionSet(other);
			Assert.Equal(eConnecction.DataBase, Manager.TypeConnection);
			Assert.Same(other, Manager.Storage);
		}

		[Fact]
		public void Driver_CreatesAndUpdatesTables_AndLogsItsCommands()
		{
			Access ac = Manager.initLocalISet(CnnRepo.FileName).NewAccess("repo@Repo");
			IStructInfo s = new Driver(ac).Struct;
			s.logCommands = true;

			string other = schema + "b";
			// logCommands keeps each statement for Commands(), and the first one is this schema
			// creation.
			Assert.True(s.CreateDatabase(other));
			ac.setDB(other);
			Assert.True(s.CreateTable("AppDB"));
			Assert.False(s.CreateAllTables());
			Assert.True(s.CreateTable("CnnDB") && s.UpdateTable("DicDB"));
			Assert.Equal(3L, Setup.Sql("select count(*) from information_schema.tables where table_schema = '" + other + "'"));

			Setup.Sql("alter table " + other + ".CnnDB drop column CnnSettings");
			Assert.True(s.UpdateTable("CnnDB"));
			// The count query would fail unless UpdateTable had re-added CnnSettings. It returns
			// zero because no row holds a value.
			Assert.Equal(0L, Setup.Sql("select count(CnnSettings) from " + other + ".CnnDB"));

			Assert.True(s.CreateEnum(loadLevel.Full));
			Assert.Equal("Full", Setup.Sql("select name from " + other + ".loadLevel where sys_pk = 1"));

			Assert.Equal("create schema " + other, s.Commands()[0]);
			Assert.Contains("alter table CnnDB add column CnnSettings text", s.Commands());
			Assert.Equal(new[] { "AppDB", "CnnDB", "DicDB" }, s.getEntitiesInfo().Keys);
		}
	}
}
