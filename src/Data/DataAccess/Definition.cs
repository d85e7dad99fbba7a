using System;
using System.Collections.Generic;
using System.Data.Common;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataAccess
{
	/// <summary>
	/// Crea bases de datos (esquemas) y tablas. Un fallo queda en Access.LastException y se
	/// responde con false. Con logCommands se guardan en Commands los comandos ejecutados.
	/// </summary>
	public class Definition
	{
		private Access Ac;

		public Definition(Access access)
		{
			Ac = access;
		}

		public bool logCommands { get; set; }
		public List<string> Commands { get; } = new List<string>();

		private bool run(string sql, Parameters p = null)
		{
			try{
				using(DbCommand cmd = Ac.command(sql, p)) cmd.ExecuteNonQuery();
				if(logCommands) Commands.Add(sql);
				return true;
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return false;
			}
		}

		private List<string> columns(string table)
		{
			Parameters p = new Parameters();
			p.add("Table", table);

			List<string> L = new List<string>();
			foreach(Dictionary<string, object> row in Ac.rows(Ac.columnsQuery, p)) L.Add(row["column_name"].ToString().ToLower());
			return L;
		}

		public bool tableExist(string table)
		{
			try{
				return columns(table).Count > 0;
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return false;
			}
		}

		/// <summary>
		/// Tabla con solo su llave sys_pk
		/// </summary>
		public bool createTable(string table)
		{
			return run("create table " + table + " (" + Ac.keyColumn + ")");
		}

		/// <summary>
		/// Crea la tabla si aún no existe
		/// </summary>
		public bool update_table(string table)
		{
			return tableExist(table) || createTable(table);
		}

		/// <summary>
		/// Añade una columna por cada campo (IField) que la tabla aún no tiene
		/// </summary>
		public bool addFields(string table, List<object> fields)
		{
			List<string> existing;
			try{
				existing = columns(table);
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return false;
			}

			foreach(IField f in fields)
			{
				if(existing.Contains(f.name.ToLower())) continue;
				if(!run("alter table " + table + " add column " + f.name + " " + Ac.columnType(f.type))) return false;
			}
			return true;
		}

		public bool createDatabase(string name)
		{
			return run("create schema " + name);
		}

		/// <summary>
		/// Tabla con el nombre del tipo de la enumeración y una fila (sys_pk, name) por cada valor
		/// </summary>
		public bool createEnumTable(Enum E)
		{
			Type type = E.GetType();
			if(!run("create table " + type.Name + " (sys_pk integer primary key, name " + Ac.columnType(fieldTypes.text) + ")")) return false;

			Parameters p = new Parameters();
			foreach(object v in Enum.GetValues(type))
			{
				p.clear();
				p.add("PK", Convert.ToInt32(v));
				p.add("Name", v.ToString());
				if(!run("insert into " + type.Name + " (sys_pk, name) values (@PK, @Name)", p)) return false;
			}
			return true;
		}
	}
}
