// Stand-in : les types du chargeur de mods que le plugin appelle, et rien de plus.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx
{
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin (string guid, string name, string version) { }
	}

	public abstract class BaseUnityPlugin
	{
		// Fichier de reglages du prochain plugin cree (le chargeur le fixe)
		public static string ConfigPath = "bridge.cfg";

		protected ConfigFile Config { get; } = new ConfigFile (ConfigPath);
		protected ManualLogSource Logger { get; } = new ManualLogSource ();
	}

	// Lignes `Key = Value`; les sections sont ignorees
	public sealed class ConfigFile
	{
		readonly Dictionary<string, string> values = new ();

		public ConfigFile (string path)
		{
			if (File.Exists (path))
				foreach (var line in File.ReadAllLines (path))
				{
					var i = line.IndexOf ('=');
					if (i > 0)
						values[line.Substring (0, i).Trim ()] = line.Substring (i + 1).Trim ();
				}
		}

		public ConfigEntry<T> Bind<T> (string section, string key, T defaultValue, string description)
		{
			return new ConfigEntry<T> { Value = values.TryGetValue (key, out var v) ? (T) Convert.ChangeType (v, typeof (T)) : defaultValue };
		}
	}

	public sealed class ConfigEntry<T>
	{
		public T Value { get; set; }
	}

	public sealed class ManualLogSource
	{
		public void LogInfo (object data) => Console.WriteLine ("[Info] " + data);
		public void LogWarning (object data) => Console.WriteLine ("[Warning] " + data);
	}
}
