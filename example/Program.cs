/*
 * Registers the PostgreSQL adapter in adapters.xml, writes a local connection file with a
 * repository connection, and builds the repository structure in a new schema. It then adds a
 * 'Ventas' application with its own dictionary and runs a named query through NewAccess. Each
 * connection value comes from its argument if one is given, then from its PG environment variable,
 * then from a local default. At the end it lists the applications and connections of the database
 * repository and of the local file. The process returns 0 on success, or prints the exception's
 * message and returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using talnoza.Connections;
using talnoza.Connections.Adapters;

// Ejemplo: dotnet run --project example -- [host] [puerto] [usuario] [contraseña] [base de datos]
// Sin argumentos toma PGHOST, PGPORT, PGUSER, PGPASSWORD y PGDATABASE, o el servidor local.
string Arg(int i, string env, string value) => args.Length > i ? args[i] : Environment.GetEnvironmentVariable(env) ?? value;
string host = Arg(0, "PGHOST", "localhost"), port = Arg(1, "PGPORT", "5432"), user = Arg(2, "PGUSER", "talnoza"),
	password = Arg(3, "PGPASSWORD", "talnoza"), database = Arg(4, "PGDATABASE", "talnoza");
// The timestamp, at one-second resolution, gives each run its own schema and its own temporary
// folder, so a rerun doesn't meet the tables of an earlier one.
string schema = "ejemplo" + DateTime.Now.ToString("yyyyMMddHHmmss");

// The XML is only Base64-encoded, the form that AdaptersManager.DecryptBase64 turns back into
// text. An empty s writes an empty <schema>, which PostgreSQLEngine treats as no schema.
string Settings(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
	"<settings><host>" + host + "</host><port>" + port + "</port><user>" + user + "</user><password>" + password
	+ "</password><database>" + database + "</database><schema>" + s + "</schema></settings>"));

void List(string title, IConnectionSet set)
{
	Console.WriteLine(title);
	foreach(string app in set.Applications()) Console.WriteLine("  " + app + ": " + string.Join(", ", set.Connections(app)));
}

try{
	Console.WriteLine("1. Registrando el adaptador PostgreSQL en " + Path.Combine(Paths.Schemas, "adapters.xml"));
	Directory.CreateDirectory(Paths.Schemas);
	using(StreamWriter w = new StreamWriter(Path.Combine(Paths.Schemas, "adapters.xml")))
		new XmlSerializer(typeof(List<AdapterInf>)).Serialize(w, new List<AdapterInf> { new AdapterInf {
			// File points at the adapter assembly beside the example's binaries; AdaptersManager
			// loads it and creates its first exported non-abstract type that derives from the
			// requested base type.
			File = Path.Combine(AppContext.BaseDirectory, "talnoza.PostgreSQL.dll"), EngineType = "PostgreSQL", Title = "PostgreSQL", Version = "1.0" } });

	string dir = Path.Combine(Path.GetTempPath(), schema);
	CnnRepo.FileName = Path.Combine(dir, "connections.xml");
	Console.WriteLine("2. Archivo local de conexiones " + CnnRepo.FileName + ": aplicación 'Repositorio', conexión 'repo'");
	Manager.Storage.AddApplication("Repositorio", new Dictionary<string, string> {
		{ "PostgreSQL", Path.Combine(AppContext.BaseDirectory, "PostgreSQL.xml") } });
	Manager.Storage.AddConnection("Repositorio", "repo", true, "PostgreSQL", Settings(schema), null);

	Console.WriteLine("3. Repositorio en la base de datos, esquema '" + schema + "'");
	// The value is a qualified name, "connection@application", naming the connection added in step
	// 2; step 6 later lists Manager.Storage as the repository held in the database.
	Manager.QNameStorage = "repo@Repositorio";
	Manager.CreateStructDataBaseConnecction(true, false, schema);

	Console.WriteLine("4. Aplicación 'Ventas' con la conexión 'principal' y su diccionario");
	File.WriteAllText(Path.Combine(dir, "ventas.xml"),
		"<dictionary><query name=\"saludo\">select @Texto || ', ' || current_user || ' en ' || current_database()</query></dictionary>");
	Manager.Storage.AddApplication("Ventas", null);
	// Settings("") carries no schema, so this connection works in the server's default search path
	// rather than in the repository schema.
	Manager.Storage.AddConnection("Ventas", "principal", true, "PostgreSQL", Settings(""), Path.Combine(dir, "ventas.xml"));

	Console.WriteLine("5. Manager.Storage.NewAccess(\"principal@Ventas\") y la consulta 'saludo':");
	talnoza.Data.DataAccess.Access ac = Manager.Storage.NewAccess("principal@Ventas");
	talnoza.Data.DataAccess.Parameters p = new talnoza.Data.DataAccess.Parameters();
	p.add("Texto", "Hola");
	// On failure scalar returns null and keeps the exception, so the line prints the error message
	// in place of a result.
	Console.WriteLine("  " + (ac.getDataQuery().scalar("saludo", p) ?? ac.LastException.Exception?.Message));

	List("6. Repositorio en la base de datos:", Manager.Storage);
	// Reopens the file from step 2 as its own set, so the output shows it next to the repository
	// read through Manager.Storage.
	List("   Archivo local:", Manager.initLocalISet(CnnRepo.FileName));
	return 0;
}catch(Exception e){
	Console.WriteLine("Error: " + e.Message);
	return 1;
}
