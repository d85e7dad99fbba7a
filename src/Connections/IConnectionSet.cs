/*
 * This is the contract shared by the local-file set and the database set. It keeps applications
 * with one SQL dictionary per engine type, keeps connections named "connection@application", and
 * builds Engine or Access objects for them.
 */
using System.Collections.Generic;
using talnoza.Data.DataAccess;

namespace talnoza.Connections
{
	/// <summary>
	/// Conjunto de conexiones que entrega Manager.Storage
	/// </summary>
	public enum eConnecction { Local, DataBase }

	/// <summary>
	/// Conjunto de conexiones: el archivo local (localConnectionSet) o la base de datos (ConnectionSetDB)
	/// </summary>
	public interface IConnectionSet
	{
		string lastError { get; }
		int lastErrorCode { get; }

		void AddApplication(string AppName, Dictionary<string, string> SQLDictionaries);
		void DelApplication(string AppName);
		void SetDictionary(string AppName, string EngineType, string SQLDicFile);
		Dictionary<string, string> DictionariesOf(string AppName);

		void AddConnection(string AppName, string CnnName, bool Default, string EngineType, string XmlSettings, string ConnectionSQLDictionaryFile);
		void UpdateConnection(string AppName, string CnnName, string XmlSettings);
		void DelConnection(string cnnQName);
		void SetAsDefault(string cnnQName);

		IList<string> Applications();
		IList<string> Connections(string AppName);
		IList<string> EngineTypes();
		string GetDefaultConnectionName(string AppName);
		bool Exist(string cnnQName);

		Engine NewEngine(string cnnQName);
		/// <summary>
		/// The tests also pass just the application name, as in "Ventas", to reach its default
		/// connection.
		/// </summary>
		Access NewAccess(string cnnQName);
		/// <summary>
		/// With Closed true the Access is returned unconnected; its Engine stays null until connect
		/// is called.
		/// </summary>
		Access NewAccess(string cnnQName, bool Closed);
	}
}
