/*
 * Checks the rules the bridge relies on: which mod ids are accepted, that a mod is listed once,
 * and how the access barrier judges origin, token and bind address. The stub route handler and
 * listener at the end are shared with BridgeTests.
 */
using System.Collections.Specialized;
using System.Net;
using WorldEditorBridge.Api;
using Xunit;

namespace WorldEditorBridge.Tests
{
	// Regles dont dependent les taches : ids des mods et barriere d'acces
	public class RuleTests
	{
		[Fact]
		public void ModIdsAreChecked ()
		{
			// Letters, digits, dot, hyphen and underscore pass, up to 100 characters. Empty,
			// longer, spaced or slashed ids fail; a slash matters because ids are path segments in
			// Route.
			Assert.True (BridgeApi.IsValidId ("my.Mod-1_x"));
			Assert.True (BridgeApi.IsValidId (new string ('a', 100)));
			Assert.All (new[] { "", new string ('a', 101), "my mod", "my/mod" }, id => Assert.False (BridgeApi.IsValidId (id)));
			Assert.Throws<ArgumentException> (() => BridgeApi.AddRoutes ("bad id", new Routes ()));
			Assert.Throws<ArgumentException> (() => BridgeApi.AddListener ("bad/id", new Listener ()));
			Assert.Throws<ArgumentNullException> (() => BridgeApi.AddRoutes ("rules.null", null));
			Assert.Throws<ArgumentNullException> (() => BridgeApi.AddListener ("rules.null", null));
		}

		[Fact]
		public void ModIsListedOnceUntilRemoved ()
		{
			BridgeApi.AddRoutes ("rules.both", new Routes ());
			BridgeApi.AddListener ("rules.both", new Listener ());
			// Registering routes and a listener under one id still lists it once, and a single
			// Remove drops both.
			Assert.Single (BridgeApi.ModIds, "rules.both");
			BridgeApi.Remove ("rules.both");
			Assert.DoesNotContain ("rules.both", BridgeApi.ModIds);
		}

		[Fact]
		public void RefusalChecksOriginBeforeToken ()
		{
			var token = new NameValueCollection { { BridgeAccess.TokenHeader, "secret" } };
			// A public origin is refused with 403 even with the right token; only a loopback
			// origin gets as far as the token check, which gives 401.
			Assert.Equal (403, BridgeAccess.Refusal (IPAddress.Parse ("8.8.8.8"), token, "secret")?.status);
			Assert.Equal (401, BridgeAccess.Refusal (IPAddress.Loopback, token, "other")?.status);
			Assert.Null (BridgeAccess.Refusal (IPAddress.Loopback, token, "secret"));
		}

		/// <summary>
		/// Each accepted range is probed at its first and last address, and most rejected addresses
		/// lie just outside a range edge. IPv4-mapped IPv6 is judged by its IPv4 part.
		/// </summary>
		[Theory]
		[InlineData (true, "127.0.0.1 ::1 10.0.0.0 10.255.255.255 172.16.0.0 172.31.255.255 192.168.0.0 192.168.255.255 169.254.0.0 169.254.255.255 100.64.0.0 100.127.255.255 fc00:: fdff:ffff:: fe80:: febf:ffff:: ::ffff:192.168.1.1")]
		[InlineData (false, "9.255.255.255 11.0.0.0 172.15.255.255 172.32.0.0 192.167.255.255 192.169.0.0 169.253.255.255 169.255.0.0 100.63.255.255 100.128.0.0 fbff:ffff:: fe00:: fe7f:ffff:: fec0:: ::ffff:8.8.8.8 8.8.8.8")]
		public void MayConnectHoldsToTheEdgesOfEachRange (bool expected, string addresses)
		{
			Assert.All (addresses.Split (' '), a => Assert.Equal (expected, BridgeAccess.MayConnect (IPAddress.Parse (a))));
			Assert.False (BridgeAccess.MayConnect (null));
		}

		[Fact]
		public void SameTokenWantsTheWholeNonEmptyToken ()
		{
			Assert.True (BridgeAccess.SameToken ("secret", "secret"));
			Assert.False (BridgeAccess.SameToken ("secreT", "secret"));
			Assert.False (BridgeAccess.SameToken ("secret", "secret2"));
			Assert.False (BridgeAccess.SameToken ("secret2", "secret"));
			// An empty token never matches, even against itself.
			Assert.False (BridgeAccess.SameToken ("", ""));
		}

		[Fact]
		public void BindWarningOnlyBeyondLoopback ()
		{
			// Loopback given by name, as IPv4 or as bracketed IPv6 gives no warning; a wildcard
			// gives one that quotes the bind value.
			Assert.All (new[] { "localhost", "127.0.0.1", "[::1]" }, bind => Assert.Null (BridgeAccess.BindWarning (bind)));
			Assert.Contains ("*", BridgeAccess.BindWarning ("*"));
		}
	}

	sealed class Routes : IBridgeRoutes
	{
		/// <summary>
		/// echo returns the body, fail throws so the server answers 500 with the message, and any
		/// other name returns null for a 404.
		/// </summary>
		public byte[] Handle (string name, byte[] body) => name == "echo" ? body : name == "fail" ? throw new InvalidOperationException ("route failed") : null;
	}

	sealed class Listener : IBridgeListener
	{
		public readonly List<AppliedChanges> Told = new ();
		public void OnApplied (AppliedChanges changes) => Told.Add (changes);
	}
}
