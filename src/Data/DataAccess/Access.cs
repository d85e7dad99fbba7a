using System;
using System.Collections.Generic;
using System.Data.Common;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataAccess
{
	/// <summary>
	/// Última excepción registrada por la capa de acceso a datos
	/// </summary>
	public class ExceptionInfo
	{
		public Exception Exception { get; set; }
	}

	/// <summary>
	/// Acceso a una fuente de datos. Cada adaptador lo implementa para su motor; Query, Manipulation
	/// y Definition trabajan con ADO.NET común sobre su conexión y su transacción.
	/// </summary>
	public abstract class Access
	{
		public Engine Engine { get; protected set; }
		public ExceptionInfo LastException { get; } = new ExceptionInfo();

		protected internal DbConnection Connection;
		protected internal DbTransaction Transaction;

		/// <summary>
		/// Abre la conexión con las propiedades del motor
		/// </summary>
		public abstract void connect(Engine engine);

		/// <summary>
		/// Selecciona la base de datos (esquema) de trabajo; un nombre vacío conserva la actual
		/// </summary>
		public abstract void setDB(string name);

		/// <summary>
		/// Tipo de columna del motor para un campo
		/// </summary>
		protected internal abstract string columnType(fieldTypes type);

		/// <summary>
		/// Definición de la columna sys_pk, llave que el motor numera
		/// </summary>
		protected internal abstract string keyColumn { get; }

		/// <summary>
		/// Inserción que devuelve el sys_pk de la nueva fila
		/// </summary>
		protected internal abstract string insertCommand(string table, string columns, string values);

		/// <summary>
		/// Consulta de los nombres de columna de la tabla @Table en la base de datos actual
		/// </summary>
		protected internal abstract string columnsQuery { get; }

		public Manipulation getDataManipulation()
		{
			return new Manipulation(this);
		}

		public Query getDataQuery()
		{
			return new Query(this);
		}

		public Definition getDataDefinition()
		{
			return new Definition(this);
		}

		/// <summary>
		/// Comando dentro de la transacción en curso, con los parámetros (@Nombre) dados
		/// </summary>
		protected internal DbCommand command(string sql, Parameters p)
		{
			DbCommand cmd = Connection.CreateCommand();
			cmd.CommandText = sql;
			cmd.Transaction = Transaction;

			if(p != null)
			{
				foreach(KeyValuePair<string, object> v in p.Values)
				{
					DbParameter par = cmd.CreateParameter();
					par.ParameterName = v.Key;
					par.Value = v.Value ?? DBNull.Value;
					cmd.Parameters.Add(par);
				}
			}
			return cmd;
		}

		/// <summary>
		/// Filas de una consulta, con sus columnas por nombre sin distinguir mayúsculas
		/// </summary>
		internal List<Dictionary<string, object>> rows(string sql, Parameters p)
		{
			List<Dictionary<string, object>> L = new List<Dictionary<string, object>>();

			using(DbCommand cmd = command(sql, p))
			using(DbDataReader r = cmd.ExecuteReader())
			{
				while(r.Read())
				{
					Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
					for(int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
					L.Add(row);
				}
			}
			return L;
		}
	}

	/// <summary>
	/// Parámetros con nombre de una consulta; en el SQL se escriben @Nombre
	/// </summary>
	public class Parameters
	{
		internal Dictionary<string, object> Values = new Dictionary<string, object>();

		public void add(string name, object value)
		{
			Values[name] = value;
		}

		public void clear()
		{
			Values.Clear();
		}
	}
}
