using System;
using System.Data;
using System.Data.Common;

namespace talnoza.Data.DataAccess
{
	/// <summary>
	/// Ejecuta las consultas del diccionario del motor. Un fallo queda en Access.LastException y
	/// se responde con false o null.
	/// </summary>
	public class Query
	{
		private Access Ac;

		public Query(Access access)
		{
			Ac = access;
		}

		private DbCommand command(string name, Parameters p)
		{
			return Ac.command(Ac.Engine.SQLdictionary[name], p);
		}

		public bool execute(string name, Parameters p = null)
		{
			try{
				using(DbCommand cmd = command(name, p)) cmd.ExecuteNonQuery();
				return true;
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return false;
			}
		}

		/// <summary>
		/// Primera columna de la primera fila; null si no hay fila o el valor es nulo
		/// </summary>
		public object scalar(string name, Parameters p = null)
		{
			try{
				using(DbCommand cmd = command(name, p))
				{
					object v = cmd.ExecuteScalar();
					return v == DBNull.Value ? null : v;
				}
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return null;
			}
		}

		public DataTable datatable(string name, Parameters p = null)
		{
			try{
				using(DbCommand cmd = command(name, p))
				using(DbDataReader r = cmd.ExecuteReader())
				{
					DataTable t = new DataTable();
					t.Load(r);
					return t;
				}
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return null;
			}
		}

		/// <summary>
		/// Lector abierto; quien lo pide lo cierra
		/// </summary>
		public IDataReader rowset(string name, Parameters p = null)
		{
			try{
				return command(name, p).ExecuteReader();
			}catch(Exception e){
				Ac.LastException.Exception = e;
				return null;
			}
		}
	}
}
