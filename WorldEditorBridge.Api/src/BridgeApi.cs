using System;
using System.Collections.Generic;

namespace WorldEditorBridge.Api {
    // the contract between the bridge and the mods around it.


    public static class BridgeApi {
        public const string BridgeGuid = "Tie.WorldEditorBridge";


        // the version of this contract
        public const int Version = 1;


        static readonly object Lock = new object();

        /// <summary>
        /// ids compare ordinally, so ids that differ only in case, such as "Mod" and "mod", name
        /// two different mods
        /// </summary>
        static readonly Dictionary<string, IBridgeRoutes> RoutesById
            = new Dictionary<string, IBridgeRoutes>(StringComparer.Ordinal);

        static readonly Dictionary<string, IBridgeListener> ListenersById
            = new Dictionary<string, IBridgeListener>(StringComparer.Ordinal);


        // registration. the id names the mod

        public static void AddRoutes(string modId, IBridgeRoutes routes) {
            CheckId(modId);
            // a second call with the same id replaces the earlier routes without warning, and a
            // null routes throws only after the id has passed its check
            lock (Lock) RoutesById[modId] = routes ?? throw new ArgumentNullException(nameof(routes));
        }

        public static void AddListener(string modId, IBridgeListener listener) {
            CheckId(modId);
            lock (Lock) ListenersById[modId] = listener ?? throw new ArgumentNullException(nameof(listener));
        }

        /// <summary>
        /// the id is not checked here, so an unknown id does nothing, while a null one throws from
        /// the dictionary
        /// </summary>
        public static void Remove(string modId) {
            lock (Lock) {
                RoutesById.Remove(modId);
                ListenersById.Remove(modId);
            }
        }


        // the ids of every mod around the bridge, one whether through routes,
        // a listener, or both
        public static IReadOnlyList<string> ModIds {
            get {
                lock (Lock) {
                    // a mod with both routes and a listener shows up once, and the order of ids is
                    // not fixed
                    var ids = new HashSet<string>(RoutesById.Keys, StringComparer.Ordinal);
                    ids.UnionWith(ListenersById.Keys);
                    return [.. ids];
                }
            }
        }

        // the routes a mod serves, null when it has none
        public static IBridgeRoutes RoutesOf(string modId) {
            // a null id throws from the dictionary rather than giving null
            lock (Lock) return RoutesById.TryGetValue(modId, out var r) ? r : null;
        }


        // everyone that asked to know of each change.
        // a copy, so none of them can change the list while another is at it
        public static IReadOnlyList<KeyValuePair<string, IBridgeListener>> Listeners {
            // the snapshot is taken under the lock, so adds and removes made after it do not show
            // in the list already handed out
            get { lock (Lock) return [.. ListenersById]; }
        }


        // an id is held to letters, digits, dots, dashes and underscores,
        // and not too long
        public static bool IsValidId(string modId) {
            // char.IsLetterOrDigit also takes letters and digits outside ASCII, so an accented
            // letter passes; the length is counted in UTF-16 chars
            if (string.IsNullOrEmpty(modId) || modId.Length > 100) return false;
            foreach (var c in modId)
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_') return false;
            return true;
        }   // IsValidId

        static void CheckId(string modId) {
            if (!IsValidId(modId))
                throw new ArgumentException(
                    "a mod id is letters, digits, dots, dashes and underscores, 1 to 100 of them",
                    nameof(modId));
        }   // CheckId
    }   // BridgeApi


    // what a mod serves - a name is answered with bytes or nothing at all,
    // so this says nothing of JSON or of any one shape the bodies take
    public interface IBridgeRoutes {

        // the bytes answering the request, null when the name is unknown.
        byte[] Handle(string name, byte[] body);
    }   // IBridgeRoutes


    // something that is told of each thing written over the world
    public interface IBridgeListener {

        void OnApplied(AppliedChanges changes);
    }   // IBridgeListener


    // what a batch applied changed, shared by everyone that is told of it
    public sealed class AppliedChanges {
        /// <summary>
        /// older callers get an empty moved list rather than null
        /// </summary>
        public AppliedChanges(IReadOnlyList<AppliedObject> created, IReadOnlyList<AppliedObject> destroyed,
                                                    IReadOnlyList<Zone> terrainZones, IReadOnlyList<Zone> resetZones)
            : this(created, destroyed, terrainZones, resetZones, Array.Empty<AppliedMove>()) { }
        public AppliedChanges(IReadOnlyList<AppliedObject> created, IReadOnlyList<AppliedObject> destroyed,
                                                    IReadOnlyList<Zone> terrainZones, IReadOnlyList<Zone> resetZones,
                                                    IReadOnlyList<AppliedMove> moved) {
            // the lists are kept as given, neither copied nor checked for null, and every listener
            // sees these same instances
            Created     = created;
            Destroyed   = destroyed;
            TerrainZones = terrainZones;
            ResetZones   = resetZones;
            Moved       = moved;
        }   // AppliedChanges
        public IReadOnlyList<AppliedObject> Created        { get; }
        public IReadOnlyList<AppliedObject> Destroyed      { get; }
        public IReadOnlyList<Zone>          TerrainZones   { get; }
        public IReadOnlyList<Zone>          ResetZones     { get; }
        public IReadOnlyList<AppliedMove>   Moved          { get; }
    }   // AppliedChanges

    public sealed class AppliedMove {
        /// <summary>
        /// both ends of a move are kept as full objects, so either one can be read without looking
        /// anywhere else
        /// </summary>
        public AppliedMove(AppliedObject from, AppliedObject to) { From = from; To = to; }
        public AppliedObject From { get; }
        public AppliedObject To   { get; }
    }   // AppliedMove

    public sealed class AppliedObject {
        public AppliedObject(long user, uint id, int prefab, float x, float y, float z) {
            User   = user;
            Id     = id;
            Prefab = prefab;
            X = x; Y = y; Z = z;
        }   // AppliedObject
        public long  User   { get; }
        public uint  Id     { get; }
        public int   Prefab { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }   // AppliedObject

    public sealed class Zone {
        public Zone(int x, int y) { X = x; Y = y; }
        public int X { get; }
        public int Y { get; }
    }   // Zone
}   // WorldEditorBridge.Api
