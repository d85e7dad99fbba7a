using System;
using System.Collections;
using System.Collections.Generic;

namespace talnoza.Data.DataModel
{
	/// <summary>
	/// Tipos de campo; entity guarda la llave de otra entidad y vlist es una lista de detalle, sin columna
	/// </summary>
	public enum fieldTypes { text, boolean, entity, vlist }

	/// <summary>
	/// Normal llena los campos; Full también las listas de detalle
	/// </summary>
	public enum loadLevel { Normal, Full }

	/// <summary>
	/// Crea una entidad por su nombre
	/// </summary>
	public delegate object NewObjectByType(string EntityName);

	/// <summary>
	/// Fábrica de entidades por su nombre
	/// </summary>
	public delegate object EntityFactory(string EntityName);

	public interface IField
	{
		string name { get; }
		fieldTypes type { get; }
	}

	public interface IDataAccessDriver
	{
		object GetEntityObject(string EntityName);
	}

	public interface IStructInfo
	{
		bool CreateEnum(Enum E);
		Dictionary<string, EntityInfo> getEntitiesInfo();
		bool CreateDatabase(string name);
		bool CreateAllTables();
		bool CreateTable(Entity E);
		bool CreateTable(string EntityName);
		bool UpdateTable(Entity E);
		bool UpdateTable(string EntityName);
		bool logCommands { get; set; }
		List<string> Commands();
	}

	public class EntityInfo
	{
		public string name;
		public string table;

		public EntityInfo(string name, string table)
		{
			this.name = name;
			this.table = table;
		}
	}

	/// <summary>
	/// Campo con valor; el de tipo entity apunta a la entidad de nombre 'entity'
	/// </summary>
	public class Field : IField
	{
		public Field(string name, fieldTypes type, string entity = null)
		{
			this.name = name;
			this.type = type;
			this.entity = entity;
		}

		public string name { get; private set; }
		public fieldTypes type { get; private set; }
		public string entity { get; private set; }
		public object value { get; set; }
	}

	/// <summary>
	/// Lista de detalle: entidades 'entity' cuyo campo 'key' apunta al dueño
	/// </summary>
	public class vlist : IField, IEnumerable
	{
		private List<Entity> Items = new List<Entity>();

		public vlist(Entity owner, string name, string entity, string key)
		{
			this.owner = owner;
			this.name = name;
			this.entity = entity;
			this.key = key;
		}

		public string name { get; private set; }
		public fieldTypes type { get { return fieldTypes.vlist; } }
		public Entity owner { get; private set; }
		public string entity { get; private set; }
		public string key { get; private set; }

		public object NewItem()
		{
			return owner.NewObjectbyType(entity);
		}

		public void add(object item)
		{
			Items.Add((Entity)item);
		}

		internal void clear()
		{
			Items.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			return Items.GetEnumerator();
		}
	}

	/// <summary>
	/// Entidad guardada en una tabla con llave sys_pk; se recorre campo por campo
	/// </summary>
	public abstract class Entity : IEnumerable
	{
		private List<IField> Fields = new List<IField>();

		protected Entity(string name, string table)
		{
			this.name = name;
			this.table = table;
		}

		public string name { get; private set; }
		public string table { get; private set; }
		public int sys_pk { get; set; }
		public NewObjectByType NewObjectbyType { get; set; }

		protected T define<T>(T field) where T : IField
		{
			Fields.Add(field);
			return field;
		}

		internal Field field(string name)
		{
			return (Field)Fields.Find(f => f.name == name);
		}

		protected object this[string name] {
			get { return field(name).value; }
			set { field(name).value = value; }
		}

		public IEnumerator GetEnumerator()
		{
			return Fields.GetEnumerator();
		}
	}
}
