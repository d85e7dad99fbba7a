using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace talnoza.Data.DataAccess
{
	/// <summary>
	/// Motor de base de datos: sus propiedades de conexión y su diccionario de consultas.
	/// Cada adaptador lo implementa para su motor.
	/// </summary>
	public abstract class Engine
	{
		/// <param name="dictionary">Ruta de un archivo de diccionario SQL o su texto XML; vacío para ninguno</param>
		protected Engine(string dictionary)
		{
			SQLdictionary = new QueryDictionary();

			if(string.IsNullOrWhiteSpace(dictionary)) return;
			if(dictionary.TrimStart().StartsWith("<"))
				SQLdictionary.add(XDocument.Parse(dictionary));
			else
				SQLdictionary.sqlAddDictionary(dictionary);
		}

		public abstract string Name { get; }

		/// <summary>
		/// Base de datos (esquema) que nombran las propiedades
		/// </summary>
		public string DefaultSchema { get; protected set; }

		public QueryDictionary SQLdictionary { get; private set; }

		/// <summary>
		/// Toma las propiedades de conexión del XML de configuración
		/// </summary>
		public abstract void SetProperties(string xml);
	}

	/// <summary>
	/// Diccionario de consultas SQL por nombre: &lt;dictionary&gt;&lt;query name="..."&gt;SQL&lt;/query&gt;...&lt;/dictionary&gt;
	/// </summary>
	public class QueryDictionary
	{
		private Dictionary<string, string> Queries = new Dictionary<string, string>();

		public int count {
			get {
				return Queries.Count;
			}
		}

		/// <summary>
		/// Añade las consultas del archivo; una consulta con el mismo nombre se reemplaza
		/// </summary>
		public void sqlAddDictionary(string file)
		{
			add(XDocument.Load(file));
		}

		internal void add(XDocument dictionary)
		{
			foreach(XElement q in dictionary.Root.Elements("query")) Queries[(string)q.Attribute("name")] = q.Value;
		}

		public string this[string name] {
			get {
				string sql;
				if(!Queries.TryGetValue(name, out sql)) throw new Exception("La consulta '" + name + "' no se encuentra en el diccionario");
				return sql;
			}
		}
	}
}
