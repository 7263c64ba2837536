// Stand-in : la part du chargeur de mods. Cree le plugin et appelle Awake comme le chargeur,
// enregistre le mod d'exemple, puis tourne jusqu'a la fin de l'entree standard.
using System;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using Game;
using WorldEditorBridge;
using WorldEditorBridge.Api;

BaseUnityPlugin.ConfigPath = args.Length > 0 ? args[0] : "bridge.cfg";
var plugin = new BridgePlugin ();
Call ("Awake");
var example = new ExampleMod ();
BridgeApi.AddRoutes ("example", example);
BridgeApi.AddListener ("example", example);
while (Console.ReadLine () != null) { }
Call ("OnDestroy");

void Call (string name) => typeof (BridgePlugin).GetMethod (name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke (plugin, null);

// Mod d'exemple : la route count et un ecouteur qui affiche chaque lot
sealed class ExampleMod : IBridgeRoutes, IBridgeListener
{
	public byte[] Handle (string name, byte[] body) => name == "count" ? Encoding.UTF8.GetBytes (World.Count.ToString ()) : null;

	public void OnApplied (AppliedChanges changes) => Console.WriteLine ("example: " + JsonSerializer.Serialize (changes));
}
