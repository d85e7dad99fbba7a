using System;
using System.Collections.Generic;
using System.Data.Common;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataAccess
{
	/// <summary>
	/// Transacciones y lectura o escritura de entidades. Un fallo queda en Access.LastException y
	/// se responde con false.
	/// </summary>
	public class Manipulation
	{
		private Access Ac;

		public Manipulation(Access access)
		{
			Ac = access;
		}

		private bool fail(Exception e)
		{
			Ac.LastException.Exception = e;
			return false;
		}

		public bool begin()
		{
			try{
				Ac.Transaction = Ac.Connection.BeginTransaction();
				return true;
			}catch(Exception e){
				return fail(e);
			}
		}

		public bool commit()
		{
			try{
				Ac.Transaction.Commit();
				Ac.Transaction = null;
				return true;
			}catch(Exception e){
				return fail(e);
			}
		}

		public bool rollback()
		{
			try{
				Ac.Transaction.Rollback();
				Ac.Transaction = null;
				return true;
			}catch(Exception e){
				return fail(e);
			}
		}

		/// <summary>
		/// Llena la entidad con la primera fila de su tabla que cumple la condición; un campo llave
		/// da una entidad que lleva ese sys_pk. En Full también llena las listas de detalle.
		/// </summary>
		/// <returns>False si ninguna fila la cumple</returns>
		public bool load(Entity entity, string where, loadLevel level = loadLevel.Normal)
		{
			try{
				List<Dictionary<string, object>> rows = Ac.rows("select * from " + entity.table + " where " + where, null);
				if(rows.Count == 0) return false;

				fill(entity, rows[0]);
				if(level == loadLevel.Full)
				{
					foreach(IField f in entity)
					{
						if(f.type == fieldTypes.vlist) loadItems((vlist)f);
					}
				}
				return true;
			}catch(Exception e){
				return fail(e);
			}
		}

		private void fill(Entity entity, Dictionary<string, object> row)
		{
			entity.sys_pk = Convert.ToInt32(row["sys_pk"]);

			foreach(IField f in entity)
			{
				Field fd = f as Field;
				if(fd == null) continue;

				object v = row[fd.name];
				if(fd.type == fieldTypes.entity && v != null)
				{
					Entity key = (Entity)entity.NewObjectbyType(fd.entity);
					key.sys_pk = Convert.ToInt32(v);
					v = key;
				}
				fd.value = v;
			}
		}

		private void loadItems(vlist list)
		{
			list.clear();
			string table = ((Entity)list.NewItem()).table;

			Parameters p = new Parameters();
			p.add("Owner", list.owner.sys_pk);

			foreach(Dictionary<string, object> row in Ac.rows("select * from " + table + " where " + list.key + " = @Owner order by sys_pk", p))
			{
				Entity item = (Entity)list.NewItem();
				fill(item, row);
				list.add(item);
			}
		}

		/// <summary>
		/// Inserta la entidad (y toma su nuevo sys_pk) o la actualiza si ya lo tiene; luego guarda
		/// los elementos de sus listas de detalle con su llave apuntando a ella.
		/// </summary>
		public bool save(Entity entity)
		{
			try{
				store(entity);
				return true;
			}catch(Exception e){
				return fail(e);
			}
		}

		private void store(Entity entity)
		{
			Parameters p = new Parameters();
			List<string> names = new List<string>();

			foreach(IField f in entity)
			{
				Field fd = f as Field;
				if(fd == null) continue;

				names.Add(fd.name);
				p.add(fd.name, fd.value is Entity ? ((Entity)fd.value).sys_pk : fd.value);
			}

			if(entity.sys_pk > 0)
			{
				p.add("sys_pk", entity.sys_pk);
				using(DbCommand cmd = Ac.command("update " + entity.table + " set " + string.Join(", ", names.ConvertAll(n => n + " = @" + n)) + " where sys_pk = @sys_pk", p))
					cmd.ExecuteNonQuery();
			}else{
				using(DbCommand cmd = Ac.command(Ac.insertCommand(entity.table, string.Join(", ", names), "@" + string.Join(", @", names)), p))
					entity.sys_pk = Convert.ToInt32(cmd.ExecuteScalar());
			}

			foreach(IField f in entity)
			{
				vlist list = f as vlist;
				if(list == null) continue;

				foreach(Entity item in list)
				{
					item.field(list.key).value = entity;
					store(item);
				}
			}
		}

		/// <summary>
		/// Borra la fila de esa llave en la tabla de la entidad
		/// </summary>
		public bool delete(string name, int pk)
		{
			try{
				Parameters p = new Parameters();
				p.add("PK", pk);
				using(DbCommand cmd = Ac.command("delete from " + name + " where sys_pk = @PK", p)) cmd.ExecuteNonQuery();
				return true;
			}catch(Exception e){
				return fail(e);
			}
		}

		/// <summary>
		/// True cuando ya no queda ninguna fila con esa llave
		/// </summary>
		public bool remove(string name, int pk)
		{
			try{
				Parameters p = new Parameters();
				p.add("PK", pk);
				using(DbCommand cmd = Ac.command("select count(*) from " + name + " where sys_pk = @PK", p))
					return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
			}catch(Exception e){
				return fail(e);
			}
		}
	}
}
