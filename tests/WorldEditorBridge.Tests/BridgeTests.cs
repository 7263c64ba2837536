/*
 * Starts the bridge through the plugin's private Awake with a fresh config file, then drives it
 * over real HTTP: access refusal, the bind warning, mod routes coming and going, and batches that
 * change the world and reach listeners.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using WorldEditorBridge.Api;
using Xunit;

namespace WorldEditorBridge.Tests
{
	// Le pont demarre comme chez l'hote (BridgePlugin.Awake), puis sert en HTTP
	public class BridgeTests
	{
		static HttpClient Start (string bind = "127.0.0.1")
		{
			// Binding to port 0 lets the system pick a free port; the listener is stopped so the
			// bridge can take that port.
			var free = new TcpListener (IPAddress.Loopback, 0);
			free.Start ();
			var port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop ();
			BaseUnityPlugin.ConfigPath = Path.GetTempFileName ();
			File.WriteAllText (BaseUnityPlugin.ConfigPath, $"BindAddress = {bind}\nPort = {port}\nToken = t0ken\n");
			typeof (BridgePlugin).GetMethod ("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (new BridgePlugin (), null);
			// The client always connects over loopback, even when the bridge binds to a wildcard,
			// and it sends the configured token on every request.
			var client = new HttpClient { BaseAddress = new Uri ($"http://127.0.0.1:{port}/") };
			client.DefaultRequestHeaders.Add (BridgeAccess.TokenHeader, "t0ken");
			return client;
		}

		static async Task<(HttpStatusCode, string)> Post (HttpClient client, string path, string body)
		{
			var response = await client.PostAsync (path, new StringContent (body));
			return (response.StatusCode, await response.Content.ReadAsStringAsync ());
		}

		[Fact]
		public async Task NoTokenIsRefused ()
		{
			var client = Start ();
			client.DefaultRequestHeaders.Remove (BridgeAccess.TokenHeader);
			Assert.Equal ((HttpStatusCode.Unauthorized, "bad or missing token"), await Post (client, "apply", "{}"));
		}

		[Fact]
		public void NonLoopbackBindLogsTheWarning ()
		{
			var log = new StringWriter ();
			// Console output is captured so the logged bind warning can be searched for.
			Console.SetOut (log);
			Start ("*");
			Assert.Contains (BridgeAccess.BindWarning ("*"), log.ToString ());
		}

		[Fact]
		public async Task ModsServeTheirRoutesUntilRemoved ()
		{
			var client = Start ();
			BridgeApi.AddRoutes ("bridge.rôutes", new Routes ());
			Assert.Contains ("bridge.rôutes", await client.GetFromJsonAsync<string[]> ("mods"));
			// The non-ASCII mod id is escaped in the URL and unescaped by Route before lookup.
			Assert.Equal ((HttpStatusCode.OK, "hi"), await Post (client, "mods/bridge.rôutes/echo", "hi"));
			// An unknown route name makes Handle return null and an unknown mod id makes RoutesOf
			// return null; both end as 404.
			Assert.Equal (HttpStatusCode.NotFound, (await Post (client, "mods/bridge.rôutes/unknown", "")).Item1);
			Assert.Equal (HttpStatusCode.NotFound, (await Post (client, "mods/bridge.none/echo", "")).Item1);
			Assert.Equal ((HttpStatusCode.InternalServerError, "route failed"), await Post (client, "mods/bridge.rôutes/fail", ""));
			BridgeApi.Remove ("bridge.rôutes");
			Assert.Equal (HttpStatusCode.NotFound, (await Post (client, "mods/bridge.rôutes/echo", "hi")).Item1);
			Assert.DoesNotContain ("bridge.rôutes", await client.GetFromJsonAsync<string[]> ("mods"));
		}

		[Fact]
		public async Task BatchesChangeTheWorldAndTellTheListeners ()
		{
			var client = Start ();
			var listener = new Listener ();
			BridgeApi.AddListener ("bridge.listener", listener);
			// Keys are given in mixed case, relying on case-insensitive deserialization.
			var (_, first) = await Post (client, "apply", """{"Create":[{"prefab":5,"x":70,"y":1,"z":10},{"PREFAB":6,"x":1,"y":2,"z":3}]}""");
			var c = JsonNode.Parse (first)["Created"];
			var (ua, ia, ub, ib) = (c[0]["User"], c[0]["Id"], c[1]["User"], c[1]["Id"]);
			// The User and Id nodes from the first reply are spliced in raw. The second destroy
			// entry names no existing object, so it is skipped and absent from Destroyed, and
			// Created stays empty.
			var (_, second) = await Post (client, "apply", $$"""
				{"move":[{"user":{{ua}},"id":{{ia}},"x":7,"y":8,"z":9}], "terrain":[{"x":2,"y":3,"heights":[1.5]}],
				 "destroy":[{"user":{{ub}},"id":{{ib}}},{"user":1,"id":4000000000}], "reset":[{"x":-9,"y":9}]}
				""");
			Assert.Equal ($$$"""{"Created":[],"Destroyed":[{"User":{{{ub}}},"Id":{{{ib}}},"Prefab":6,"X":1,"Y":2,"Z":3}],"TerrainZones":[{"X":2,"Y":3}],"ResetZones":[{"X":-9,"Y":9}],"Moved":[{"From":{"User":{{{ua}}},"Id":{{{ia}}},"Prefab":5,"X":70,"Y":1,"Z":10},"To":{"User":{{{ua}}},"Id":{{{ia}}},"Prefab":5,"X":7,"Y":8,"Z":9}}]}""", second);
			// Listeners receive the same change records the HTTP replies were made from, so
			// serializing them again reproduces both bodies.
			Assert.Equal ([first, second], listener.Told.Select (told => JsonSerializer.Serialize (told)));
			// Malformed JSON throws in Deserialize before any listener runs, so the count checked
			// below still covers only the two good batches.
			Assert.Equal (HttpStatusCode.InternalServerError, (await Post (client, "apply", "{bad")).Item1);
			BridgeApi.Remove ("bridge.listener");
			await Post (client, "apply", "{}");
			Assert.Equal (2, listener.Told.Count);
		}
	}
}
