using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WorldEditorBridge
{
	// Barriere d'acces du pont : qui peut se connecter et quel jeton il faut.
	// Les requetes qui echouent recoivent un statut HTTP et une raison.
	internal static class BridgeAccess
	{
		public const string TokenHeader = "X-Bridge-Token";

		// Ordre des controles : origine d'abord (403), puis le jeton (401).
		// Null = requete acceptee.
		public static (int status, string reason)? Refusal (IPAddress caller, NameValueCollection headers, string token)
		{
			if (!MayConnect (caller))
				return (403, "only this machine and its local networks may connect: use an SSH tunnel to 127.0.0.1");
			if (!SameToken (headers[TokenHeader], token))
				return (401, "bad or missing token");
			return null;
		}

		// Loopback + reseaux locaux (IPv4 prives, link-local, 100.64/10; IPv6 ULA et
		// link-local). Les adresses IPv4 mappees en IPv6 sont ramenees en IPv4.
		public static bool MayConnect (IPAddress ip)
		{
			if (ip == null)
				return false;
			if (ip.IsIPv4MappedToIPv6)
				ip = ip.MapToIPv4 ();
			if (IPAddress.IsLoopback (ip))
				return true;
			var b = ip.GetAddressBytes ();
			if (ip.AddressFamily != AddressFamily.InterNetwork)
				return (b[0] & 0xFE) == 0xFC || ip.IsIPv6LinkLocal; // ULA fc00::/7
			return b[0] == 10
				|| (b[0] == 172 && (b[1] & 0xF0) == 16)
				|| (b[0] == 192 && b[1] == 168)
				|| (b[0] == 169 && b[1] == 254)
				|| (b[0] == 100 && (b[1] & 0xC0) == 64);
		}

		// Comparaison en temps constant; un jeton attendu vide ne correspond jamais.
		public static bool SameToken (string given, string expected)
		{
			var g = Encoding.UTF8.GetBytes (given ?? "");
			var e = Encoding.UTF8.GetBytes (expected ?? "");
			// Folding the length difference into diff makes a length mismatch fail without an
			// early return; the loop runs over the expected length only, so timing follows the
			// expected token, not the given one.
			int diff = g.Length ^ e.Length;
			for (int i = 0; i < e.Length; i++)
				diff |= (i < g.Length ? g[i] : 0) ^ e[i];
			// With both tokens empty diff is 0, so this length check alone rejects an empty
			// expected token.
			return diff == 0 && e.Length != 0;
		}

		// Null pour `localhost` ou une adresse de loopback; sinon un avertissement :
		// d'autres machines du reseau local peuvent se connecter et le jeton passe en clair.
		public static string BindWarning (string bind)
		{
			if (string.Equals (bind, "localhost", StringComparison.OrdinalIgnoreCase)
				|| (IPAddress.TryParse (bind.Trim ('[', ']'), out var ip) && IPAddress.IsLoopback (ip)))
				return null;
			return "WorldEditorBridge: BindAddress " + bind + " lets other machines of this one's local networks connect (never the internet's), and the token travels unencrypted (plain HTTP): anyone on those networks can read it and change the world. Keep 127.0.0.1 and reach it through an SSH tunnel (the editor makes one).";
		}
	}
}
