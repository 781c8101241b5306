using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.ProjectBase
{
	/// <summary>
	/// Die SaveRefSingleton collecttet alle Objekte, die im Projekt über den Referenz Mechanismus serialisiert wurden
	/// Es sollte nur eine Singleton pro Namespace geben.
	/// Da der Namespace in dem die Klasse geschrieben wird ist ja der View auch im selben Namespace (warum auch im anderen, da muss man ja auch wieder iwelche neuen Klassen anlegen)
	/// Dadurch teilen sich alle Classen eine Singleton.
	/// Der Schlüssel zu den Objekt-IDs ist der Path IDOnly wird nur geschrieben wenn der View Teil des Projektes ist und in dessen ReferenceLoadContext
	/// </summary>
	internal class SaveRefSingleton
	{
		/// <summary>
		/// One instance per namespace string, created lazily by GetInstance and dropped by
		/// RemoveInstance. The static dictionary has no locking, so callers must not reach it from
		/// several threads at once.
		/// </summary>
		private static Dictionary<string, SaveRefSingleton> saveRefSingletons = new Dictionary<string, SaveRefSingleton>();

		/// <summary>
		/// Im wesentlichen jetzt nur damit man das ganze auch singleton mässig verwendet.. wenn man es braucht ist es schon da.
		/// </summary>
		private SaveRefSingleton()
		{
			ReferencedObjectDictionary = new Dictionary<string, List<Guid>>();

			// Empty until a caller sets it; with no context registered under the current path,
			// IsSaved returns false and AddGuid and RemoveGuid do nothing.
			_currentPath = "";
		}

		/// <summary>
		/// holt die Singleton für einen Namespace. Existiert noch keine wird eine neue angelegt.
		/// </summary>
		/// <param name="usedNamespace"></param>
		/// <returns></returns>
		internal static SaveRefSingleton GetInstance(string usedNamespace)
		{
			// A null namespace makes ContainsKey throw ArgumentNullException.
			if (!saveRefSingletons.ContainsKey(usedNamespace))
				saveRefSingletons.Add(usedNamespace, new SaveRefSingleton());

			return saveRefSingletons[usedNamespace];
		}

		/// <summary>
		/// Speichert die Referenzen sortiert nach den Pfaden. Der Path ist nur Primärkey
		/// </summary>
		private Dictionary<string, List<Guid>> ReferencedObjectDictionary { get; set; }

		/// <summary>
		/// Entruft die Singleton für einen Namespace.
		/// Wird nur verwendet wenn es gar keine Referenzen mehr gibt für diesen Namespace.
		/// Es stört uns dann auch nicht wenn die Singleton mal spontan neu angelegt wird blos weil der Namespace wieder benutz wird.
		/// </summary>
		/// <param name="Namespace"></param>
		internal static void RemoveInstance(string Namespace)
		{
			if (saveRefSingletons.ContainsKey(Namespace))
			{
				// Every per-path list is emptied before the instance is dropped, so code still
				// holding this instance sees no stale GUIDs.
				foreach (var item in saveRefSingletons[Namespace].ReferencedObjectDictionary)
					item.Value.Clear();
				saveRefSingletons[Namespace].ReferencedObjectDictionary.Clear();
			}

			// Removing an unknown namespace does nothing.
			saveRefSingletons.Remove(Namespace);
		}

		internal string _currentPath { get; set; }

		/// <summary>
		/// Fügt einen neuen Context hinzu -> legt eine leere Liste für alle ObjektIDs an.
		/// </summary>
		/// <param name="path"></param>
		internal void AddPathContext(string path)
		{
			// Throws ArgumentException if the path is already registered; remove it first to reset
			// a context.
			ReferencedObjectDictionary.Add(path, new List<Guid>());
		}

		/// <summary>
		/// Remove Kontext -> Löscht die Liste und die Einträge darin.
		/// </summary>
		/// <param name="path"></param>
		internal void RemovePathContext(string path)
		{
			ReferencedObjectDictionary.Remove(path);
		}

		/// <summary>
		/// Only the current path is searched; a GUID saved under another path counts as not saved.
		/// </summary>
		internal bool IsSaved(Guid guid)
		{
			return ReferencedObjectDictionary.ContainsKey(_currentPath) && ReferencedObjectDictionary[_currentPath].Contains(guid);
		}

		internal void AddGuid(Guid guid)
		{
			// Duplicates are not filtered, so adding the same GUID twice stores it twice.
			if (ReferencedObjectDictionary.ContainsKey(_currentPath))
				ReferencedObjectDictionary[_currentPath].Add(guid);
		}

		/// <summary>
		/// Löscht eine GUID (vorher evtl. alle Referenzen in den psec Dateien bereinigen.
		/// </summary>
		/// <param name="guid"></param>
		internal void RemoveGuid(Guid guid)
		{
			// List.Remove drops only the first occurrence of a duplicated GUID.
			if (ReferencedObjectDictionary.ContainsKey(_currentPath))
				ReferencedObjectDictionary[_currentPath].Remove(guid);
		}
	}
}
