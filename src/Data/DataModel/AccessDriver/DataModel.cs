/*
 * Implements a data access driver for three entities, AppDB, CnnDB and DicDB, on top of an Access.
 * Initialize takes the manipulation, query and definition objects from the access and registers
 * the entities in a new StructInfo. StructInfo creates entity instances by name and gives each a
 * callback into the driver, so an entity can create related entities. Table creation and updates
 * go through the access's Definition. The parameterless constructor leaves everything null until
 * Initialize is called.
 */
using talnoza.Data.DataAccess;
using System;
using System.Collections.Generic;

namespace talnoza.Data.DataModel.AccessDriver
{
	public class Driver : IDataAccessDriver {

		public EntityFactory Factory { get; set; }

		private Access objAccess = null;
		private Manipulation objManipulation = null;
		private Query objQuery = null;
		private StructInfo objStruct = null;
		
		public Driver()
		{
			
		}
		
		public Driver(Access access)
		{
			Initialize(access);
		}

		/// <summary>
		/// Each call replaces the StructInfo, so registering the entities again adds no duplicate
		/// keys. A null access leaves manipulation, query and definition null.
		/// </summary>
		public void Initialize(Access access)
		{
			objStruct = new StructInfo(this);

			objManipulation = access != null ? access.getDataManipulation(): null;
			objQuery = access != null ? access.getDataQuery(): null;
			objStruct.Definition = access != null ? access.getDataDefinition(): null;

			objAccess = access;

			this.objStruct.EntitiesInfo.Add("AppDB", new EntityInfo("AppDB", "AppDB"));  
			this.objStruct.EntitiesInfo.Add("CnnDB", new EntityInfo("CnnDB", "CnnDB"));  
			this.objStruct.EntitiesInfo.Add("DicDB", new EntityInfo("DicDB", "DicDB"));  
		}

		public Access Access { get { return objAccess; } }
		public Manipulation Manipulation { get { return objManipulation; } }
		public Query Query { get { return objQuery; } }
		public IStructInfo Struct { get { return objStruct; } }

		public object GetEntityObject(string EntityName)
		{
			return this.objStruct.GetEntityObject(EntityName);
		}
	}

	public class StructInfo : IStructInfo{

		public Dictionary<string, EntityInfo> EntitiesInfo = new Dictionary<string, EntityInfo>();
		public Definition Definition = null;
		
		private IDataAccessDriver Drv = null;
			
		public StructInfo(IDataAccessDriver drv)
		{
			Drv = drv;
		}

		public bool CreateEnum(Enum E)
		{
			return Definition.createEnumTable(E);
		}
		
		public Dictionary<string, EntityInfo> getEntitiesInfo()
		{
			return EntitiesInfo;
		}
		
		public bool CreateDatabase(string name)
		{
			return Definition.createDatabase(name);
		}
		
		/// <summary>
		/// Stops at the first failure, and tables created before it remain.
		/// </summary>
		public bool CreateAllTables()
		{
			foreach(KeyValuePair<string, EntityInfo> e in EntitiesInfo)
			{
				if(!CreateTable(e.Value.name)) return false;
			}
			return true;
		}
		
		/// <summary>
		/// Fields of type vlist get no column. The table is created first and its fields are added
		/// afterward, so a failed table creation adds nothing.
		/// </summary>
		public bool CreateTable(Entity E)
		{
			List<object> F = new List<object>();
			
			foreach(IField ff in E)
			{
				if(ff.type != fieldTypes.vlist) F.Add(ff);
			}
			
			if(!this.Definition.createTable(E.table)) return false;
			return this.Definition.addFields(E.table, F);
		}
		
		/// <summary>
		/// An unknown name returns null, which CreateTable and UpdateTable then cast and pass on.
		/// Each entity's NewObjectbyType delegate calls back into the driver, which routes here
		/// again.
		/// </summary>
		internal object GetEntityObject(string EntityName)
		{
			object obj = null;
			
			switch(EntityName)
			{
				case "AppDB":
					obj = new AppDB();
					((Entity)obj).NewObjectbyType = new NewObjectByType(this.Drv.GetEntityObject);
					return obj;
					
				case "CnnDB":
					obj = new CnnDB();
					((Entity)obj).NewObjectbyType = new NewObjectByType(this.Drv.GetEntityObject);
					return obj;
					
				case "DicDB":
					obj = new DicDB();
					((Entity)obj).NewObjectbyType = new NewObjectByType(this.Drv.GetEntityObject);
					return obj;
					
				default:
					return null;
			}
		}
		
		/// <summary>
		/// Works like CreateTable, except that it calls update_table before adding the non-vlist
		/// fields.
		/// </summary>
		public bool UpdateTable(Entity E)
			{
				List<object> F = new List<object>();

				foreach(IField ff in E)
				{
					
					if(ff.type != fieldTypes.vlist) F.Add(ff);
				}
				
				if(!this.Definition.update_table(E.table)) return false;
				 return this.Definition.addFields(E.table, F);
			}
		
		public bool CreateTable(string EntityName)
		{
			return CreateTable((Entity)this.GetEntityObject(EntityName));
		}
		
		public bool UpdateTable(string EntityName)
		{
			return UpdateTable((Entity)this.GetEntityObject(EntityName));
		}
		
		/// <summary>
		/// Forwarded to Definition, so it requires an access with a definition object.
		/// </summary>
		public bool logCommands {
			get {
				return Definition.logCommands;
			}
			set {
				Definition.logCommands = value;
			}
		}
		
		public List<string> Commands()
		{
			return Definition.Commands;
		}
	}


}
