/*
 * Accepts HTTP requests in a background loop and answers each one on its own task. The
 * BridgeAccess check runs first, and only if it passes does Route dispatch by method and path to
 * the mod list, a mod's own routes or BridgeBatch. Any exception becomes a 500 carrying its
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WorldEditorBridge.Api;

namespace WorldEditorBridge
{
	// Serveur HTTP du pont : la barriere d'acces, puis les routes.
	internal sealed class BridgeServer
	{
		readonly HttpListener listener = new HttpListener ();
		readonly string token;

		public BridgeServer (string bind, int port, string token)
		{
			this.token = token;
			listener.Prefixes.Add ("http://" + bind + ":" + port + "/");
			listener.Start ();
			Task.Run (Serve);
		}

		public void Stop () => listener.Close ();

		async Task Serve ()
		{
			while (listener.IsListening)
			{
				var context = await listener.GetContextAsync ();
				_ = Task.Run (() => Answer (context));
			}
		}

		void Answer (HttpListenerContext context)
		{
			var request = context.Request;
			// These defaults stand when Route returns null: status 404 with an empty body.
			int status = 404;
			byte[] body = [];
			try
			{
				if (BridgeAccess.Refusal (request.RemoteEndPoint.Address, request.Headers, token) is { } refusal)
					(status, body) = (refusal.status, Encoding.UTF8.GetBytes (refusal.reason));
				else if (Route (request) is { } answer)
					(status, body) = (200, answer);
			}
			catch (Exception e)
			{
				(status, body) = (500, Encoding.UTF8.GetBytes (e.Message));
			}
			context.Response.StatusCode = status;
			// Sends the body and closes the response without blocking the task.
			context.Response.Close (body, false);
		}

		// Null : rien a cette adresse (404)
		static byte[] Route (HttpListenerRequest request)
		{
			// The leading slash is dropped and each segment is unescaped, so a percent-encoded mod
			// id matches its registered form; a trailing slash adds an empty segment and misses
			// every route.
			var path = request.Url.AbsolutePath.Substring (1).Split ('/').Select (Uri.UnescapeDataString).ToArray ();
			var body = new MemoryStream ();
			request.InputStream.CopyTo (body);
			if (request.HttpMethod == "GET" && path is ["mods"])
				return JsonSerializer.SerializeToUtf8Bytes (BridgeApi.ModIds);
			if (request.HttpMethod == "POST" && path is ["mods", var modId, var name])
				return BridgeApi.RoutesOf (modId)?.Handle (name, body.ToArray ());
			if (request.HttpMethod == "POST" && path is ["apply"])
				return BridgeBatch.Apply (body.ToArray ());
			return null;
		}
	}
}
