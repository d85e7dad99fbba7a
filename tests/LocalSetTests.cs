/*
 * Exercises the local XML repository through Manager and initLocalISet, as a caller uses them.
 * Each test works in its own temporary folder. NewSet opens a fresh set on the same
 * repo/connections.xml on every call, so asserting through a new set checks what reached the file
 * rather than one set's memory. The tests cover names matched regardless of case and surrounding
 * spaces, dictionaries copied beside the file, insertion order, saves refused once the file
 * changed on disk, error texts and codes, and folder redirects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using talnoza.Connections;
using Xunit;

namespace talnoza.Tests
{
	/// <summary>
	/// The local XML repository, through Manager and localConnectionSet as a caller uses them
	/// </summary>
	public class LocalSetTests
	{
		string dir = Setup.Folder();

		/// <summary>
		/// The repo subfolder is not created here, and copied dictionaries are expected to land in
		/// it.
		/// </summary>
		IConnectionSet NewSet()
		{
			return Manager.initLocalISet(Path.Combine(dir, "repo", "connections.xml"));
		}

		[Fact]
		public void Storage_WritesTheFileOnFirstSave_AndLoadsItAgain()
		{
			Manager.ResetStorage();
			CnnRepo.FileName = Path.Combine(dir, "connections.xml");

			Assert.Empty(Manager.Storage.Applications());
			Assert.Empty(Manager.Storage.EngineTypes());
			// Nothing is written until the first change.
			Assert.False(File.Exists(CnnRepo.FileName));
			Manager.Storage.AddApplication("Ventas", null);
			Assert.True(File.Exists(CnnRepo.FileName));

			// Changing FileName does not reload Manager's current storage. Only after ResetStorage
			// is the new, absent file read, which gives an empty set.
			CnnRepo.FileName = Path.Combine(dir, "other.xml");
			Assert.Equal(new[] { "Ventas" }, Manager.Storage.Applications());
			Manager.ResetStorage();
			Assert.Empty(Manager.Storage.Applications());
			Assert.Equal(eConnecction.Local, Manager.TypeConnection);
		}

		[Fact]
		public void Applications_CopyTheirDictionaries_AndAreDeleted()
		{
			IConnectionSet set = NewSet();
			string source = Setup.Dictionary(dir, "q", "select 1");
			// The Otro entry points at a file that does not exist, and it is skipped without an
			// error.
			set.AddApplication("Ventas", new Dictionary<string, string> { { "PostgreSQL", source }, { "Otro", Path.Combine(dir, "missing.xml") } });

			// This uses a fresh set and a lower-case name, so the lookup ignores case and reads
			// what was saved.
			Dictionary<string, string> dics = NewSet().DictionariesOf("ventas");
			Assert.Equal(new[] { "PostgreSQL" }, dics.Keys);
			Assert.Equal(Path.Combine(dir, "repo"), Path.GetDirectoryName(dics["PostgreSQL"]));
			Assert.Equal(File.ReadAllText(source), File.ReadAllText(dics["PostgreSQL"]));

			set.SetDictionary("Ventas", "Otro", source);
			Assert.Equal(2, set.DictionariesOf("Ventas").Count);
			set.SetDictionary("Ventas", "Otro", "");
			Assert.Equal(new[] { "PostgreSQL" }, set.DictionariesOf("Ventas").Keys);

			// Surrounding spaces and case are ignored here too.
			set.DelApplication(" VENTAS ");
			Assert.Empty(NewSet().Applications());
		}

		[Fact]
		public void Connections_AreAddedUpdatedMadeDefaultAndDeleted()
		{
			IConnectionSet set = NewSet();
			set.AddApplication("Ventas", null);
			set.AddApplication("Compras", null);
			set.AddConnection("Ventas", "uno", true, "PostgreSQL", "AAAA", Setup.Dictionary(dir, "q", "select 1"));
			set.AddConnection("Ventas", "dos", true, "Otro", "BBBB", null);
			set.AddConnection("Compras", "tres", false, "PostgreSQL", "CCCC", null);

			// Adding a default one takes the flag from the others.
			Assert.Equal("dos", set.GetDefaultConnectionName("Ventas"));
			// An application with no default connection answers with an empty string.
			Assert.Equal("", set.GetDefaultConnectionName("Compras"));
			// The space before the @ is trimmed, and the name is matched regardless of case.
			set.SetAsDefault("UNO @Ventas");
			Assert.Equal("uno", NewSet().GetDefaultConnectionName("Ventas"));

			// The local set keeps insertion order.
			Assert.Equal(new[] { "uno", "dos" }, set.Connections("Ventas"));
			Assert.Equal(new[] { "PostgreSQL", "Otro" }, set.EngineTypes());
			Assert.True(set.Exist("Dos@ventas"));
			Assert.True(set.Exist("Ventas"));
			// Compras exists but has no default connection, so the bare application name gives
			// false.
			Assert.False(set.Exist("Compras"));
			Assert.False(set.Exist("cuatro@Ventas"));
			Assert.False(set.Exist("uno@Nadie"));

			set.UpdateConnection("Ventas", "dos", "DDDD");
			Assert.Contains("DDDD", File.ReadAllText(Path.Combine(dir, "repo", "connections.xml")));

			set.DelConnection("uno@Ventas");
			Assert.Equal(new[] { "dos" }, NewSet().Connections("Ventas"));
			// Deleting the default does not promote dos.
			Assert.Equal("", set.GetDefaultConnectionName("Ventas"));
		}

		[Fact]
		public void Save_IsRefusedWhenTheFileChangedOnDisk()
		{
			IConnectionSet set = NewSet();
			set.AddApplication("Ventas", null);
			// A second set saves first, so the first set's record of the file no longer matches
			// what is on disk.
			NewSet().AddApplication("Compras", null);

			Exception e = Assert.Throws<Exception>(() => set.AddApplication("Otra", null));
			Assert.Equal("La firma actual del archivo no coincide con la de la última lectura", e.Message);
			Assert.Equal(3, set.lastErrorCode);
			// Otra was refused, while both earlier saves survive.
			Assert.Equal(new[] { "Ventas", "Compras" }, NewSet().Applications());

			// A save that fails while writing keeps the file as it was.
			Assert.Throws<Exception>(() => NewSet().AddApplication("Otra\u0001", null));
			Assert.Equal(new[] { "Ventas", "Compras" }, NewSet().Applications());
		}

		[Fact]
		public void Errors_RaiseTheirTexts()
		{
			IConnectionSet set = NewSet();
			set.AddApplication("Ventas", null);
			set.AddConnection("Ventas", "uno", false, "PostgreSQL", "AAAA", null);

			Assert.Equal("La aplicación ya está registrada en el repositorio",
				Assert.Throws<Exception>(() => set.AddApplication("ventas ", null)).Message);
			Assert.Equal(4, set.lastErrorCode);
			Assert.Equal("El nombre de la aplicación no se encuentra en el repositorio",
				Assert.Throws<Exception>(() => set.Connections("Nadie")).Message);
			Assert.Equal(8, set.lastErrorCode);
			Assert.Equal("No se pudo importar el diccionario de consultas específico de esta conexión",
				Assert.Throws<Exception>(() => set.AddConnection("Ventas", "dos", true, "PostgreSQL", "BBBB", Path.Combine(dir, "missing.xml"))).Message);
			Assert.Equal(new[] { "uno" }, set.Connections("Ventas"));
			Assert.StartsWith("Ocurrió un error al agregar la nueva conexión",
				Assert.Throws<Exception>(() => set.AddConnection("Ventas", "UNO", false, "PostgreSQL", "", Setup.Dictionary(dir, "q", "select 1"))).Message);
			// The failed duplicate leaves no copied .sqldic dictionary in the folder.
			Assert.Empty(Directory.GetFiles(Path.Combine(dir, "repo"), "*.sqldic"));
			Assert.Equal("No se pudo obtener una referencia a la conexión especificada",
				Assert.Throws<Exception>(() => set.DelConnection("dos@Ventas")).Message);
			Assert.Equal(12, set.lastErrorCode);
			Assert.Equal("No existe el nombre de esta conexión",
				Assert.Throws<Exception>(() => set.SetAsDefault("dos@Ventas")).Message);
			Assert.StartsWith("No se pudo obtener una referencia a la conexión especificada o el nombre",
				Assert.Throws<Exception>(() => set.NewEngine("Ventas")).Message);
			Assert.Equal(14, set.lastErrorCode);

			// Updating an unknown connection does not throw; it only sets lastError.
			set.UpdateConnection("Ventas", "dos", "BBBB");
			Assert.Equal("No se encontró la conexión dos en Ventas", set.lastError);
		}

		[Fact]
		public void Paths_FollowOneRedirect_UnderTheCommonFolder()
		{
			string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			Assert.Equal(Path.Combine(common, "Talnoza"), Paths.Talnoza);
			Assert.StartsWith(Path.Combine(common, "Talnoza", "machine", "schemas"), Paths.Schemas);

			string first = Setup.Folder(), second = Setup.Folder(), third = Setup.Folder();
			// The surrounding space and newline must be trimmed for the path to match.
			File.WriteAllText(Path.Combine(first, "_dir.redir"), " " + second + "\n");
			File.WriteAllText(Path.Combine(second, "_dir.redir"), third);
			// Only one hop is followed: second itself redirects to third, yet first resolves to
			// second.
			Assert.Equal(second, Paths.Redir(first));
			Assert.Equal(third, Paths.Redir(second));
			File.WriteAllText(Path.Combine(third, "_dir.redir"), Path.Combine(third, "missing"));
			// A redirect to a folder that does not exist is ignored, and the folder itself is
			// returned.
			Assert.Equal(third, Paths.Redir(third));
		}
	}
}
