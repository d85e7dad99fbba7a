/*
 * Chooses between a file-backed connection set and a database-backed one, and builds whichever is
 * in use the first time Storage is read. Storage calls Init, which picks the builder from
 * TypeConnection. InitiDB always builds the local set first, because it resolves the qualified
 * name through local.NewAccess. Changing QNameStorage drops the cached database set so that the
 * next read rebuilds it, and ResetStorage clears everything and goes back to local mode.
 * initLocalISet and InitiDBISet build sets without caching them.
 */
using talnoza.Data.DataAccess;
using System;
using System.IO;
using System.Reflection;

namespace talnoza.Connections
{
	public static class Manager{

		public static eConnecction TypeConnection {get;set;}

		static IConnectionSet local;
		static IConnectionSet database;

		private static string pQNameStorage;
		public static string QNameStorage{
			get{
				return pQNameStorage;
			}
			set{
				// Assigning the same value keeps the cached database set; any other value clears
				// it, and the next Storage read in database mode rebuilds it from the new name.
				if(pQNameStorage == value) return;
				pQNameStorage = value;
				database = null;
			}
		}

		public static string SqlDicPath {get;set;}

		public static void ResetStorage()
		{
			local = null;
			database = null;
			TypeConnection = eConnecction.Local;
			pQNameStorage = "";
			SqlDicPath = "";
		}

		/// <summary>
		/// Switches to database mode with a ready set. Because database is then non-null, InitiDB
		/// still builds the local set but returns before the QNameStorage checks.
		/// </summary>
		public static void setConnectionSet(IConnectionSet db)
		{
			TypeConnection = eConnecction.DataBase;
			database = db;
		}

		public static IConnectionSet Storage {
			get{
				Init();
				
				if(TypeConnection == eConnecction.DataBase)
					return database;
				else
				  return local;
			 }
			}
		
		private static void InitLocal()
		{
			// Cached after the first successful build. A load failure throws before the assignment
			// below, so local stays null and the next call tries again.
			if(local != null) return;
			
			string RepoFile = CnnRepo.ConnectionsRepository;
			localConnectionSet Set = new localConnectionSet();
			
			
			if(string.IsNullOrEmpty(CfgInterface.urlOpen)) CfgInterface.urlOpen = "http://dev.example";
			
			// A missing file gives an empty repository bound to that path; nothing is written
			// until a later change is saved.
			if(File.Exists(RepoFile)){
				if(!Set.Load(RepoFile)) throw  new Exception(Set.lastError);
			}
			else
		    {
				Set.New(RepoFile);
			}
			
			local = Set;
		}
		
		
		private static void InitiDB(bool NewDB = false, bool OnlyStruct = false, string NameDB = "")
		{
			InitLocal();
			
			if(database != null) return;
			// The qualified name must contain '@': "main@app" passes, while a bare "app" is
			// refused here.
			if(string.IsNullOrEmpty(QNameStorage)) throw new Exception("No ha proporcionado un nombre cualificado válido");
			if(QNameStorage.IndexOf("@") < 0) throw new Exception("No ha proporcionado un nombre cualificado válido");
			
			if(NewDB && string.IsNullOrEmpty(NameDB)) throw new Exception("Se requiere proporcione un nombre para la base de datos");
						 
			Access ac = local.NewAccess(QNameStorage);

			if(!string.IsNullOrEmpty(SqlDicPath))
			{
				// The folder keeps its value. For example, folder "dics" and engine name "X" give
				// the file "dics/X.xml".
				string SqlDicFile = System.IO.Path.Combine(SqlDicPath, ac.Engine.Name + ".xml");
				if(File.Exists(SqlDicFile))
				  ac.Engine.SQLdictionary.sqlAddDictionary(SqlDicFile);
			}
			
			 // The engine is unusable without queries, so at least one entry must be loaded by
			 // this point.
			 if(ac.Engine.SQLdictionary.count <= 0) throw new Exception(
			 	"Imposible continuar, no ha definido el diccionario de consultas necesario");

			 ConnectionSetDB DB = new ConnectionSetDB(ac);
			 if(string.IsNullOrEmpty(CfgInterface.urlOpen)) CfgInterface.urlOpen = "http://dev.example";
			 // NewDB creates the named database, OnlyStruct alone passes an empty name, and with
			 // neither flag set no structure is created; NewDB wins when both are set.
			 if(NewDB)
			 	DB.CreateDataBase(NameDB);
			 else if(OnlyStruct)
			    DB.CreateDataBase("");
			 
			 database = DB;
			 
			 // From now on Storage returns this set.
			 TypeConnection = eConnecction.DataBase;
		}

		private static void Init()
		{
			if(TypeConnection == eConnecction.DataBase)
				InitiDB();
			else
			  InitLocal();
		}

		/// <summary>
		/// The flags take effect only while no database set is cached; after that the call only
		/// makes sure the local set exists.
		/// </summary>
		public static void CreateStructDataBaseConnecction(bool NewDB = false, bool OnlyStruct = false, string NameDB = "")
		{
			InitiDB(NewDB, OnlyStruct, NameDB);
		}
		
		public static bool AddConnection(string AppId, string EngineTypeName, bool requireSchemaName, bool hideSQLDic = true)
		{
			throw new Exception("Not available in .Net");
		}
				
		public static void Manage()
		{
			throw new Exception("Not available in .Net");
		}
		
		public static IConnectionSet initLocalISet(string file)
		{
			localConnectionSet Set = new localConnectionSet();
			
			
			if(string.IsNullOrEmpty(CfgInterface.urlOpen)) CfgInterface.urlOpen = "http://dev.example";
			
			if(File.Exists(file)){
				if(!Set.Load(file)) throw  new Exception(Set.lastError);
			}
			else
		    {
				Set.New(file);
			}
			
			return Set;
		}
		
		public static IConnectionSet InitiDBISet(string qname)
		{
			if(string.IsNullOrEmpty(qname)) throw new Exception("No ha proporcionado un nombre cualificado válido");
			if(qname.IndexOf("@") < 0) throw new Exception("No ha proporcionado un nombre cualificado válido");
					 
			Access ac = Storage.NewAccess(qname);
			 if(ac.Engine.SQLdictionary.count <= 0) throw new Exception(
			 	"Imposible continuar, no ha definido el diccionario de consultas necesario");

			 ConnectionSetDB DB = new ConnectionSetDB(ac);
			 if(string.IsNullOrEmpty(CfgInterface.urlOpen)) CfgInterface.urlOpen = "http://dev.example";

			 return DB;
			}		
		
		
		public static string Select(string AppName, bool AllowManageConnections = false)
		{
			throw new Exception("Not available in .Net");
		}
	}
	
	public static class CfgInterface
	{
		public static string urlOpen {get;set;}
		public static string pathLogo {get;set;}
		public static string EngineBackGround {get; set;}
	}
	
	public static class CnnRepo
	{
		public static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a URI; UriBuilder extracts its path and unescaping turns sequences
				// such as %20 back into spaces before the directory is taken.
				string codeBase = Assembly.GetExecutingAssembly().CodeBase;
				
				System.UriBuilder uri = new System.UriBuilder(codeBase);
				string path = System.Uri.UnescapeDataString(uri.Path);
				
				return System.IO.Path.GetDirectoryName(path);
			}
		}
		
		/// <summary>
		/// ConnectionsRepository returns this name as it is, so a relative name is resolved by the
		/// file APIs against the process's current directory.
		/// </summary>
		public static string FileName = "connections.xml";
		public static string ConnectionsRepository{
			
			get{
				return FileName;
			}
		}
	}
}
