using System;
using System.IO;

using System.Collections.Generic;
using System.Data;

using templateAccess = talnoza.Data.DataAccess.Access;
using templatePar    = talnoza.Data.DataAccess.Parameters;
using templateEngine = talnoza.Data.DataAccess.Engine;
using templateDriver = talnoza.Data.DataModel.AccessDriver.Driver;

namespace talnoza.Connections {
    /// <summary>
    /// Administración de conexiones para una colección de aplicaciones
    /// </summary>
    public class ConnectionSetDB: IConnectionSet {
        /// <summary>
        /// Driver and DBApp are both null when the set was built without an access object; every
        /// public method checks Driver first and throws if it is missing.
        /// </summary>
        private templateDriver  Driver = null;
        private Data.DataModel.AppDB DBApp = null;        

        private string _lastError;
        private int _lastErrorCode;

        /// <summary>
        /// With no access object both fields stay null. Otherwise the access is pointed at its
        /// engine's default schema before the driver is built, so the AppDB entity and the three
        /// tables are looked up in that schema.
        /// </summary>
        private void Initialize(templateAccess Ac = null) {
            if (Ac == null) {
                Driver = null;
                DBApp = null;
                return;
            }

            /* La conexión que se trae siempre debe tener configurado el esquema donde se va a guardar la cadena de conexión */
            Ac.setDB(Ac.Engine.DefaultSchema);

            Driver = new Data.DataModel.AccessDriver.Driver(Ac);
            DBApp = (Data.DataModel.AppDB)Driver.GetEntityObject("AppDB");
        }

        /// <summary>
        /// Crea una nueva base de datos (esquema) donde alojar las cadenas de conexión
        /// </summary>
        /// <param name="NameDataBase">Nombre de la base de datos</param>
        public void CreateDataBase(string NameDataBase = ""){
            // setError with true throws, so nothing below runs without a driver.
            if (Driver == null) setError("El driver no se ha inicializado", true);

            // An empty name keeps the current schema. A given name is created and then selected,
            // so the tables below land in the new schema; if creation fails, it throws before any
            // table is made.
            if (!string.IsNullOrEmpty(NameDataBase)) {
                if (!Driver.Struct.CreateDatabase(NameDataBase))
                    setError("No se logró crear la base de datos '" + NameDataBase + "'", true);
                else
                    Driver.Access.setDB(NameDataBase);
            }

            Data.DataAccess.Definition d = Driver.Access.getDataDefinition();

            // All three tables are created inside one transaction. A table that already exists is
            // skipped, so calling this twice only adds the tables that are missing.
            Driver.Manipulation.begin();
            Data.DataModel.Entity e;
            
            if (!d.tableExist("AppDB")) {
                e = (Data.DataModel.Entity)Driver.GetEntityObject("AppDB");
                if (!Driver.Struct.CreateTable(e)) {
                    Driver.Manipulation.rollback();
                    throw new Exception("No se logro crear la entidad 'AppDB'");
                }
            }

            if (!d.tableExist("CnnDB")) {
                e = (Data.DataModel.Entity)Driver.GetEntityObject("CnnDB");
                if (!Driver.Struct.CreateTable(e)) {
                    Driver.Manipulation.rollback();
                    throw new Exception("No se logro crear la entidad 'CnnDB'");
                }
            }

            if (!d.tableExist("DicDB")) {
                e = (Data.DataModel.Entity)Driver.GetEntityObject("DicDB");
                if (!Driver.Struct.CreateTable(e)) {
                    Driver.Manipulation.rollback();
                    throw new Exception("No se logro crear la entidad 'DicDB'");
                }
            }

            // A failed commit is rolled back and raised as one error naming all three entities,
            // even if some of them already existed.
            if (!Driver.Manipulation.commit()) {
                Driver.Manipulation.rollback();
                throw new Exception("No se lograron crear las entidades: AppDB, CnnDB, DicDB");
            }
        }
        

        #region Errores

        /// <summary>
        /// setError(int) reads Errors_Table[code-1], so code 1 is the first entry and code 15 the
        /// last. Codes 3, 5, 6 and 9 to 14 map to empty text.
        /// </summary>
        private string[] Errors_Table = {
            "No se logró establecer conexión con la base de datos del repositorio",
            "La entidad correspondiente a la aplicación es nula",                
            "", //2
            "La aplicación ya se encuentra en el repositorio",
            "", //4
            "",
            "No se ha iniciado el conjunto de conexiones", //6
            "El nombre de la aplicación no se encuentra en el repositorio",
            "",
            "",
            "",
            "",
            "",
            "",
            "No hay un adaptador de acceso a datos para el motor solicitado"
        };

        /// <summary>
        /// Free-text errors always get code 100, which sits outside the Errors_Table range.
        /// </summary>
        private void setError(string description, bool raiseException = false) {
            _lastError = description;
            _lastErrorCode = 100;
            if (raiseException) throw new Exception(description);
        }

        /// <summary>
        /// When raising, the access layer's last exception, if one was recorded, follows the text.
        /// </summary>
        private void setError(int code, bool raiseException = false) {
            _lastError = Errors_Table[code-1];
            _lastErrorCode = code;
            Exception last = Driver.Access.LastException.Exception;
            if (raiseException) throw new Exception(Errors_Table[code-1] + (last == null ? "" : "\r\n|" + last.ToString()));
        }

        private void setError() {
            throw new Exception(_lastError);
        }

        /// <summary>
        /// Prefers the message of the access layer's last exception over msg. With no driver it
        /// records nothing and never throws, even when RaiseExeption is true.
        /// </summary>
        private void setErrAccess(string msg = "",  bool RaiseExeption = false) {
            if (Driver != null)
                setError(Driver.Access.LastException.Exception == null ? msg : Driver.Access.LastException.Exception.Message, RaiseExeption);
        }

        #endregion

        /// <summary>
        /// Engine type of the connection NewEngine resolved last; NewAccess clears it and then
        /// reads it back to choose the matching Access implementation.
        /// </summary>
        private string tmpEngine = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionSetDB() {
            Initialize();
            ClearError();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Ac">Acceso a datos</param>
        public ConnectionSetDB(templateAccess Ac) {
            // Errors are cleared first here, whereas the parameterless constructor initializes
            // first; both end with no error and code 0.
            ClearError();
            Initialize(Ac);
        }

        #region Sistema

        private void ClearError() {
            _lastErrorCode = 0;
            _lastError = "";
        }

        /// <summary>
        /// Doubles single quotes so a name can be placed inside a quoted SQL literal, for example
        /// O'Hara becomes O''Hara. Null stays null.
        /// </summary>
        private static string Quote(string value) {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// For "Cnn@App" this gives "Cnn". With no '@', or '@' as the first character, it gives an
        /// empty string, which leaves NewEngine without a connection name.
        /// </summary>
        private string CnnName(string cnnQName) {
            if (string.IsNullOrEmpty(cnnQName)) return string.Empty;
            if (cnnQName.IndexOf('@') <= 0) return string.Empty;
            return cnnQName.Split('@')[0];
        }

        /// <summary>
        /// For "Cnn@App" this gives "App", and a text with no '@' is taken as the application name
        /// itself. Only the part between the first and second '@' is used.
        /// </summary>
        private string AppName(string cnnQName) {
            if (string.IsNullOrEmpty(cnnQName)) return string.Empty;
            if (cnnQName.IndexOf('@') < 0) return cnnQName;
            return cnnQName.Split('@')[1];
        }

        /// <summary>
        /// 32 hex digits with no dashes.
        /// </summary>
        private string NewGUID() {
            return Guid.NewGuid().ToString().Replace("-","");
        }

        /// <summary>
        /// Último error
        /// </summary>
        public string lastError {
            get {
                return _lastError;
            }
        }

        /// <summary>
        /// Código del último error
        /// </summary>
        public int lastErrorCode{
            get {
                return _lastErrorCode;
            }
        }

        #endregion

        #region Aplicaciones
        /// <summary>
        /// Añade una aplicación al repositorio
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación</param>
        /// <param name="SQLDictionaries">Diccionarios de SQL</param>
        public void AddApplication(string AppName, Dictionary<string, string> SQLDictionaries) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
            // An AppDB that could not be created is reported with code 3, whose entry in
            // Errors_Table is empty.
            if (DBApp == null) setError(3, true);

            // If a row with this name loads, the application already exists and code 4 is raised.
            if (Driver.Manipulation.load(DBApp, "AppName='" + Quote(AppName) + "'", Data.DataModel.loadLevel.Normal)) setError(4, true);                

            // A new entity is taken so the save below inserts rather than updating the row probed
            // above.
            DBApp = (Data.DataModel.AppDB)Driver.GetEntityObject("AppDB");
            DBApp.AppName = AppName;
            

            if (SQLDictionaries != null) {
                foreach (KeyValuePair<string, string> i in SQLDictionaries) {
                    Data.DataModel.DicDB t = (Data.DataModel.DicDB)DBApp.DetalleDic.NewItem();
                    t.DicEngine = i.Key;
                    // Each dictionary value is a file path whose text is stored, keyed by engine;
                    // a missing file throws from File.ReadAllText before anything is saved.
                    t.DicData = File.ReadAllText(i.Value);
                    DBApp.DetalleDic.add(t);
                }
            }

            // setErrAccess is called without raising here, so a failed save only shows up through
            // lastError.
            if (!Driver.Manipulation.save(DBApp)) setErrAccess("No se logró guardar la aplicación '" + AppName + "'");
        }                
        
        /// <summary>
        /// Establece un nuevo diccionario para una aplicación
        /// </summary>
        /// <param name="AppName">Aplicación a la que pertenece el diccionario</param>
        /// <param name="EngineType">Tipo de motor que interpretara el diccionario</param>
        /// <param name="SQLDicFile">Ruta del archivo donde se encuentra el diccionario SQL</param>
        public void SetDictionary(string AppName, string EngineType, string SQLDicFile) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
            if (DBApp == null) setError(7, true);

            templatePar p = new templatePar();
            p.add("App", AppName);
            p.add("Eng", EngineType);

            // An empty file path takes the first query branch. A non-empty path looks up an
            // existing dictionary key: above 0 its text is replaced, and 0 or null inserts a new
            // dictionary linked to the application.
            if (string.IsNullOrEmpty(SQLDicFile)) {
                Driver.Query.execute("sys_F3CF9C9D131D4616AE074CDC378304AA", p);
            } else {
                object scalar = Driver.Query.scalar("sys_0F587645D1EF4701ABE2B767E7EC2166", p);
                int pk = scalar == null ? 0 : Convert.ToInt32(scalar);

                if (pk > 0) {
                    p.clear();                    
                    p.add("DicData", File.ReadAllText(SQLDicFile));
                    p.add("PK", pk);
                    Driver.Query.scalar("sys_4987C7E404CA4D97B00A55A53F5813AE", p);
                } else {
                    // The application is loaded into DBApp so the new dictionary can reference it;
                    // an unknown name raises error 8.
                    if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(AppName) + "'", Data.DataModel.loadLevel.Normal)) setError(8, true);
                    Data.DataModel.DicDB t = (Data.DataModel.DicDB)Driver.GetEntityObject("DicDB");
                    t.DicEngine = EngineType;
                    t.DicData = File.ReadAllText(SQLDicFile);
                    t.DicFkApp = DBApp;
                    if (!Driver.Manipulation.save(t)) {
                        setErrAccess("No se logró guardar el diccionario '" + SQLDicFile + "'");
                    }                    
                }
            }
        }

        /// <summary>
        /// Obtiene un diccionario de una aplicación
        /// </summary>
        /// <param name="AppName">Aplicación a la que pertenece el diccionario</param>
        /// <returns>Diccionario de datos</returns>
        public Dictionary<string, string> DictionariesOf(string AppName) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);                       

            templatePar p = new templatePar();
            p.add("App", AppName);

            DataTable t = Driver.Query.datatable("sys_60E6A953EDF3437BB1D9AAC11474C17C", p);
            
            Dictionary<string, string> D = new Dictionary<string, string>();
            // A null table and an empty table both return an empty dictionary, never null.
            if (t == null) return D;
            if (t.Rows.Count <= 0) return D;

            foreach (DataRow r in t.Rows) {
                // If an engine key repeats, the first row wins and later rows are ignored.
                if (!D.ContainsKey(r[0].ToString())) D.Add(r[0].ToString(), r[1].ToString());
            }
            return D;
        }

        /// <summary>
        /// Elimina una aplicación y todas sus conexiones del repositorio
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación</param>
        public void DelApplication(string AppName) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);                        
            if (DBApp == null) setError(7, true);

            templatePar p = new templatePar();
            p.add("App", AppName);
            // The cast to int expects the scalar to be null or a boxed int; null falls back to 0,
            // which leads to error 8.
            int pk = (int)(Driver.Query.scalar("sys_339D3939CA2D4CF19D0D8139A02D9E81", p) ?? 0);

            if (pk <= 0) setError(8, true);
        
                       
            p.clear();
            p.add("App", pk);

            // The previous exception is cleared so the check after the three deletes only sees
            // errors those statements raised.
            Driver.Access.LastException.Exception = null;
            // The three statements run inside one transaction, and any error they record rolls
            // back all of them.
            Driver.Manipulation.begin();
            Driver.Query.execute("sys_B4602C6EA5A945938B48093DF2FC8F22", p);
            Driver.Query.execute("sys_B8FFF5DFB71C4BE09EFB36A1A5442262", p);
            Driver.Query.execute("sys_48CD75AF67E34CC5A874738DE0E2755B", p);                        

            if (Driver.Access.LastException.Exception != null) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados: " + Driver.Access.LastException.Exception.ToString());
            } else if (!Driver.Manipulation.commit()) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados");
            }
        }

        #endregion

        #region Conexiones
        /// <summary>
        /// Añade una conexión a una aplicación
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación</param>
        /// <param name="CnnName">Nombre de la conexión</param>
        /// <param name="Default">Si la conexión sirve para que una aplicación establezca la conexión por defecto</param>
        /// <param name="EngineType">Tipo de motor de base de datos que uttilizará la conexión</param>
        /// <param name="XmlSettings">Propiedades en formato XML</param>
        /// <param name="ConnectionSQLDictionaryFile">Contenido del archivo de dicionario de consultas</param>
        public void AddConnection(string AppName, string CnnName, bool Default, string EngineType, string XmlSettings, string ConnectionSQLDictionaryFile) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
            if (DBApp == null) setError(7, true);

            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(AppName) + "'", Data.DataModel.loadLevel.Full)) setError(8, true);
                           
            Data.DataModel.CnnDB c = (Data.DataModel.CnnDB)Driver.GetEntityObject("CnnDB");            
            // A connection name must be unique within its application; a duplicate throws before
            // any change is made.
            if (Driver.Manipulation.load(c, "CnnName='" + Quote(CnnName) + "' and Fk_App=" + DBApp.sys_pk, Data.DataModel.loadLevel.Normal)) setError("Ya existe una conexion con el nombre '" + CnnName + "' para la aplicación '" + AppName + "'", true);

            c = (Data.DataModel.CnnDB)Driver.GetEntityObject("CnnDB");
            c.CnnDefault = Default;
            c.CnnName = CnnName;
            c.CnnEngine = EngineType;
            c.CnnSettings = XmlSettings;
            c.Fk_App = DBApp;
            Driver.Manipulation.begin();

            // When the new connection is the default, the query runs in the same transaction as
            // the save, so the application's other connections lose the flag only if the save
            // commits.
            if (Default) {
                templatePar p = new templatePar();
                p.add("App", DBApp.sys_pk);
                Driver.Query.execute("sys_B1B9012AA79B4BBEBDA6627E7148506D", p); 
            }

            if (!Driver.Manipulation.save(c)) {
                Driver.Manipulation.rollback();
                setErrAccess("", true);
            }

            if (!string.IsNullOrEmpty(ConnectionSQLDictionaryFile)) {
                string DataDictionary = File.ReadAllText(ConnectionSQLDictionaryFile);

                Data.DataModel.DicDB d = (Data.DataModel.DicDB)Driver.GetEntityObject("DicDB");
                // The dictionary is tagged with the connection's engine type.
                d.DicEngine = EngineType;
                d.DicData = DataDictionary;
                d.DicFkCnn = c;
                d.DicFkApp = DBApp;

                if (!Driver.Manipulation.save(d)) {
                    Driver.Manipulation.rollback();
                    setErrAccess("", true);
                }
            }

            if (!Driver.Manipulation.commit()) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logro guardar la conexión '" + CnnName + "' de la aplicación '" + AppName + "'");
            }
        }
        
        /// <summary>
        /// Actualiza las propiedades de una conexión
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación</param>
        /// <param name="CnnName">Nombre de la conexión</param>
        /// <param name="XmlSettings">Propiedades en formato XML</param>
        public void UpdateConnection(string AppName, string CnnName, string XmlSettings) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
            if (DBApp == null) setError(7, true);

            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(AppName) + "'", Data.DataModel.loadLevel.Full)) setError(8, true);
                        
            
            Data.DataModel.CnnDB c = (Data.DataModel.CnnDB)Driver.GetEntityObject("CnnDB");
            // Only the XML settings change; the default flag and engine keep their stored values.
            if (!Driver.Manipulation.load(c, "CnnName='" + Quote(CnnName) + "' and Fk_App=" + DBApp.sys_pk, Data.DataModel.loadLevel.Full)) setError("No se pudo encontrar la conexión  '" + CnnName + "' para la aplicación '" + AppName+"'", true); 

            c.CnnSettings = XmlSettings;

            Driver.Manipulation.begin();
            if (!Driver.Manipulation.save(c)) {
                Driver.Manipulation.rollback();
                setErrAccess("Error al actualizar propiedades de la conexión", true);
            }

            if (!Driver.Manipulation.commit()) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logro guardar la conexión '" + CnnName + "' de la aplicación '" + AppName + "'");
            }
        }

        /// <summary>
        /// Elimina una conexión del repositorio
        /// </summary>
        /// <param name="cnnQName">Nombre de la conexión en formato Conexión@Aplicación</param>
        public void DelConnection(string cnnQName) {
            ClearError();

            string App = AppName(cnnQName);
            string Cnn = CnnName(cnnQName);

            if (Driver == null) setError("El driver no se ha inicializado", true);
            if (DBApp == null) setError(7, true);
            
            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(App) + "'", Data.DataModel.loadLevel.Full)) setError(8, true);


            Data.DataModel.CnnDB c = (Data.DataModel.CnnDB)Driver.GetEntityObject("CnnDB");            
            if (!Driver.Manipulation.load(c, "Fk_App=" + DBApp.sys_pk + " and CnnName='" + Quote(Cnn) + "'", Data.DataModel.loadLevel.Full)) setError("La conexión '" + Cnn + "' no existe en la aplicación '" + App + "'", true);

            Driver.Manipulation.begin();

            // Dictionary rows go before the connection inside one transaction; the first failure
            // rolls back everything and stops.
            foreach (Data.DataModel.DicDB i in c.DetalleDic) {
                if (!Driver.Manipulation.delete(i.name, i.sys_pk) || !Driver.Manipulation.remove(i.name, i.sys_pk)) {
                    Driver.Manipulation.rollback();
                    setErrAccess("No se logró eliminar los datos solicitados");
                    return;
                }
            }

            if (!Driver.Manipulation.delete(c.name, c.sys_pk) || !Driver.Manipulation.remove(c.name, c.sys_pk)) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados");
            } else if (!Driver.Manipulation.commit()) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados");
            }
        }

        /// <summary>
        /// Establece una conexión como predeterminada. Toda las conexiones de la misma aplicación pierden esta etiqueta
        /// </summary>
        /// <param name="cnnQName">Nombre de la conexión en formato Conexión@Aplicación</param>
        public void SetAsDefault(string cnnQName) {
            ClearError();

            string App = AppName(cnnQName);
            string Cnn = CnnName(cnnQName);

            if (Driver == null) setError("El driver no se ha inicializado", true);
            if (DBApp == null) setError(7, true);

            // This load uses the default level and throws with code 8 if the application is not
            // found.
            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(App) + "'")) setError(8, true);


            Data.DataModel.CnnDB c = (Data.DataModel.CnnDB)Driver.GetEntityObject("CnnDB");
            if (!Driver.Manipulation.load(c, "Fk_App=" + DBApp.sys_pk + " and CnnName='" + Quote(Cnn) + "'", Data.DataModel.loadLevel.Normal)) setError("La conexión '" + Cnn + "' no existe en la aplicación" + App + "'", true);

            templatePar p = new templatePar();
            p.add("App", DBApp.sys_pk);
            // Clears the default flag for the application before this connection is marked and
            // saved, in one transaction, so a failed save rolls back and keeps the old default.
            Driver.Manipulation.begin();
            Driver.Query.execute("sys_B1B9012AA79B4BBEBDA6627E7148506D", p);
            
            c.CnnDefault = true;

            if (!Driver.Manipulation.save(c) || !Driver.Manipulation.commit()) {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró establecer como predeterminada la conexión '" + Cnn + "' de la aplicación '" + App + "'");
            }
        }
        #endregion

        #region Consultas

        /// <summary>
        /// Obtiene la lista de aplicaciones manejadas por el conjunto
        /// </summary>        
        /// <returns>Listado de aplicaciones</returns>
        public IList<string> Applications() {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
            
            List<string> L = new List<string>();
            IDataReader D = Driver.Query.rowset("sys_5952B004B36542578302C52C03CD5159", null);

            // The reader is closed only after all rows are read; an exception raised while reading
            // leaves it open.
            if (D != null) while (D.Read())L.Add(D[0].ToString());            
            if (D != null) D.Close();
            return L;
        }

        /// <summary>
        /// Obtiene un list con los alias de las conexiones remotas
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación</param>
        /// <returns>Listado de conexiones</returns>
        public IList<string> Connections(string AppName) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);

            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(AppName) + "'", Data.DataModel.loadLevel.Normal)) setError(8, true);
                       
            templatePar p = new templatePar();
            p.add("App", DBApp.sys_pk);
            IDataReader D = Driver.Query.rowset("sys_E6C3F266745E4AC08326115120DD905D", p);

            List<string> L = new List<string>();

            if (D != null) {
                while (D.Read())L.Add(D[0].ToString());
                D.Close();
            }
            return L;
        }

        /// <summary>
        /// Lista los nombre de los motores disponibles
        /// </summary>
        /// <returns></returns>
        public IList<string> EngineTypes() {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);

            List<string> L = new List<string>();
            IDataReader D = Driver.Query.rowset("sys_A85387CE9D4349FE9CBA3EA4025EA2B0", null);

            if (D != null) while (D.Read()) L.Add(D[0].ToString());
            if (D != null) D.Close();
            return L;
        }

        /// <summary>
        /// Obtiene el nombre de la conexión por defecto
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación</param>
        /// <returns>Nombre de la conexión por defecto</returns>
        public string GetDefaultConnectionName(string AppName) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
            
            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(AppName) + "'", Data.DataModel.loadLevel.Normal)) setError(8, true);

            templatePar p = new templatePar();
            p.add("App", DBApp.sys_pk);
            return (Driver.Query.scalar("sys_CBE8522E9EEE43CB910491A3D4084A76", p) ?? "").ToString();
        }

        /// <summary>
        /// ¿Existe la conexión?
        /// </summary>
        /// <param name="cnnQName">Nombre de la conexión en formato Conexión@Aplicación</param>
        /// <returns>True si la conexión se encuentra en repositorio; False si no está</returns>
        public bool Exist(string cnnQName) {
            ClearError();
            if (Driver == null) setError("El driver no se ha inicializado", true);
                        
            string App = AppName(cnnQName);
            string Cnn = CnnName(cnnQName);

            templatePar p = new templatePar();
            p.add("App", App);
            p.add("Cnn", Cnn);            
            // The scalar's text must parse as a boolean; a missing value counts as false.
            return bool.Parse((Driver.Query.scalar("sys_AACD067E0C1C46F48E23AA42A175B162", p) ?? "false").ToString());
        }


        #endregion

        /// <summary>
        /// Nuevo Engine
        /// </summary>
        /// <param name="cnnQName">Configuración de la conexión</param>
        /// <returns>Nueva instancia de Engine</returns>
        public templateEngine NewEngine(string cnnQName) {
            ClearError();
            
            string App = AppName(cnnQName);
            string Cnn = CnnName(cnnQName);

            if (Driver == null) setError("El driver no se ha inicializado", true);
            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(App) + "'", Data.DataModel.loadLevel.Normal)) setError(8, true);
            DataTable D = null;
            templatePar p = new templatePar();
            string ConnectionString="";
            string EngineType = "";            
            string Properties = "";

            p.add("App", App);
            p.add("Cnn", Cnn);
            
            /*Busca la conexión por su nombre*/
            if(!string.IsNullOrEmpty(Cnn)){
                D = Driver.Query.datatable("sys_5DC54612A3FD47C7969B282F530A8002", p);
                if (D != null) {
                    if (D.Rows.Count > 0) {
                        EngineType = D.Rows[0][0].ToString();
                        Properties = D.Rows[0][1].ToString();
                    }
                }
            }

            /*De igual forma intenta obtener una cadena de conexión opcional para el motor de la conexión localizada*/
            object tmpConnectionString = Driver.Query.scalar("sys_EBA750FEDBB443819CC7A351D4530B92", p);
            ConnectionString = tmpConnectionString == null ? "" : tmpConnectionString.ToString();
            /*Si no hay una cadena opcional intenta obtener la cadena por defecto*/
            if (string.IsNullOrEmpty(ConnectionString)) {
                tmpConnectionString = Driver.Query.scalar("sys_0B146A61358047068B5F3D5E7D2D8454", p);
                ConnectionString = tmpConnectionString == null ? "" : tmpConnectionString.ToString();
            }
            // Properties must be found before an engine is created; this is the check that catches
            // an unknown connection.
            if(string.IsNullOrEmpty(Properties))setError("No se pudo obtener una referencia a las conexiones", true); 

            object[] args = {ConnectionString};
            // ConnectionString is passed as the only constructor argument to the Engine
            // implementation registered for EngineType.
            templateEngine e = (templateEngine)Adapters.AdaptersManager.ImplementationOf(EngineType, "talnoza.Data.DataAccess.Engine", args);
            if (e == null) setError(15, true);
            // Stored properties are Base64 and are decoded by AdaptersManager before
            // SetProperties.
            Properties = Adapters.AdaptersManager.DecryptBase64(Properties);
            e.SetProperties(Properties);            
            tmpEngine = EngineType;
            return e;
        }

        /// <summary>
        /// Obtiene la interfaz que permitirá comunicarse con la fuente de datos y realizar operaciones
        /// </summary>
        /// <param name="cnnQName">Nombre de la conexión en formato Conexión@Aplicación</param>
        /// <returns>Interfaz de acceso a fuente de datos</returns>
        public templateAccess NewAccess(string cnnQName) {
            return NewAccess(cnnQName, false);
        }

        /// <summary>
        /// Obtiene la interfaz que permitirá comunicarse con la fuente de datos y realizar operaciones
        /// </summary>
        /// <param name="cnnQName">Nombre de la conexión en formato Conexión@Aplicación</param>
        /// <param name="Closed">Permite obtener el acceso pero sin abrir la conexión</param>
        /// <returns>Interfaz de acceso a fuente de datos</returns>
        public templateAccess NewAccess(string cnnQName, bool Closed) {
            ClearError();
            
            string App = AppName(cnnQName);
            string Cnn = CnnName(cnnQName);

            if (Driver == null) setError("El driver no se ha inicializado", true);            
            if (!Driver.Manipulation.load(DBApp, "AppName='" + Quote(App) + "'", Data.DataModel.loadLevel.Normal)) setError(8, true);
            tmpEngine = "";
            // NewEngine sets tmpEngine, so it must run before the Access lookup below.
            templateEngine e = NewEngine(cnnQName);
            templateAccess ac = (templateAccess)Adapters.AdaptersManager.ImplementationOf(tmpEngine, "talnoza.Data.DataAccess.Access", null);
            
            if (e == null) setError(15, true);
            if (ac == null) setError(15, true);
            // With Closed set, the access is returned without connecting.
            if (!Closed) ac.connect(e);
            return ac;
        }
    }
}
