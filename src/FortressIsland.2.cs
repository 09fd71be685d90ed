/*
 * Builds a second, round-based island out at sea once the mode is unlocked, and clears it again
 * when the mode locks or the local client stops. Update runs the whole flow each frame. It
 * registers the network broadcasts once per NetworkManager, checks the unlock state, re-anchors
 * and rebuilds the island when the main island moves, and then runs the join and rescue helpers.
 * On the host it also counts down the start gate. Spawn hangs every piece (stations, keepers,
 * lamps, triggers, board) under one root, so Despawn and Sink act on all of them together. A
 * RoundResult broadcast is held until the reveal finishes, then built into a HUD panel whose
 * visibility LateUpdate decides each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>
    /// When and how the fortress comes about.
    /// </summary>
    public enum IslandUnlock { AfterBoss, Always }

    /// <summary>
    /// Awake stores the component in the static Instance, which the radar patch, the unlock logic
    /// and other callers read; placement, lifecycle, host gate countdown and results panel all live
    /// here.
    /// </summary>
    public class FortressIsland : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awoken component is the one everyone reaches.
        /// </summary>
        public static FortressIsland Instance;
        /// <summary>
        /// Read by HostUnlocked, and again in Update to queue the reveal only in AfterBoss mode.
        /// </summary>
        public static ConfigEntry<IslandUnlock> Unlock;
        /// <summary>
        /// When true, HostUnlocked is true whatever the config and the boss state say.
        /// </summary>
        public static bool ForceForTest;

        /// <summary>
        /// Filled by the local Keeper helper in Spawn and cleared just before, so it lists the
        /// keepers of the latest spawn.
        /// </summary>
        public readonly List<Keeper> Keepers = new List<Keeper>();

        // Positions relative to the island root. The root sits at the island center,
        // so the pieces keep their place while the whole island rises and sinks.
        public static readonly Vector3 CoreLocal   = new Vector3(0f, 1.45f, 0f);
        public static readonly Vector3 ReadyLocal  = new Vector3(0f, 1.46f, -4.5f);
        /// <summary>
        /// Read through DockPos, which adds it to Center.
        /// </summary>
        public static readonly Vector3 DockLocal   = new Vector3(0f, 0.6f, -36f);     // raft / anchor spot
        /// <summary>
        /// RespawnPos starts its downward ground cast from this spot.
        /// </summary>
        public static readonly Vector3 RespawnLocal = new Vector3(0.5f, 0f, -18.5f);
        public static readonly Vector3 VaultLocal  = new Vector3(-8f, 0f, -17f);     // building stack
        public const  float VaultYaw = 90f;
        public static readonly Vector3 MarketLocal = new Vector3(5.5f, 0f, -16.8f);  // outfitting block
        public const  float MarketYaw = -90f;                                              // open side faces the board
        public static readonly Vector3 SmithyLocal = new Vector3(6.2f, 0f, -10.8f);  // armory block, open side facing the core
        public const  float SmithyYaw = -90f;
        public static readonly Vector3 KeeperLocal = new Vector3(-2.6f, 0f, -3.4f);  // beside the lighthouse
        public static readonly Vector3 BoardLocal  = new Vector3(3.6f, 0f, -6.2f);   // record wall, faces the crossroads
        public const  float BoardYaw = 35f;
        /// <summary>
        /// Degrees, turned into positions with cos on x and sin on z, so 0° points along +x;
        /// WalkerSpawn jitters them by ±20° and SpitterSpot by ±25°.
        /// </summary>
        public static readonly float[] GapAngles = { VaultYaw, 210f, 330f };    // approach sectors between the merchant blocks
        /// <summary>
        /// Horizontal radius RescueFromBelow uses as the island extent.
        /// </summary>
        public const float BuildRadius = 27f;                                        // nothing goes up behind these blocks
        /// <summary>
        /// Default radius for OnIsland.
        /// </summary>
        public const float IslandRadius = 36f;                                       // standoff distance, mine included

        // The main island position the fortress was last placed from.
        private Vector3 _anchor = new Vector3(float.NaN, 0, 0);
        /// <summary>
        /// Countdown length; announced as Mathf.RoundToInt(5) = 5.
        /// </summary>
        private const float ReadySeconds = 5f;
        /// <summary>
        /// Distance from the main island to the fortress center along the direction PickCenter
        /// chooses.
        /// </summary>
        private const float Offshore = 230f;
        /// <summary>
        /// -1 means no countdown; any positive value is the Time.time at which the round starts.
        /// </summary>
        private float _startAt = -1f;

        /// <summary>
        /// Lift above the ground for every teleport here; also the height of the sell counter
        /// trigger.
        /// </summary>
        public const float StandHeight = 1.1f;
        /// Where we moor: on our own side, past the open channel at 30 m. Close enough to our
        /// island that the pair read as one fortress from the top side.
        public static readonly Vector3 BerthLocal = new Vector3(4f, 0f, -42f);
        /// <summary>
        /// The y is replaced by the water height at that point, so the berth follows the sea
        /// surface.
        /// </summary>
        public Vector3 BerthPos { get { Vector3 b = Center + BerthLocal; b.y = WaterManager.GetWaterHeight(b); return b; } }
        /// Host only: bring the supply boat to our sea before the run starts.
        public void ServerMoveBoatToBerth() => BoatManager.Instance.TryMoveBoat(BerthPos, Quaternion.identity);
        /// <summary>
        /// Passed to Models.ColliderOf when the island's walk collider is built.
        /// </summary>
        public static readonly string[] NotSolid = { "White", "IslBuoyRed" };

        /// <summary>
        /// Parent of every spawned piece; Exists, Sink and Despawn all go through it.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// The manager the broadcasts were registered on; a different manager triggers a fresh
        /// registration.
        /// </summary>
        private NetworkManager _registeredOn;
        /// <summary>
        /// Unlock state of the previous frame, compared in Update to catch the moment it flips on.
        /// </summary>
        private bool _wasUnlocked;
        /// <summary>
        /// The results panel; a new one replaces it, and LateUpdate toggles it.
        /// </summary>
        private GameObject _results;
        /// <summary>
        /// Time.time until which the results panel may show; 0 hides it.
        /// </summary>
        private float _resultsUntil;
        /// <summary>
        /// Spawn time, used by BringJoinersIn's 60 s window.
        /// </summary>
        private float _placedAt;
        /// <summary>
        /// Reset by each Spawn, so each new island gets exactly one join check.
        /// </summary>
        private bool _broughtIn;
        /// <summary>
        /// Whether the previous frame had the client fully up; a reveal only queues if it did, so
        /// an island already open on the first ready frame shows no reveal.
        /// </summary>
        private bool _wasUnlockedKnown;
        /// <summary>
        /// Set once and never cleared in this class, so the welcome banner shows once per
        /// component.
        /// </summary>
        private bool _welcomed;

        /// <summary>
        /// Filled by the RoundResult broadcast handler, consumed by Update once Reveal is not
        /// playing.
        /// </summary>
        private RoundResult? _pendingResult;
        /// <summary>
        /// Throttle time for RescueFromBelow, pushed 0.5 s ahead on each check.
        /// </summary>
        private float _nextRescue;
        /// <summary>
        /// How long the results panel lingers.
        /// </summary>
        private const float ResultsSeconds = 15f;

        /// <summary>
        /// Unity's object-to-bool conversion, so this is also false once the root has been
        /// destroyed.
        /// </summary>
        public bool Exists => _root;
        /// <summary>
        /// Set only by PickCenter, which zeroes y.
        /// </summary>
        public Vector3 Center { get; private set; }
        public Vector3 CorePos => Center + CoreLocal;
        public Vector3 DockPos => Center + DockLocal;
        /// <summary>
        /// Casts from 6 m above the respawn spot for 12 m; with ground at y 0.9 the result is y
        /// 2.0, and without ground it is Center.y + 1.2 + 1.1 = 2.3.
        /// </summary>
        public Vector3 RespawnPos
        {
            get
            {
                // Stand on the island: cast down onto the ground at the respawn spot, and
                // without ground fall back to a fixed height above it.
                bool grounded = Loot.Ground(Center + RespawnLocal + Vector3.up * 6f, 12f, out Vector3 g);
                Vector3 spot = (grounded ? g : Center + RespawnLocal + Vector3.up * 1.2f) + Vector3.up * StandHeight;
                return spot;
            }
        }
        // The lighthouse, moving with the island as it sinks.
        public Vector3 LighthousePos => (_root ? _root.transform.position : Center) + _lighthouseLocal;
        /// <summary>
        /// Set in Spawn to the grounded point 1.6 m in front of the market stall.
        /// </summary>
        public Vector3 CounterPos { get; private set; }
        public Vector3 VaultPos { get; private set; }
        /// The Vault's front, where the player stands for the desk.
        public Vector3 VaultDoor => VaultPos + Quaternion.Euler(0f, VaultYaw, 0f) * new Vector3(0f, 0f, 2.6f);
        public Vector3 MarketPos { get; private set; }
        public Vector3 SmithyPos { get; private set; }
        /// Where the Smith stands: a step out from his front, facing the room.
        public Vector3 SmithyCounter => SmithyPos + Quaternion.Euler(0f, SmithyYaw, 0f) * new Vector3(0f, 1.2f, 2.1f);
        /// <summary>
        /// Parent transform for the WeaponRack component, created under the smithy in Spawn.
        /// </summary>
        public Transform Rack { get; private set; }
        public IslandDecor Decor { get; private set; }               // the tree and the palms, carved down
        /// <summary>
        /// False when no decor component exists.
        /// </summary>
        public bool InPool(Vector3 p) => Decor && Decor.InPool(p);
        /// <summary>
        /// The setter moves only the root; Center and the positions built on it (CorePos, DockPos,
        /// VaultPos) stay put while the visible island sinks.
        /// </summary>
        public float Sink
        {
            get => _sink;
            set { _sink = value; if (_root) _root.transform.position = Center + Vector3.down * value; }
        }
        private float _sink;
        private Vector3 _lighthouseLocal;
        public bool ResultsShowing => _results && _results.activeSelf;
        /// <summary>
        /// Static, so one radar dot serves every instance; the radar patch builds it lazily.
        /// </summary>
        private static MapDot _dot;
        /// <summary>
        /// Reflective handle on RadarUI's non-public UpdateDot, called from the patch with the
        /// custom dot.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdateDot = AccessTools.Method(typeof(RadarUI), "UpdateDot");

        /// <summary>
        /// Registers FishNet serializers for the two broadcast types; each reader must read the
        /// fields in exactly the order its writer writes them, and null strings go out as empty.
        /// </summary>
        static FortressIsland()
        {
            GenericWriter<RoundResult>.SetWrite(delegate (Writer w, RoundResult v)
            {
                w.WriteInt32(v.Waves); w.WriteInt32(v.Kills); w.WriteInt32(v.Built);
                w.WriteInt32(v.Best); w.WriteBoolean(v.NewRecord); w.WriteBoolean(v.CoreLost);
                w.WriteBoolean(v.Victory); w.WriteString(v.Table ?? "");
                w.WriteInt32(v.Souls); w.WriteInt32(v.SoulsTotal); w.WriteInt32(v.SoulsFrom);
                w.WriteString(v.SoulLines ?? "");
            });

            // A GateRequest is a single byte; its meaning is decided by the server handler in
            // Update.
            GenericWriter<GateRequest>.SetWrite(
                delegate (Writer w, GateRequest v) { w.WriteByte(v.Pull); });
            GenericReader<GateRequest>.SetRead(
                delegate (Reader r) { return new GateRequest { Pull = r.ReadByte() }; });

            GenericReader<RoundResult>.SetRead(delegate (Reader r)
            {
                return new RoundResult
                {
                    Waves = r.ReadInt32(), Kills = r.ReadInt32(), Built = r.ReadInt32(),
                    Best = r.ReadInt32(), NewRecord = r.ReadBoolean(), CoreLost = r.ReadBoolean(),
                    Victory = r.ReadBoolean(), Table = r.ReadString(),
                    Souls = r.ReadInt32(), SoulsTotal = r.ReadInt32(), SoulsFrom = r.ReadInt32(),
                    SoulLines = r.ReadString()
                };
            });
        }

        /// <summary>
        /// Harmony postfix on RadarUI.UpdateIslandDots that draws an extra dot at the fortress
        /// center.
        /// </summary>
        [HarmonyPatch(typeof(RadarUI), "UpdateIslandDots")]
        internal static class RadarDotPatch
        {
            /// <summary>
            /// The four-underscore parameter is Harmony's injection of the private field
            /// _islandDots.
            /// </summary>
            private static void Postfix(RadarUI __instance, MapDot[] ____islandDots)
            {
                // Skips the patch when there is no island or no existing dot to copy.
                if (Instance == null || !Instance.Exists || ____islandDots == null || ____islandDots.Length == 0) return;
                // Rebuilds when the dot was never made or its Image has been destroyed.
                if (_dot == null || !(Image)AccessTools.Field(typeof(MapDot), "_dot").GetValue(_dot))
                {
                    // Clones the first island dot's image under the same parent so it gets the
                    // same look and layout, then recolours it orange with zero alpha.
                    Image img = (Image)AccessTools.Field(typeof(MapDot), "_dot").GetValue(____islandDots[0]);
                    if (!img) return;
                    GameObject go = Instantiate(img.gameObject, img.transform.parent);
                    go.GetComponent<Image>().color = new Color(1f, 0.55f, 0.1f, 0f);
                    _dot = new MapDot();
                    AccessTools.Field(typeof(MapDot), "_dot").SetValue(_dot, go.GetComponent<Image>());
                }
                // Lets the radar place the cloned dot at the fortress center the same way it
                // places island dots.
                UpdateDot.Invoke(__instance, new object[] { _dot, Instance.Center });
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Config set to Always or the test flag unlock it at once; otherwise it takes the final
        /// boss kill.
        /// </summary>
        public static bool HostUnlocked => ForceForTest || Unlock.Value == IslandUnlock.Always ||
                  (NPCManager.Instance && NPCManager.Instance.FinalBossKilled);
        /// <summary>
        /// Clients cannot see the host's config or boss state, so they read IslandOpen from the
        /// replicated siege view instead.
        /// </summary>
        public static bool Unlocked =>
            !InstanceFinder.IsServerStarted ? Siege.Instance && Siege.Instance.View.IslandOpen : HostUnlocked;

        /// <summary>
        /// Horizontal distance check: a point 30 m east of Center with the default radius gives 900
        /// ≤ 1296, so true; always false with no island.
        /// </summary>
        public bool OnIsland(Vector3 p, float radius = IslandRadius)
        {
            if (!Exists) return false;
            Vector3 d = p - Center;
            d.y = 0f;
            return d.sqrMagnitude <= radius * radius;
        }

        // ----- lifecycle ------------------------------------------------------------

        private void Update()
        {
            // Registers the broadcasts again for each new NetworkManager, so handlers follow a
            // manager that is replaced.
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                nm.ClientManager.RegisterBroadcast<RoundResult>(delegate (RoundResult r, Channel ch)
                {
                    // Only stored here; Update shows it once the reveal has stopped playing.
                    _pendingResult = r;
                });
                // The sender is matched by connection owner; Pull 2 repairs the core, any other
                // value toggles the start gate; the trailing true is FishNet's
                // requireAuthentication flag.
                nm.ServerManager.RegisterBroadcast<GateRequest>(Net.Safe<GateRequest>(delegate (NetworkConnection conn, GateRequest req, Channel ch)
                {
                    Player who = PlayerManager.Players.FirstOrDefault((Player p) => p && p.Owner == conn);
                    if (req.Pull == 2) Siege.Instance.ServerRepairCore(who);
                    else ServerToggleStart(who);
                }), true);
                // Clears the island as soon as the local client starts stopping.
                nm.ClientManager.OnClientConnectionState += delegate (ClientConnectionStateArgs a)
                {
                    if (a.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopping) Despawn();
                };
            }

            // Held back while Reveal plays so the two do not show together.
            if (_pendingResult.HasValue && !Reveal.Playing) { ShowResults(_pendingResult.Value); _pendingResult = null; }

            // Needs a started client, a local player and either a current main island or a spawned
            // fortress; a non-host also needs the siege view to exist, since Unlocked reads from
            // it.
            bool clientUp = InstanceFinder.IsClientStarted && Player.LocalPlayer && (Island.CurIsland || _root)
                         && (InstanceFinder.IsServerStarted || (bool)Siege.Instance && Siege.Instance.HasView);
            bool unlocked = clientUp && Unlocked;
            // Queues the reveal only on a false-to-true flip while the client was already up the
            // previous frame.
            if (unlocked && !_wasUnlocked && _wasUnlockedKnown && Unlock.Value == IslandUnlock.AfterBoss) Reveal.Instance.Queue();
            _wasUnlocked = unlocked;
            _wasUnlockedKnown = clientUp;

            // Locking, or losing the client, removes the island.
            if (!unlocked) { Despawn(); return; }

            // NaN in x or z marks the main island position as unknown, and nothing is placed then.
            Vector3 cur = MainIslandPos();
            bool mainKnown = !float.IsNaN(cur.x) && !float.IsNaN(cur.z);
            // While a round is on, the fortress stays where it is even if the main island moves.
            bool siegeUp = Siege.Instance && Siege.Instance.ViewActive;
            // A NaN anchor means the island was never placed; otherwise a shift of more than 1 m
            // counts, e.g. 2 m gives 4 > 1.
            bool moved = float.IsNaN(_anchor.x) || (cur - _anchor).sqrMagnitude > 1f;
            // Re-anchors on first placement, or when the main island moved while no round is on;
            // the old island is cleared and rebuilt below in the same frame.
            if (mainKnown && (_root == null || (!siegeUp && moved)))
            {
                _anchor = cur;
                Center = PickCenter(_anchor);
                Despawn();
            }

            if (!_root)
            {
                // Without a known main island there is no place to build, so the frame ends here.
                if (!mainKnown) return;
                Spawn();
            }

            BringJoinersIn();
            RescueFromBelow();

            // A sentence the first time the player gets close to the island.
            if (!_welcomed && Player.LocalPlayer && Player.LocalPlayer.Transform &&
                OnIsland(Player.LocalPlayer.Transform.position, 48f))
            { _welcomed = true; Banner(L10n.T("islandWelcome"), 4f); }

            // Only the host runs the gate countdown.
            if (InstanceFinder.IsServerStarted) ServerReadyCheck();
        }

        /// <summary>A player who joins while a round is on and is still far out at sea is
        /// brought to the island, once, and only within a minute of the island going up.</summary>
        private void BringJoinersIn()
        {
            Player me = Player.LocalPlayer;
            if (_broughtIn || !_root || !me || !me.Transform) return;
            // Only while a round is on.
            bool road = InstanceFinder.IsServerStarted
                ? (bool)Siege.Instance && Siege.Instance.ServerActive
                : (bool)Siege.Instance && Siege.Instance.ViewActive;
            if (!road) { _broughtIn = true; return; }
            if (Time.time - _placedAt > 60f) { _broughtIn = true; return; }
            // Players within 150 m are left where they are; the test compares squared distances.
            if ((me.Transform.position - Center).sqrMagnitude < 150f * 150f) { _broughtIn = true; return; }
            _broughtIn = true;
            // Uses the grounded RespawnPos, e.g. a player 200 m out, 20 s after the island went up
            // during a round, is moved there.
            me.LocalTeleport(RespawnPos, 0f, true);
            Banner(L10n.T("islandWelcome"), 3f);
            BuildSystem.Log.LogInfo($"Joined a round in progress: brought the player to the island at {RespawnPos}.");
        }

        // ----- under the island ------------------------------------------------------
        // A player on the island with no floor under the feet, but a floor above them,
        // is put back up onto the lowest such floor - checked twice a second.
        private void RescueFromBelow()
        {
            Player me = Player.LocalPlayer;
            // Runs at most twice a second and only for an active local player.
            if (!_root || !me || !me.Transform || !me.Transform.gameObject.activeInHierarchy || Time.time < _nextRescue) return;
            _nextRescue = Time.time + 0.5f;
            Vector3 p = me.Transform.position;
            bool onIsland = OnIsland(p, BuildRadius);
            // Does nothing off the island or when there is ground within 8 m below the feet.
            if (!onIsland || Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, 8f, GameInfo.LevelLayer)) return;
            // A floor above our feet: we are below it.
            List<RaycastHit> stick = Physics.RaycastAll(new Vector3(p.x, Center.y + 40f, p.z), Vector3.down, 80f, GameInfo.LevelLayer)
                .Where(h => h.point.y > p.y + 0.3f).ToList();
            if (stick.Count == 0) return;
            // The lowest floor above is the one the player is directly under.
            Vector3 up = stick.OrderBy(h => h.point.y).First().point;
            // Feet on the floor, heading kept.
            me.LocalTeleport(up + Vector3.up * StandHeight, me.Transform.eulerAngles.y, true);
            BuildSystem.Log.LogInfo($"Under the island at {p - Center:F1}: back up to {up - Center:F1}.");
            AutoTest.Count("rescued_from_below", 1);
        }

        /// <summary>
        /// Falls back to Island.IslandPos when the island-info lookup throws.
        /// </summary>
        private static Vector3 MainIslandPos()
        {
            try { return IslandManager.GetIslandInfo((int)OnlineIslandManager.CurIsland).IslandPosition; }
            catch { return Island.IslandPos; }
        }

        /// <summary>
        /// Pushes the fortress 230 m away from the average of the known islands: with the current
        /// island at (100,0,0) and the centroid at the origin, the center becomes (330,0,0).
        /// </summary>
        private static Vector3 PickCenter(Vector3 cur)
        {
            // Away from the centroid of the known islands, out into the open sea.
            Vector3 sum = Vector3.zero; int n = 0;
            // Reads at most 16 islands and stops at the first missing one; each lookup that throws
            // also counts as missing.
            for (int i = 0; i < 16; i++)
            {
                IslandInfo info = null;
                try { info = IslandManager.GetIslandInfo(i); } catch { }
                if (info == null) break;
                try { sum += info.IslandPosition; n++; } catch { }
            }
            Vector3 dir = n > 0 ? cur - sum / n : Vector3.forward;
            dir.y = 0f;
            // When the current island sits on the centroid, the direction falls back to +z.
            if (dir.sqrMagnitude < 1f) dir = Vector3.forward;
            Vector3 c = cur + dir.normalized * Offshore;
            c.y = 0f;
            return c;
        }

        private void Spawn()
        {
            // Takes a local offset in the parent's frame and converts it to world space before
            // Keepers.Make; failed makes are not listed.
            void Keeper(Transform at, Vector3 local, float yaw, string clothes, string role, Action talk)
            {
                Keeper k = BranoVo.Keepers.Make(at, at.TransformPoint(local), yaw, clothes, role, talk);
                if (k) Keepers.Add(k);
            }

            // The root sits at Center, and Sink later offsets it; DontDestroyOnLoad keeps it
            // across scene loads until Despawn.
            _root = new GameObject("FortressIsland");
            _root.layer = BuildSystem.PieceLayer;
            _root.transform.position = Center;
            _placedAt = Time.time;
            _broughtIn = false;
            _sink = 0f;
            DontDestroyOnLoad(_root);

            // The island itself, walkable through its own collider.
            GameObject deck = Models.Attach("FortressIsland", _root.transform,
                new Vector3(60f, 2f, 60f), new Vector3(0f, 0.2f, 0f), true);
            MeshFilter top = deck.GetComponent<MeshFilter>();
            MeshCollider walk = deck.AddComponent<MeshCollider>();
            // Uses the model's collider mesh built without the NotSolid parts when there is one,
            // else the render mesh; with no mesh the collider stays empty.
            if (top != null && top.sharedMesh) walk.sharedMesh = Models.ColliderOf("FortressIsland", NotSolid) ?? top.sharedMesh;
            // The spit's palms and the pool's tree, out of the collider - see IslandDecor.
            Decor = _root.AddComponent<IslandDecor>();
            // Decor layout comes from a text file next to the models; InPool depends on it.
            Decor.Load(Path.Combine(Models.Dir, "FortressIsland.decor.txt"));

            // ----- Market block: a stand, the stall it is painted on, and the door. ------
            GameObject market = Station("MarketStall", MarketLocal, MarketYaw, out Vector3 mktPos);
            MarketPos = mktPos;
            // A warm lamp over the counter.
            Lamp(market.transform, new Vector3(0f, 2.15f, 0.6f), new Color(1f, 0.9f, 0.75f), 4.5f, 0.9f, false);

            // Grounded point 1.6 m out along the stall's forward.
            CounterPos = Ground(market.transform.TransformPoint(new Vector3(0, 0f, 1.6f)));
            GameObject counter = new GameObject("StallCounter") { layer = BuildSystem.PieceLayer };
            counter.transform.SetParent(market.transform, false);
            counter.transform.localPosition = new Vector3(0f, 0.2f, 0.6f);
            BoxCollider bx = counter.AddComponent<BoxCollider>();
            // A trigger 3 m wide with its center 1.3 m up, sized by StandHeight, that hosts the
            // SellCounter component.
            bx.isTrigger = true; bx.size = new Vector3(3f, StandHeight, 1f); bx.center = new Vector3(0, 1.3f, 0);
            counter.AddComponent<SellCounter>();

            // ----- the Vault --------------------------------------------------------------
            VaultPos = Ground(Center + VaultLocal);
            GameObject vault = new GameObject("Vault");
            vault.layer = BuildSystem.PieceLayer;
            vault.transform.SetParent(_root.transform, false);
            vault.transform.position = VaultPos;
            vault.transform.rotation = Quaternion.Euler(0f, VaultYaw, 0f);
            GameObject vaultModel = Models.Attach("Vault", vault.transform,
                new Vector3(4f, 2.6f, 3.4f), new Vector3(0f, 1.3f, 0f), true);
            MeshFilter vmf = vaultModel.GetComponent<MeshFilter>();
            // Uses a mesh collider when the model has a mesh, a box otherwise.
            if (vmf != null && vmf.sharedMesh) vaultModel.AddComponent<MeshCollider>().sharedMesh = vmf.sharedMesh;
            else vaultModel.AddComponent<BoxCollider>();

            // The seaward end: something from the cart falls out here.
            GameObject chute = new GameObject("VaultChute") { layer = BuildSystem.PieceLayer };
            chute.transform.SetParent(vault.transform, false);
            chute.transform.localPosition = new Vector3(0f, 1f, 2.15f);
            BoxCollider cb = chute.AddComponent<BoxCollider>();
            cb.isTrigger = true; cb.size = new Vector3(1.6f, 2f, 0.9f);
            chute.AddComponent<VaultChute>();

            // ----- Smithy block: counter, grinder and rack towards THIS room -------------
            GameObject smithy = Station("Smithy", SmithyLocal, SmithyYaw, out Vector3 smiPos);
            SmithyPos = smiPos;
            // Warm firelight out of the open mouth and the chimney over the grinder.
            Lamp(smithy.transform, new Vector3(0f, 2.3f, 0.2f), new Color(1f, 0.9f, 0.75f), 4.5f, 1.4f, false);
            // The second lamp is orange and flickers.
            Lamp(smithy.transform, new Vector3(1.25f, 1.25f, -0.9f), new Color(1f, 0.5f, 0.15f), 3.5f, 2.2f, true);

            GameObject smithyCounter = new GameObject("SmithyCounter") { layer = BuildSystem.PieceLayer };
            smithyCounter.transform.SetParent(smithy.transform, false);
            BoxCollider sb = smithyCounter.AddComponent<BoxCollider>();
            sb.isTrigger = true; sb.size = new Vector3(2.2f, 1.4f, 1.5f); sb.center = new Vector3(0f, 1f, 0.55f);
            smithyCounter.AddComponent<SmithyCounter>();

            Rack = new GameObject("WeaponRack").transform;
            Rack.SetParent(smithy.transform, false);
            Rack.gameObject.AddComponent<WeaponRack>();

            // Three keepers, one per block, plus the one at the lighthouse.
            Keepers.Clear();
            Keeper(market.transform, new Vector3(0f, 0.1f, -0.4f), MarketYaw, "_kioskLady", "Market",
                delegate { StallMenu.Instance.Open(); });
            Keeper(smithy.transform, new Vector3(-0.4f, 0.12f, -0.55f), SmithyYaw, "_gunStoreClerc", "Smith",
                delegate { VaultUI.Instance.Open(VaultUI.Desk.Smith); });
            Keeper(vault.transform, new Vector3(1.3f, 0.26f, -0.05f), VaultYaw, "_military", "Vault",
                delegate { VaultUI.Instance.Open(VaultUI.Desk.Quartermaster); });
            // The lighthouse keeper stands on the root, so its grounded world point is turned back
            // into root-local for the helper.
            Vector3 kp = Ground(Center + KeeperLocal);
            Keeper(_root.transform, _root.transform.InverseTransformPoint(kp), 200f, "_lighthouseKeeper", "Lighthouse",
                delegate { if (KeeperMenu.Instance) KeeperMenu.Instance.Toggle(); });

            // ----- the record board, at the crossroads the two doors open onto ----------
            GameObject board = new GameObject("RecordBoard") { layer = BuildSystem.PieceLayer };
            board.transform.SetParent(_root.transform, false);
            // Grounded and turned 35° toward the crossroads.
            board.transform.SetPositionAndRotation(Ground(Center + BoardLocal), Quaternion.Euler(0f, BoardYaw, 0f));
            board.AddComponent<RecordBoard>();

            // The lighthouse stands on the ground under the core.
            _lighthouseLocal = (Physics.Raycast(CorePos + Vector3.up * 2f, Vector3.down, out RaycastHit g, 6f, GameInfo.LevelLayer)
                ? g.point : CorePos) - Center;

            BuildSystem.Log.LogInfo($"Fortress island at {Center} (off island at {_anchor}).");
        }

        // One working lamp per station, placed in the station's own frame.
        private static void Lamp(Transform station, Vector3 local, Color c, float range, float intensity, bool flicker)
        {
            GameObject go = new GameObject("Lamp");
            go.transform.SetParent(station, false);
            go.transform.localPosition = local;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point; light.color = c; light.range = range;
            light.intensity = intensity; light.shadows = LightShadows.None;
            if (flicker) go.AddComponent<Flicker>();
        }

        /// <summary>
        /// Finds level ground within 20 m above or below p, and returns p unchanged when there is
        /// none.
        /// </summary>
        private Vector3 Ground(Vector3 p)
        {
            return Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out RaycastHit h, 40f, GameInfo.LevelLayer) ? h.point : p;
        }

        /// <summary>
        /// Grounds the station, turns it by yaw and fits the model into a 3 × 2.5 × 2.5 box with a
        /// mesh or box collider.
        /// </summary>
        private GameObject Station(string model, Vector3 local, float yaw, out Vector3 pos)
        {
            pos = Ground(Center + local);
            GameObject at = new GameObject(model);
            at.layer = BuildSystem.PieceLayer;
            at.transform.SetParent(_root.transform, false);
            at.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            GameObject body = Models.Attach(model, at.transform, new Vector3(3f, 2.5f, 2.5f), new Vector3(0f, 1.25f, 0f), true);
            MeshFilter mf = body.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh) body.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
            else body.AddComponent<BoxCollider>();
            return at;
        }

        /// <summary>
        /// Unity destroys at the end of the frame, but _root is nulled at once so Exists reads
        /// false right away.
        /// </summary>
        private void Despawn()
        {
            if (_root) Destroy(_root);
            _root = null;
        }

        /// <summary>A start countdown is running.</summary>
        public bool Starting => _startAt > 0f;
        /// <summary>Server: a player at the lighthouse pulls or cancels the gate.</summary>
        public void ServerToggleStart(Player who)
        {
            FortressPlugin fp = FortressPlugin.Instance;
            if (!who || !who.Transform || fp == null || fp.Running || !_root) return;
            if ((who.Transform.position - LighthousePos).sqrMagnitude > 7f * 7f) return;   // at the beacon
            if (_startAt > 0f) { _startAt = -1f; Fx.Announce("gateCancelled", 0); AutoTest.Count("gate_cancelled", 1); return; }
            _startAt = Time.time + ReadySeconds;
            Fx.Announce("gatePulled", Mathf.RoundToInt(ReadySeconds));
            AutoTest.Count("gate_pulled", 1);
        }

        /// <summary>Server: counts the gate down and starts the round when it runs out.</summary>
        private void ServerReadyCheck()
        {
            FortressPlugin fp = FortressPlugin.Instance;
            bool can = fp != null && !fp.Running && _root && _startAt >= 0f;
            if (!can) { _startAt = -1f; Siege.Instance.ServerReady(0, 0, 0); return; }
            float wait = _startAt - Time.time;
            // Shows at least 1: 3.2 s left displays 4, 0.1 s displays 1, and on the frame it runs
            // out the round starts at the core.
            Siege.Instance.ServerReady(0, 0, Mathf.Max(1, Mathf.CeilToInt(wait)));
            if (wait <= 0f) { _startAt = -1f; fp.StartRound(CorePos); }
        }

        // ----- where the sea lets things onto the reef -------------------------------

        public bool WalkerSpawn(out Vector3 pos) => WalkerSpawn(-1, out pos);
        /// <param name="gap">which approach window (one of the three channels between the
        /// merchant blocks), or -1 for a random one</param>
        public bool WalkerSpawn(int gap, out Vector3 pos)
        {
            for (int i = 0; i < 10; i++)
            {
                float a = (GapAngles[gap >= 0 ? gap % GapAngles.Length : UnityEngine.Random.Range(0, GapAngles.Length)] + UnityEngine.Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                // 22–29 m out, around the 27 m BuildRadius edge.
                float r = UnityEngine.Random.Range(22f, 29f);
                Vector3 from = Center + new Vector3(Mathf.Cos(a) * r, 10f, Mathf.Sin(a) * r);
                // Casts from 10 m up for 20 m and needs a hit at least 0.2 m above the water; the
                // spot is lifted 0.8 m.
                if (Physics.Raycast(from, Vector3.down, out RaycastHit h, 20f, GameInfo.LevelLayer) &&
                    h.point.y > WaterManager.GetWaterHeight(h.point) + 0.2f)
                { pos = h.point + Vector3.up * 0.8f; return true; }
            }
            // All ten tries missed dry ground.
            pos = default; return false;
        }

        /// <summary>Spitters hang off the outer edge, in the water.</summary>
        public Vector3 SpitterSpot()
        {
            // Picks a random sector with ±25° jitter, 27.5–29.5 m out and 0.35 m below the water
            // surface.
            float a = (GapAngles[UnityEngine.Random.Range(0, GapAngles.Length)] + UnityEngine.Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
            float r = UnityEngine.Random.Range(27.5f, 29.5f);
            Vector3 p = Center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            p.y = WaterManager.GetWaterHeight(p) - 0.35f;
            return p;
        }

        public Vector3 SeaSpawn()
        {
            // Just off the island's edge, below the water line.
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // 38–45 m out, past the 36 m IslandRadius, and 0.6 m under water.
            float r = UnityEngine.Random.Range(38f, 45f);
            Vector3 p = Center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            p.y = WaterManager.GetWaterHeight(p) - 0.6f;
            return p;
        }

        public void Banner(string text, float seconds) { Hud.Banner(text, seconds); }

        // ----- round results ---------------------------------------------------------

        private void ShowResults(RoundResult r)
        {
            // What was earned this round, and what the vault now holds.
            string soulLine = r.Souls > 0
                ? L10n.T("soulSettleFrom", r.SoulsFrom, r.Waves) + "\n" + r.SoulLines + "\n" + L10n.T("soulSettleHint")
                : L10n.T("soulSettleNone");

            // A new panel replaces one still lingering.
            if (_results) Destroy(_results);
            if (!Hud.Font) return;

            Vector2 mid = new Vector2(0.5f, 0.5f), topMid = new Vector2(0.5f, 1f);
            // Players sorted by melee plus turret kills.
            var rows = Stats.Parse(r.Table).OrderByDescending(x => x.Kills + x.TurretKills).ToList();
            var mvp = Mvps(rows);
            // Panel height: 3 rows with MVP tags gives 512 + 120 + 64 + 66 = 762.
            float total = 512 + 40 * rows.Count + (mvp.Count > 0 ? 64 : 0) + 66;
            _results = Hud.Box(Hud.Root, mid, new Vector2(0f, 20f), new Vector2(1000f, total), Hud.PanelSolid, 26f, "Ui").gameObject;
            Transform p = _results.transform;
            float y = 0f;

            // Title bar: gold for a victory, red otherwise.
            Image header = Hud.Box(p, topMid, new Vector2(0f, -10f), new Vector2(980f, 104f), r.Victory ? new Color(0.5f, 0.36f, 0.05f, 0.95f) : new Color(0.42f, 0.09f, 0.07f, 0.9f), 20f, "Ui");
            Hud.Label(header.transform, L10n.T(r.Victory ? "resultVictoryTitle" : r.CoreLost ? "resultCoreTitle" : "resultWipeTitle"),
                44f, mid, new Vector2(0f, 10f), new Vector2(940f, 60f), TextAlignmentOptions.Center, null, true);
            Hud.Label(header.transform, r.NewRecord ? "<color=" + Hud.Hex(Hud.Gold) + ">★ " + L10n.T("resultRecordShort") + " ★</color>"
                                     : L10n.T("resultBest", r.Best),
                22f, mid, new Vector2(0f, -28f), new Vector2(940f, 30f), TextAlignmentOptions.Center, Hud.Muted, r.NewRecord);
            // Running y offset from the top of the panel; each block moves it down by its height
            // plus a gap.
            y -= 132f;
            (string, string)[] tiles = { (r.Waves.ToString(), L10n.T("tileWaves")), (r.Kills.ToString(), L10n.T("tileKills")), (r.Built.ToString(), L10n.T("tileBuilt")) };
            for (int i = 0; i < 3; i++)
            {
                // Three stat tiles at x = -316, 0 and 316, the first in the accent colour.
                Image tile = Hud.Box(p, topMid, new Vector2((i - 1) * 316f, y - 6f), new Vector2(300f, 108f), Hud.Raised, 16f, "Ui", topMid);
                Hud.Label(tile.transform, tiles[i].Item1, 52f, topMid, new Vector2(0f, -6f), new Vector2(290f, 64f),
                          TextAlignmentOptions.Center, i == 0 ? Hud.Accent : Hud.Ink, true);
                Hud.Label(tile.transform, tiles[i].Item2, 21f, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(290f, 30f), TextAlignmentOptions.Bottom, Hud.Muted);
            }
            y -= 128f;

            // Its own note between the tiles and the table, with the amount brought up.
            Image note = Hud.Box(p, topMid, new Vector2(0f, y), new Vector2(940f, 144f), new Color(0.16f, 0.13f, 0.05f, 0.95f), 16f, "Ui", topMid);
            Hud.Label(note.transform, L10n.T("soulSettleTitle"), 24f, new Vector2(0f, 1f), new Vector2(18f, -10f), new Vector2(420f, 30f), TextAlignmentOptions.Left, Hud.Gold, true);
            Hud.Label(note.transform, soulLine, 16f, new Vector2(0f, 1f), new Vector2(18f, -46f), new Vector2(580f, 92f), TextAlignmentOptions.TopLeft, Hud.Ink);
            Hud.Label(note.transform, $"<size=165%><color={Hud.Hex(Hud.Gold)}><b>{"+" + r.Souls}</b></color></size>", 34f, new Vector2(1f, 1f), new Vector2(-24f, -34f), new Vector2(320f, 66f), TextAlignmentOptions.Center);
            Hud.Label(note.transform, L10n.T("soulSettleHave", r.SoulsTotal), 18f, new Vector2(1f, 0f), new Vector2(-24f, 22f), new Vector2(320f, 26f), TextAlignmentOptions.Center, Hud.Muted);
            y -= 154f;

            // Column starts in percent of the line width; Cols puts the i-th cell at cols[i]
            // through TMP pos tags.
            float[] cols = { 3f, 36f, 49f, 66f, 80f, 91f };
            string Cols(IEnumerable<string> cells) => string.Concat(cells.Select((c, i) => $"<pos={cols[i]}%>{c}"));

            Image head = Hud.Box(p, topMid, new Vector2(0f, y), new Vector2(940f, 40f), Hud.Raised, 10f, "Ui", topMid);
            // The localized header is split on three spaces into its column cells.
            Hud.Label(head.transform, Cols(L10n.T("tableHeader").Split(new[] { "   " }, StringSplitOptions.None)),
                19f, mid, Vector2.zero, new Vector2(920f, 40f), TextAlignmentOptions.Left, Hud.Muted);
            y -= 46f;
            foreach (Stats.Row row in rows)
            {
                // Names longer than 16 become 15 characters plus an ellipsis, 16 in all.
                string name = row.Name.Length > 16 ? row.Name.Substring(0, 15) + "…" : row.Name;
                Hud.Label(p, Cols(new[] { "<b>" + name + "</b>", row.Kills.ToString(), row.TurretKills.ToString(),
                                         row.Fished.ToString(), row.Built.ToString(), row.Downs.ToString() }),
                    22f, topMid, new Vector2(0f, y), new Vector2(920f, 38f), TextAlignmentOptions.Left, pivot: topMid);
                y -= 40f;
            }
            y -= 12f;
            if (mvp.Count > 0)
            {
                // Centres the tags: 3 tags of 300 m width with 12 spacing give x0 = -312 and
                // positions -312, 0 and 312.
                float w = 300f; float x0 = -(mvp.Count - 1) * (w + 12f) / 2f;
                for (int i = 0; i < mvp.Count; i++)
                {
                    Image tag = Hud.Box(p, topMid, new Vector2(x0 + i * (w + 12f), y), new Vector2(w, 50f), new Color(0.35f, 0.26f, 0.06f, 0.75f), 25f, "Ui", topMid);
                    Hud.Label(tag.transform, "<color=" + Hud.Hex(Hud.Gold) + "><b>" + mvp[i].Item1 + "</b></color>  " + mvp[i].Item2,
                              20f, mid, Vector2.zero, new Vector2(w - 16f, 50f), TextAlignmentOptions.Center);
                }
                y -= 64f;
            }
            Hud.Label(p, Hud.Keys(L10n.T("resultAgain") + "　·　" + L10n.T("resultClose")), 22f,
                      new Vector2(0.5f, 0f), new Vector2(0f, 22f), new Vector2(940f, 34f), TextAlignmentOptions.Center, Hud.Muted);
            // Built hidden; LateUpdate shows it while the timer runs and the player is alive.
            _results.SetActive(false);                // LateUpdate decides: a death screen wins, a replay cancels the linger

            _resultsUntil = Time.time + ResultsSeconds;
            Hud.HideBanner();
            Fx.Sound(r.NewRecord ? "CasinoWinEpic" : "Death", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Center);
        }

        /// <summary>
        /// Setting the timer to 0 makes LateUpdate hide the panel.
        /// </summary>
        public void CloseResults() { _resultsUntil = 0; }

        /// <summary>
        /// Builds (title, player) pairs; empty with no rows, or with a single row unless AutoTest
        /// is running.
        /// </summary>
        private static List<(string, string)> Mvps(List<Stats.Row> rows)
        {
            var list = new List<(string, string)>();
            if (rows.Count == 0 || (rows.Count < 2 && !AutoTest.Running)) return list;
            // Skips any category whose best value is 0.
            void Add(string key, Stats.Row best, int value)
            { if (best != null && value > 0) list.Add((L10n.T(key), best.Name + " (" + value + ")")); }
            Stats.Row melee = rows.OrderByDescending(x => x.Kills).First(); Add("mvpKills", melee, melee.Kills);
            // Turret kills decide the builder, Built breaks ties, and the turret-kill count is
            // what is shown.
            Stats.Row builder = rows.OrderByDescending(x => x.TurretKills).ThenByDescending(x => x.Built).First(); Add("mvpBuilder", builder, builder.TurretKills);
            Stats.Row fisher = rows.OrderByDescending(x => x.Fished).First(); Add("mvpFisher", fisher, fisher.Fished);
            // Fewest downs wins, most kills break ties; listed only when that player was never
            // downed.
            Stats.Row survivor = rows.OrderBy(x => x.Downs).ThenByDescending(x => x.Kills).First();
            if (survivor.Downs == 0) list.Add((L10n.T("mvpSurvivor"), survivor.Name));
            return list;
        }

        /// <summary>
        /// Runs after Update, so results built this frame are shown or hidden in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            bool dead = Player.LocalPlayer && !PlayerManager.AlivePlayers.Contains(Player.LocalPlayer);
            // While the local player is dead the timer keeps being pushed out, so the panel waits
            // instead of expiring.
            if (dead && Time.time < _resultsUntil) _resultsUntil = Time.time + ResultsSeconds;
            if (Siege.Instance && Siege.Instance.ViewActive) _resultsUntil = 0f;   // a new round claims the banner
            // Hidden while dead or after the timer; shown otherwise.
            if (_results) _results.SetActive(!dead && Time.time < _resultsUntil);
        }
    }
}
