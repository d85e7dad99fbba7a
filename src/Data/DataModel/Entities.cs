/*
 * These are the entities of the repository. AppDB is an application that owns its dictionaries,
 * and CnnDB is a connection that stores its engine, settings and default flag and points to its
 * application through Fk_App. DicDB holds the dictionary text for one engine and links back to a
 * connection or to an application through its two entity fields. The DetalleDic lists have no
 * column: Manipulation saves their items after the owner, with the list's key field set to that
 * owner, and loads them only at loadLevel.Full.
 */
namespace talnoza.Data.DataModel
{
	/// <summary>
	/// Aplicación del repositorio y sus diccionarios
	/// </summary>
	public class AppDB : Entity
	{
		public AppDB() : base("AppDB", "AppDB")
		{
			define(new Field("AppName", fieldTypes.text));
			// "DicFkApp" names the DicDB field that saving fills with this application.
			DetalleDic = define(new vlist(this, "DetalleDic", "DicDB", "DicFkApp"));
		}

		public string AppName { get { return (string)this["AppName"]; } set { this["AppName"] = value; } }
		public vlist DetalleDic { get; private set; }
	}

	/// <summary>
	/// Conexión de una aplicación y su diccionario propio
	/// </summary>
	public class CnnDB : Entity
	{
		public CnnDB() : base("CnnDB", "CnnDB")
		{
			define(new Field("CnnName", fieldTypes.text));
			define(new Field("CnnEngine", fieldTypes.text));
			define(new Field("CnnSettings", fieldTypes.text));
			define(new Field("CnnDefault", fieldTypes.boolean));
			// Stored as the AppDB's sys_pk. On load the field gets a new AppDB carrying only that
			// sys_pk, created through NewObjectbyType, so that delegate must be set.
			define(new Field("Fk_App", fieldTypes.entity, "AppDB"));
			DetalleDic = define(new vlist(this, "DetalleDic", "DicDB", "DicFkCnn"));
		}

		public string CnnName { get { return (string)this["CnnName"]; } set { this["CnnName"] = value; } }
		public string CnnEngine { get { return (string)this["CnnEngine"]; } set { this["CnnEngine"] = value; } }
		public string CnnSettings { get { return (string)this["CnnSettings"]; } set { this["CnnSettings"] = value; } }
		/// <summary>
		/// A null value, such as a NULL column or a field never loaded, reads as false instead of
		/// failing the unboxing.
		/// </summary>
		public bool CnnDefault { get { return (bool)(this["CnnDefault"] ?? false); } set { this["CnnDefault"] = value; } }
		public AppDB Fk_App { get { return (AppDB)this["Fk_App"]; } set { this["Fk_App"] = value; } }
		public vlist DetalleDic { get; private set; }
	}

	/// <summary>
	/// Diccionario SQL de un motor, de una aplicación o de una conexión
	/// </summary>
	public class DicDB : Entity
	{
		public DicDB() : base("DicDB", "DicDB")
		{
			define(new Field("DicEngine", fieldTypes.text));
			define(new Field("DicData", fieldTypes.text));
			// Saving through a detail list sets only the key that the list names, so a row listed
			// under an application keeps DicFkCnn as it was.
			define(new Field("DicFkCnn", fieldTypes.entity, "CnnDB"));
			define(new Field("DicFkApp", fieldTypes.entity, "AppDB"));
		}

		public string DicEngine { get { return (string)this["DicEngine"]; } set { this["DicEngine"] = value; } }
		public string DicData { get { return (string)this["DicData"]; } set { this["DicData"] = value; } }
		public CnnDB DicFkCnn { get { return (CnnDB)this["DicFkCnn"]; } set { this["DicFkCnn"] = value; } }
		public AppDB DicFkApp { get { return (AppDB)this["DicFkApp"]; } set { this["DicFkApp"] = value; } }
	}
}
