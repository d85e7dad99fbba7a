using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace talnoza.Connections.Adapters
{
	/// <summary>
	/// Adaptadores de acceso a datos registrados en 'adapters.xml' dentro de Paths.Schemas
	/// (lista serializada de AdapterInf)
	/// </summary>
	public static class AdaptersManager
	{
		/// <summary>
		/// Crea la clase pública no abstracta del adaptador del motor que deriva del tipo base indicado
		/// </summary>
		/// <param name="EngineType">Tipo de motor</param>
		/// <param name="BaseTypeName">Nombre completo del tipo base, por ejemplo "talnoza.Data.DataAccess.Engine"</param>
		/// <param name="args">Argumentos del constructor</param>
		/// <returns>Nueva instancia, o null si ningún adaptador registrado la ofrece</returns>
		public static object ImplementationOf(string EngineType, string BaseTypeName, object[] args)
		{
			string file = Path.Combine(Paths.Schemas, "adapters.xml");
			if(!File.Exists(file)) return null;

			List<AdapterInf> adapters;
			using(FileStream stream = File.OpenRead(file))
				adapters = (List<AdapterInf>)new XmlSerializer(typeof(List<AdapterInf>)).Deserialize(stream);

			AdapterInf adapter = adapters.Find(a => a.EngineType == EngineType);
			Type baseType = typeof(AdaptersManager).Assembly.GetType(BaseTypeName);
			if(adapter == null || baseType == null) return null;

			foreach(Type t in Assembly.LoadFrom(adapter.File).GetExportedTypes())
			{
				if(!t.IsAbstract && baseType.IsAssignableFrom(t)) return Activator.CreateInstance(t, args);
			}
			return null;
		}

		/// <summary>
		/// Propiedades guardadas en Base64 a su texto XML
		/// </summary>
		public static string DecryptBase64(string text)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(text));
		}
	}
}
