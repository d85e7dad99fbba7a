/*
 * Keeps an XML-serialized repository of applications, each holding named connections and
 * per-engine query dictionary files, and provides localConnectionSet to load, edit and save it.
 * Load deserializes the file and records its MD5. Save refuses to write when the file on disk no
 * longer matches that hash, writes through a temporary file, and then records the new hash.
 * Dictionary files are copied next to the repository under random names, stored by file name only,
 * and resolved back to paths by DictionaryFile. A qualified name "connection@application" selects
 * a connection, while a bare application name selects that application's default. Public methods
 * clear the error state first, then either record failures in lastError and lastErrorCode or throw
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using talnoza.Data.DataAccess;
using talnoza.Connections.Adapters;


namespace talnoza.Connections
{
	[Serializable]
	public class Repository{
		
		/// <summary>
		/// Names are compared without regard to case, and only the argument is trimmed: Exist("
		/// Sales ") matches a stored "sales" but not a stored "sales ".
		/// </summary>
		public bool Exist(string AppName)
		{
			if(Applications == null) return false;
			
			foreach(AppItem app in this.Applications) if(app.Name.ToLower() == AppName.Trim().ToLower()) return true;
			return false;
		}
		
		/// <summary>
		/// A name already present, ignoring case, is refused with false and the list is unchanged.
		/// </summary>
		public bool Add(AppItem App)
		{
			if(Applications == null) Applications = new List<AppItem>();
			
			if(Exist(App.Name)) return false;
			Applications.Add(App);
			
			return true;
		}
		
		/// <summary>
		/// Returns the position of the first match, or -1 when there is no match or no list; Remove
		/// relies on this.
		/// </summary>
		public int Index(string AppName)
		{
			if(Applications == null) return -1;
			
			int i = 0;
			foreach(AppItem app in this.Applications){
				if(app.Name.ToLower() == AppName.Trim().ToLower()) return i;
				i++;
			} 
			
			return -1;	
		}
		
		public bool Remove(string AppName)
		{
			int i = this.Index(AppName);
			if(i < 0) return false;
			this.Applications.RemoveAt(i);
			return true;
		}
		
		public AppItem Get(string AppName)
		{
			if(Applications == null) return null;
			if(string.IsNullOrEmpty(AppName)) return null;
			
			foreach(AppItem app in this.Applications) if(app.Name.ToLower() == AppName.Trim().ToLower()) return app;
			return null;
		}
		
		public List<AppItem> Applications {get; set;}
	}
	
	[Serializable]
	public class AppItem {
		
		public string Name {get;set;}
				
		public List<SQLDictionary> SQLDictionaries {get; set;}
		public List<CnnItem> Connections {get; set;}
		
		/// <summary>
		/// Keeps one entry per engine type, matched with case. A non-empty file replaces or adds
		/// the entry, an empty file removes it, and an empty file for an unknown type does nothing.
		/// It returns false only when an exception escapes.
		/// </summary>
		public bool SetDictionary(string EngineType, string file)
		{
			try{
				if(SQLDictionaries == null) SQLDictionaries =  new List<SQLDictionary>();

				int i = 0;
				bool found = false;
				foreach(SQLDictionary s in SQLDictionaries)
				{
					if(s.EngineType == EngineType){
						found = true;
						break;
					}
					i++;
				}

				if(found){
					if(string.IsNullOrEmpty(file))
						SQLDictionaries.RemoveAt(i);
					else
					   SQLDictionaries[i].File = file;
				}else{
					if(!string.IsNullOrEmpty(file)){
						SQLDictionary newdic = new SQLDictionary();
						newdic.EngineType = EngineType;
						newdic.File = file;
						SQLDictionaries.Add(newdic);
					}
				}

				return true;
			}catch(Exception){
				return false;
			}
		}
		
		/// <summary>
		/// Returns the stored file name, not a full path, or an empty string when the engine type
		/// has no entry.
		/// </summary>
		public string GetDictionary(string EngineType)
		{
			if(SQLDictionaries != null)
			{
				foreach(SQLDictionary sql in SQLDictionaries) if(sql.EngineType == EngineType) return sql.File;
			}
			
			return string.Empty;
		}
		
		public bool Exist(string CnnName)
		{
			if(this.Connections == null){
				return false;
			}
			
			foreach(CnnItem cnn in this.Connections) if(cnn.Name.ToLower() == CnnName.Trim().ToLower()) return true;
			
			return false;
		}
		
		public CnnItem Get(string CnnName)
		{
			if(this.Connections == null) return null;
			
			foreach(CnnItem cnn in this.Connections) if(cnn.Name.ToLower() == CnnName.Trim().ToLower()) return cnn;
			return null;
		}
		
		/// <summary>
		/// When the new item is marked default, the flag is first cleared on every other
		/// connection. A refused duplicate returns before that, so the existing flags stay as they
		/// were.
		/// </summary>
		public bool Add(CnnItem Cnn)
		{
			if(this.Connections == null) this.Connections = new List<CnnItem>();
			
			if(this.Exist(Cnn.Name)) return false;
			
			if(Cnn.Default)
			{
				foreach(CnnItem c in this.Connections) c.Default = false;
			}
			
			this.Connections.Add(Cnn);
			return true;
		}
		
		public int Index(string CnnName)
		{
			if(this.Connections == null) return -1;
			
			int i = 0;
			foreach(CnnItem cnn in this.Connections){
			  if(cnn.Name.ToLower() == CnnName.Trim().ToLower()) return i;
				i++;
			}
			
			return -1;
		}
		
		public bool Remove(string CnnName)
		{
			int i = this.Index(CnnName);
			if(i < 0) return false;
			this.Connections.RemoveAt(i);
			return true;
		}
		
		/// <summary>
		/// Returns the first connection flagged as default, or null.
		/// </summary>
		public CnnItem Default()
		{
			if(this.Connections == null) return null;			
			
			foreach(CnnItem c in this.Connections)
			{
				if(c.Default) return c;
			}
			
			return null;
		} 
		
	}
	
	[Serializable]
	public class CnnItem {
		
		private const string E_Key = "E_KEY_PLACEHOLDER";
		
		public string Name {get;set;}
		public string EngineType {get; set;}
		/// <summary>
		/// Read back through GetXmlSettings and passed through AdaptersManager.DecryptBase64 before
		/// it is applied to an engine.
		/// </summary>
		public string XmlSettings {get; set;}
		/// <summary>
		/// Bare file name of a connection-specific dictionary. When set, it takes precedence over
		/// the application's dictionary for the engine type.
		/// </summary>
		public string SQLDic {get; set;}
		public bool Default {get; set;}
		
		public void SetXmlSettings(string xml)
		{
			this.XmlSettings = xml;
		}
		
		public string GetXmlSettings()
		{
			return this.XmlSettings;
		}
	}
	
	[Serializable]
	public class SQLDictionary{
		public string EngineType {get; set;}
		public string File {get; set;}
	}
	
	
	public class localConnectionSet : IConnectionSet{			
		
		private string RepoFile;
		private string _lastError;
		private int _lastErrorCode;
		
		public string lastError {
			get {
				return _lastError;
			}
		}		
		
		public int lastErrorCode {
			get {
				return _lastErrorCode;
			}
		}
		
		/// <summary>
		/// Null until Load or New succeeds; the public methods test for this and raise code 7.
		/// </summary>
		Repository Repo;
		
		
		public localConnectionSet()
		{
			Repo = null;
			ClearError();
		}
		
		/// <summary>
		/// Load's result is not checked, so a failure leaves Repo null with lastError set.
		/// </summary>
		public localConnectionSet(string file)
		{
			Repo = null;
			ClearError();
			
			this.Load(file);
		}
		
		public void New(string file)
		{
			this.Repo = new Repository();
			this.RepoFile = file;
		}
		
		/// <summary>
		/// Hash of the file from the last load or save; Save compares the file on disk against it.
		/// </summary>
		private string fileMD5 = "";
		/// <summary>
		/// A repository file that has disappeared is simply written. One whose hash differs from
		/// the recorded value gets code 3 and is not overwritten. After New on a path with no file,
		/// the first call writes the file and records its hash.
		/// </summary>
		private bool Save()
		{
			if(File.Exists(RepoFile))
			{
				  if(FileHash(RepoFile) != fileMD5)
				  {
				  	this.setError(3, false);
				  	return false;
				  }
			}
			
			if(!this.Save(RepoFile)) return false;
			fileMD5 = FileHash(RepoFile);
			return true;
		}
		
		/// <summary>
		/// Creates the target's directory when the path names one. Failures are stored as text with
		/// code 100 and reported as false.
		/// </summary>
		private bool Save(string file)
		{
			try{
				
				string FileDir = Path.GetDirectoryName(file);
				if(!string.IsNullOrWhiteSpace(FileDir))
				  if(!Directory.Exists(FileDir)) Directory.CreateDirectory(FileDir);
				
				XmlSerializer writer = new XmlSerializer(typeof(Repository));     
				// Written first to a temporary file with no sharing, which then replaces the old
				// one, so a failed write leaves the old file as it was.
				string tmpfile = file + ".tmp";
				
				using(TextWriter txtfile = new StreamWriter(new FileStream(tmpfile, FileMode.Create,
				                                                     FileAccess.Write, 
				                                                     FileShare.None)))
					writer.Serialize(txtfile, Repo);
				File.Move(tmpfile, file, true);
			}catch(Exception xcp){
				this.setError(xcp.Message, false);
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Repo and RepoFile are cleared first, so a failed load leaves the set uninitialized
		/// instead of keeping old contents. A missing file gives code 1, a parse exception gives
		/// its message, and a null result gives code 2.
		/// </summary>
		public bool Load(string file)
		{
			ClearError();
			
			Repo = null;
			RepoFile = null;
			
			if(!File.Exists(file)){
				this.setError(1);
				return false;
			}
			
			try{
				XmlSerializer serializer  = new XmlSerializer(typeof(Repository));
				
				// The whole file is read in one call and then deserialized from memory, so no
				// handle stays open on it during parsing.
				Stream memstream = GenerateStreamFromString(
						File.ReadAllText(file)
						);
				Repo = (Repository)serializer.Deserialize(memstream);
				memstream.Close();		
								
				RepoFile = file;
				// The hash is recorded only after deserialization succeeds.
				fileMD5 = FileHash(file);
				
			}catch(Exception E){
				this.setError(E.Message); return false;
			}
			
			if(Repo == null){
			   setError(2);
			   return false;
			}else{
				return true;
			}
		}
		
		private Stream GenerateStreamFromString(string s)
		{
  			var stream = new MemoryStream();
  			var writer = new StreamWriter(stream);
  			writer.Write(s);
  			
  			writer.Flush();
  			stream.Position = 0;
  			return stream;
		}
		
		/// <summary>
		/// Free-text errors share code 100, which sits above every position in the table.
		/// </summary>
		private void setError(string description, bool raiseException = false)
		{
    	  _lastError = description;
		  _lastErrorCode = 100;		
		  if(raiseException) throw new Exception(description);
		}
		
		private string[] Errors_Table = 
			          new string[]{
				   "El archivo de repositorio de conexiones no existe"
				  ,"Archivo vacío o de formato no válido"
				  ,"La firma actual del archivo no coincide con la de la última lectura"
				  ,"La aplicación ya está registrada en el repositorio"
				  ,"No se pudo importar el diccionario de consultas predeterminado de la aplicación"
				  ,"Error al agregar la aplicación a la colección"
				  ,"No se ha inicializado el conjunto de conexiones"
				  ,"El nombre de la aplicación no se encuentra en el repositorio"
				  ,"Ocurrió un error al agregar la nueva conexión, puede que ya exista alguna con el mismo nombre"
				  ,"No se pudo importar el diccionario de consultas específico de esta conexión"
				  ,"No existe el nombre de esta conexión"
				  ,"No se pudo obtener una referencia a la conexión especificada"
				  ,"Debe indicarse un nombre de conexión explícitamente"
				  ,"No se pudo obtener una referencia a la conexión especificada o el nombre no existe en el repositorio"
				  ,"No hay un adaptador de acceso a datos para el motor solicitado"
	    };	
			
		/// <summary>
		/// Codes are 1-based positions in Errors_Table: code 7 reads the seventh entry.
		/// </summary>
		private void setError(int code, bool raiseException = false)
		{
		  _lastError = Errors_Table[code-1];
		  _lastErrorCode = code;
		  if(raiseException) throw new Exception(Errors_Table[code-1]);
		}
		
		/// <summary>
		/// Throws the message already stored, which Save sets before it returns false.
		/// </summary>
		private void setError()
		{
			throw new Exception(_lastError);
		}
		
		private void ClearError()
		{
			_lastErrorCode = 0;
			_lastError = "";
		}
		

		/// <summary>
		/// Gives the MD5 as 32 lowercase hex characters with the dashes removed.
		/// </summary>
		private string FileHash(string filename)
		{
			using (var md5 = System.Security.Cryptography.MD5.Create())
			{
					using (var stream = File.OpenRead(filename))
					{
						return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
					}
			}
		}
		
		/// <summary>
		/// The set must be bound to a file (code 7), and a duplicate name raises code 4. Each value
		/// is a source path copied by ImportDic; a source that cannot be copied yields an empty
		/// name, which SetDictionary treats as no entry, so it is dropped silently.
		/// </summary>
		public void AddApplication(string AppName, Dictionary<string, string> SQLDictionaries)
		{
			this.ClearError();
			if(string.IsNullOrEmpty(this.RepoFile)) this.setError(7, true);
			if(this.Repo.Exist(AppName)) this.setError(4, true);
			
			AppItem App = new AppItem();
			
			App.Name = AppName;
			
			if(SQLDictionaries != null)
			{
				foreach(KeyValuePair<string, string> SQLDic in SQLDictionaries)
				{
					App.SetDictionary(SQLDic.Key, this.ImportDic(SQLDic.Value));
				}
			}

			if(!this.Repo.Add(App)) this.setError(6, true);
			if(!this.Save()) this.setError();
		}
		
		/// <summary>
		/// A missing file gives an empty result. An empty name combines to the folder itself, which
		/// File.Exists reports as absent.
		/// </summary>
		private string DictionaryFile(string guidfile)
		{
			string FilePath = Path.Combine(Path.GetDirectoryName(RepoFile), guidfile);
			if(File.Exists(FilePath))
				return FilePath;
			else
			   return string.Empty;
		}
		
		
		/// <summary>
		/// Copies the source into the repository's folder under a fresh 32-hex-character name
		/// ending in ".sqldic" and returns only that name. A missing source or a failed copy
		/// returns an empty string.
		/// </summary>
		private string ImportDic(string file)
		{
			if(!File.Exists(file))
			  return string.Empty;
			
			string FDir = Path.GetDirectoryName(RepoFile);
			string guidfile = Guid.NewGuid().ToString("N") + ".sqldic";
			String dest = guidfile;

			if(!string.IsNullOrWhiteSpace(FDir)) dest = Path.Combine(FDir,dest); 
			
			try{
				if(!string.IsNullOrWhiteSpace(FDir))
				  		if(!Directory.Exists(FDir)) Directory.CreateDirectory(FDir);
				  		
				File.Copy(file, dest);
				
			}catch(Exception){
				
				return string.Empty;
			}
				
			return guidfile;
		}
		
		/// <summary>
		/// Removes only the repository entry; dictionary files copied for the application stay on
		/// disk.
		/// </summary>
		public void DelApplication(string AppName)
		{
			this.ClearError();
			if(Repo == null) this.setError(7, true);
			if(!this.Repo.Remove(AppName)) this.setError(8, true);
			if(!this.Save()) this.setError();
		}
		
		public void AddConnection(string AppName, string CnnName, bool Default, 
		                                      string EngineType, string XmlSettings, 
		                                       string ConnectionSQLDictionaryFile)
		{
			this.ClearError();
			if(Repo == null) this.setError(7, true);
			
			CnnItem Cnn = new CnnItem();
			AppItem App = this.Repo.Get(AppName);
			
			if(App == null) this.setError(8, true);
			
			Cnn.Default = Default; Cnn.Name = CnnName; 
			Cnn.EngineType = EngineType; Cnn.SetXmlSettings(XmlSettings);
			
			// A repeated name is refused before the dictionary is copied, and the dictionary is
			// imported before the item joins the in-memory list, so an import failure throws with
			// the application unchanged.
			if(App.Exist(CnnName)) this.setError(9, true);
			if(!string.IsNullOrEmpty(ConnectionSQLDictionaryFile))
			{
				Cnn.SQLDic = this.ImportDic(ConnectionSQLDictionaryFile);
				if(string.IsNullOrEmpty(Cnn.SQLDic)) setError(10, true);
			}
			
			// When Cnn.Default is set, this clears the flag on the application's other
			// connections.
			if(!App.Add(Cnn)) this.setError(9, true);
			
			if(!this.Save()) this.setError();
		}
		
				/// <summary>
				/// Names are matched ignoring case but without trimming. An unknown connection only
				/// records a message with code 100, and the repository is still saved.
				/// </summary>
				public void UpdateConnection(string AppName, string CnnName, string XmlSettings)
		{
			this.ClearError();
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			
			if(App == null) this.setError(8, true);
			
			bool found = false;
			if(App.Connections != null) foreach(CnnItem Cnn in App.Connections){
				if(Cnn.Name.ToLower() == CnnName.ToLower())
				{
					Cnn.SetXmlSettings(XmlSettings);
					found = true;
					break;
				}
			}

			if(!found) this.setError("No se encontró la conexión " + CnnName + " en " + AppName, false);			
			if(!this.Save()) this.setError();
		}
		
		/// <summary>
		/// Returns the part before the first '@': "main@sales" gives "main". A name with no '@', or
		/// one starting with '@', gives an empty string.
		/// </summary>
		private string CnnName(string cnnQName)
		{
			if(string.IsNullOrEmpty(cnnQName)) return string.Empty;
			if(!(cnnQName.IndexOf('@') > 0)) return string.Empty;

			return  cnnQName.Split('@')[0];
		}
		
		/// <summary>
		/// Returns the second '@'-separated part, or the whole name when there is no '@':
		/// "main@sales" and "sales" both give "sales".
		/// </summary>
		private string AppName(string cnnQName)
		{
			if(string.IsNullOrEmpty(cnnQName)) return string.Empty;
			if(cnnQName.IndexOf('@') < 0 ) return cnnQName;

			return  cnnQName.Split('@')[1];
		}

		
		/// <summary>
		/// An empty connection part raises code 13. An unknown name records code 11 without
		/// throwing, after which the failed Remove throws code 12.
		/// </summary>
		public void DelConnection(string cnnQName)
		{
			ClearError();
			string AppName = this.AppName(cnnQName);
			string CnnName = this.CnnName(cnnQName);
			
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			if(App == null) this.setError(8, true);
			
			if(!string.IsNullOrEmpty(CnnName))
			{
				if(!App.Exist(CnnName)) this.setError(11, false);
				if(!App.Remove(CnnName)) this.setError(12, true);
				else if(!Save()) setError();
			}else
			   this.setError(13, true);
		}

		/// <summary>
		/// Clearing every flag before setting one leaves exactly one default in the application.
		/// </summary>
		public void SetAsDefault(string cnnQName)
		{
			ClearError();
			string AppName = this.AppName(cnnQName);
			string CnnName = this.CnnName(cnnQName);
			
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			if(App == null) this.setError(8, true);
			
			if(!string.IsNullOrEmpty(CnnName))
			{
				if(!App.Exist(CnnName)) this.setError(11, true);
				foreach(CnnItem Cnn in App.Connections) Cnn.Default = false;
				App.Get(CnnName).Default = true;
				if(!Save()) setError();
			}else
			this.setError(13, true);
		}

		public System.Collections.Generic.IList<string> Applications()
		{
			ClearError();

			if(Repo == null) this.setError(7, true);
			List<string> AppList = new List<string>();
			
			if(Repo.Applications != null){
				foreach(AppItem App in Repo.Applications) AppList.Add(App.Name);
			}
			
			return AppList;
		}

		public System.Collections.Generic.IList<string> Connections(string AppName)
		{
			ClearError();
			
			if(Repo == null) this.setError(7, true);
			
			AppItem App =  Repo.Get(AppName);
			if(App == null) this.setError(8, true);
			
			List<string> CnnList = new List<string>();			
			
			if(App.Connections != null)
			{
				foreach(CnnItem Cnn in App.Connections) CnnList.Add(Cnn.Name);
			}
						
			return CnnList;
		}
		
		/// <summary>
		/// Collects each distinct engine type across all applications.
		/// </summary>
		public System.Collections.Generic.IList<string> EngineTypes()
		{
			ClearError();
			
			if(this.Repo == null) this.setError(7, true);
			HashSet<string> EngineList = new HashSet<string>();
			
			if(Repo.Applications != null) foreach(AppItem app in Repo.Applications) if(app.Connections != null)
			{
				foreach(CnnItem Cnn in app.Connections) if(!EngineList.Contains(Cnn.EngineType)) EngineList.Add(Cnn.EngineType);
			}
						
			return new List<string>(EngineList);
		}

		public string GetDefaultConnectionName(string AppName)
		{
			ClearError();
			
			if(Repo == null) this.setError(7, true);
			
			AppItem App =  Repo.Get(AppName);
			if(App == null) this.setError(8, true);
			
			CnnItem cnn = App.Default();
			if(cnn == null) return string.Empty;
						
			return cnn.Name;
		}
		
		/// <summary>
		/// A bare application name tests whether the application has a default connection. An
		/// unknown application gives false instead of an error.
		/// </summary>
		public bool Exist(string cnnQName)
		{
			this.ClearError();
			string AppName = this.AppName(cnnQName);
			string CnnName = this.CnnName(cnnQName);
			
			if(this.Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			
			if(App == null) return false;
			
			if(!string.IsNullOrEmpty(CnnName)) return App.Exist(CnnName);
			   else return App.Default() != null;
		}
				
		/// <summary>
		/// The connection's own dictionary is preferred over the application's dictionary for its
		/// engine type. The resolved path, which is empty if the file is gone, is the engine
		/// constructor's only argument. The engine class is looked up by the EngineType name, and
		/// its settings are decoded before they are applied.
		/// </summary>
		public Engine NewEngine(string cnnQName)
		{
			ClearError();
			string AppName = this.AppName(cnnQName);
			string CnnName = this.CnnName(cnnQName);
			
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			CnnItem Cnn = null;
			
			if(App == null) this.setError(8, true);
			
			if(!string.IsNullOrEmpty(CnnName)) Cnn = App.Get(CnnName);
			   else Cnn = App.Default();			
			
			if(Cnn == null)this.setError(14, true);
						
			object[] L_ctor;
			
			if(!string.IsNullOrEmpty(Cnn.SQLDic)) 
			{
				L_ctor = new object [] {DictionaryFile(Cnn.SQLDic)};
			}else{
				L_ctor = new object [] {DictionaryFile(App.GetDictionary(Cnn.EngineType))};
			}
			
			Engine engine = (Engine)AdaptersManager.ImplementationOf(Cnn.EngineType, "talnoza.Data.DataAccess.Engine", L_ctor);
			if(engine == null) setError(15, true);

			string xmlset = AdaptersManager.DecryptBase64(Cnn.GetXmlSettings());
			
			engine.SetProperties(xmlset);
			
			return engine;
		}

		public Access NewAccess(string cnnQName)
		{
			return NewAccess(cnnQName, false);
		}
		
		/// <summary>
		/// Builds the engine the same way as NewEngine and takes the Access implementation from the
		/// same engine type. With Closed true, the engine is configured but never passed to
		/// connect, and the access is returned unconnected.
		/// </summary>
		public Access NewAccess(string cnnQName, bool Closed)
		{
			ClearError();
			string AppName = this.AppName(cnnQName);
			string CnnName = this.CnnName(cnnQName);
			
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			CnnItem Cnn = null;
			
			if(App == null) this.setError(8, true);
			
			if(!string.IsNullOrEmpty(CnnName)) Cnn = App.Get(CnnName);
			   else Cnn = App.Default();			
			
			if(Cnn == null)this.setError(14, true);
						 			
			object[] L_ctor;
			
			if(!string.IsNullOrEmpty(Cnn.SQLDic)) 
			{
				L_ctor = new object [] {DictionaryFile(Cnn.SQLDic)};
			}else{
				L_ctor = new object [] {DictionaryFile(App.GetDictionary(Cnn.EngineType))};
			}
			
			
			Engine engine = (Engine)AdaptersManager.ImplementationOf(Cnn.EngineType, "talnoza.Data.DataAccess.Engine", 
			                                                         L_ctor);
			Access acc =(Access)AdaptersManager.ImplementationOf(Cnn.EngineType, "talnoza.Data.DataAccess.Access", null); 

			if(engine == null) setError(15, true);if(acc == null) setError(15, true);
			
			string xmlset = AdaptersManager.DecryptBase64(Cnn.GetXmlSettings());
			
			
			engine.SetProperties(xmlset);
			
			if(!Closed) acc.connect(engine);
			
			return acc;
		}

		public void SetDictionary(string AppName, string EngineType, string SQLDicFile)
		{
			this.ClearError();
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			
			if(App != null)
			{
				// A given file that cannot be imported raises error 5; only an empty name removes
				// the dictionary.
				string dic = this.ImportDic(SQLDicFile);
				if(!string.IsNullOrEmpty(SQLDicFile) && string.IsNullOrEmpty(dic)) this.setError(5, true);
				App.SetDictionary(EngineType, dic);
				if(!this.Save()) this.setError();
			}else
			   this.setError(8, true);
		}
		
		/// <summary>
		/// Values are full paths from DictionaryFile, or empty for missing files. Keys cannot
		/// repeat because SetDictionary keeps one entry per engine type.
		/// </summary>
		public Dictionary<string, string> DictionariesOf(string AppName)
		{
			this.ClearError();
			if(Repo == null) this.setError(7, true);
			
			AppItem App = this.Repo.Get(AppName);
			
			if(App != null)
			{
				Dictionary<string,string> Lst = new Dictionary<string, string>();
				if(App.SQLDictionaries == null) return Lst;
				
				foreach(SQLDictionary SQLDic in App.SQLDictionaries)
				{
					Lst.Add(SQLDic.EngineType, this.DictionaryFile(SQLDic.File));
				}
				return Lst;
			}else{
				this.setError(8, true); return null;
			}
		}
	}
		
}
