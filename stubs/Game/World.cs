// Stand-in : le monde du serveur de jeu, avec les seuls membres que le pont appelle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	public sealed class WorldObject
	{
		public int Prefab;
		public float X, Y, Z;
	}

	public static class World
	{
		// Utilisateur du serveur, sous lequel naissent les nouveaux objets
		public const long ServerUser = 1;

		static readonly Dictionary<(long, uint), WorldObject> objects = new ();
		static readonly Dictionary<(int, int), float[]> heights = new ();
		static uint lastId;

		public static int Count => objects.Count;

		public static uint Create (int prefab, float x, float y, float z)
		{
			objects[(ServerUser, ++lastId)] = new WorldObject { Prefab = prefab, X = x, Y = y, Z = z };
			return lastId;
		}

		// Null quand le monde ne tient pas cet objet
		public static WorldObject Find (long user, uint id) => objects.TryGetValue ((user, id), out var o) ? o : null;

		public static void Destroy (long user, uint id) => objects.Remove ((user, id));

		public static void SetHeights (int x, int y, float[] zoneHeights) => heights[(x, y)] = zoneHeights;

		// Retire les objets de la zone (64 x 64 au sol, sur x et z) et son terrain
		public static void ResetZone (int x, int y)
		{
			foreach (var o in objects.Where (o => Math.Floor (o.Value.X / 64) == x && Math.Floor (o.Value.Z / 64) == y).ToList ())
				objects.Remove (o.Key);
			heights.Remove ((x, y));
		}
	}
}
