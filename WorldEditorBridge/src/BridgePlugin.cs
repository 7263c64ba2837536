/*
 * Reads the bind address, port and token from the plugin config, logs a warning when the bind
 * reaches beyond loopback, and starts the HTTP server, which it closes again when the plugin is
 * destroyed.
 */
using BepInEx;
using WorldEditorBridge.Api;

namespace WorldEditorBridge
{
	// Point d'entree : le chargeur de mods cree ce plugin et appelle Awake.
	[BepInPlugin (BridgeApi.BridgeGuid, "WorldEditorBridge", "1.0.0")]
	public class BridgePlugin : BaseUnityPlugin
	{
		BridgeServer server;

		void Awake ()
		{
			var bind = Config.Bind ("General", "BindAddress", "127.0.0.1", "Adresse d'ecoute").Value;
			var port = Config.Bind ("General", "Port", 8765, "Port HTTP").Value;
			var token = Config.Bind ("General", "Token", "", "Jeton attendu dans " + BridgeAccess.TokenHeader).Value;
			var warning = BridgeAccess.BindWarning (bind);
			if (warning != null)
				Logger.LogWarning (warning);
			server = new BridgeServer (bind, port, token);
			Logger.LogInfo ("WorldEditorBridge: port " + port);
		}

		void OnDestroy ()
		{
			server?.Stop ();
		}
	}
}
