/*
 * Turns one JSON batch from the editor into world changes, applies them under a single lock, then
 * gives a record of what actually changed to every registered listener and returns that record as
 * JSON. Steps run in a fixed order: zone resets, terrain heights, destroys, moves, creates. An
 * object created in a batch therefore cannot be moved or destroyed in that same batch, since its
 * id is only known from the response.
 */
using System.Collections.Generic;
using System.Text.Json;
using Game;
using WorldEditorBridge.Api;

namespace WorldEditorBridge
{
	// Lot de changements envoye par l'editeur, applique au monde sous un seul verrou.
	internal static class BridgeBatch
	{
		/// <summary>
		/// BridgeServer answers each request on its own task, so two batches can arrive at once;
		/// this lock keeps their world edits from interleaving.
		/// </summary>
		static readonly object Lock = new object ();
		static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };

#pragma warning disable CS0649 // champs remplis par le JSON
		sealed class Batch
		{
			/// <summary>
			/// Empty defaults mean a key missing from the JSON leaves that step with nothing to do,
			/// so an empty object is a valid empty batch.
			/// </summary>
			public ZoneEntry[] Reset = [], Terrain = [];
			public ObjectEntry[] Destroy = [], Move = [], Create = [];
		}

		sealed class ZoneEntry
		{
			public int X, Y;
			public float[] Heights;
		}

		sealed class ObjectEntry
		{
			public long User;
			public uint Id;
			public int Prefab;
			public float X, Y, Z;
		}

		// Applique le lot, previent les ecouteurs et rend les changements en JSON
		public static byte[] Apply (byte[] json)
		{
			var batch = JsonSerializer.Deserialize<Batch> (json, Options);
			List<Zone> reset = [], terrain = [];
			List<AppliedObject> destroyed = [], created = [];
			List<AppliedMove> moved = [];
			lock (Lock)
			{
				foreach (var z in batch.Reset)
				{
					World.ResetZone (z.X, z.Y);
					reset.Add (new Zone (z.X, z.Y));
				}
				foreach (var z in batch.Terrain)
				{
					World.SetHeights (z.X, z.Y, z.Heights);
					terrain.Add (new Zone (z.X, z.Y));
				}
				// Un objet inconnu est ignore
				foreach (var o in batch.Destroy)
					if (World.Find (o.User, o.Id) is { } found)
					{
						World.Destroy (o.User, o.Id);
						destroyed.Add (Applied (o, found));
					}
				foreach (var o in batch.Move)
					if (World.Find (o.User, o.Id) is { } found)
					{
						// The starting position is copied into a new record before the object is
						// changed, so From keeps the old coordinates.
						var from = Applied (o, found);
						(found.X, found.Y, found.Z) = (o.X, o.Y, o.Z);
						moved.Add (new AppliedMove (from, Applied (o, found)));
					}
				foreach (var o in batch.Create)
				{
					var id = World.Create (o.Prefab, o.X, o.Y, o.Z);
					created.Add (new AppliedObject (World.ServerUser, id, o.Prefab, o.X, o.Y, o.Z));
				}
			}
			var changes = new AppliedChanges (created, destroyed, terrain, reset, moved);
			// Listeners run after the lock is released and before the reply is built, on the
			// request's own task.
			foreach (var listener in BridgeApi.Listeners)
				listener.Value.OnApplied (changes);
			return JsonSerializer.SerializeToUtf8Bytes (changes);
		}

		/// <summary>
		/// Prefab and position come from the world object, not from the entry, so a destroy or move
		/// entry needs only User and Id.
		/// </summary>
		static AppliedObject Applied (ObjectEntry o, WorldObject w) => new AppliedObject (o.User, o.Id, w.Prefab, w.X, w.Y, w.Z);
	}
}
