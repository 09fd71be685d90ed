/*
 * Places a fortress island out at sea off the main island once it is unlocked, keeps every
 * client's copy at the host's spot, and runs the gate, rescue and results-panel parts of a defence
 * round around it. Each frame Update registers the network handlers once per network manager,
 * works out whether the island should exist and where, then spawns or despawns it. The host also
 * rebroadcasts the island's centre, and the local player is brought in or rescued from the water
 * or from under the terrain. Spawn builds everything under one root object, so Despawn only
 * destroys that root. A client's gate pull reaches ServerToggleStart, ServerReadyCheck starts the
 * round when the countdown ends, and a RoundResult broadcast waits until the reveal is over before
 * ShowResults builds the panel and a coroutine rolls its numbers up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet.Serializing;
using BepInEx.Configuration;
using HarmonyLib;

namespace BranoVo {
  /// <summary>
  /// Awake stores the live component in Instance, which the radar patch and other code read.
  /// </summary>
  public class FortressIsland : MonoBehaviour {
    public static FortressIsland Instance;
    public static ConfigEntry<IslandUnlock> Unlock;
    public static bool ForceForTest;
    /// <summary>
    /// Host-side test: a test flag, the config set to Always, or the final boss killed according to
    /// NPCManager.
    /// </summary>
    public static bool HostUnlocked =>
      ForceForTest || Unlock.Value == IslandUnlock.Always || (NPCManager.Instance && NPCManager.Instance.FinalBossKilled);
    /// <summary>
    /// The host decides from its own state, while a client only knows what the siege view reports,
    /// so a client reads false until that view exists.
    /// </summary>
    public static bool Unlocked => FishNet.InstanceFinder.IsServerStarted
      ? HostUnlocked
      : Siege.Instance && Siege.Instance.View.IslandOpen;
    /// <summary>
    /// Uses Unity object truthiness, so a destroyed root already reads as false.
    /// </summary>
    public bool Exists => _root;
    /// <summary>
    /// Set only when the island is placed: from PickCenter on the host (with y forced to 0), from
    /// the host's broadcast on clients. It ignores Sink.
    /// </summary>
    public Vector3 Center { get; private set; }
    public Vector3 CorePos => Center + CoreLocal;
    public Vector3 DockPos => Center + DockLocal;
    /// <summary>
    /// Follows the root's real position, which includes Sink, and falls back to Center when there
    /// is no island.
    /// </summary>
    public Vector3 RootPos => _root ? _root.transform.position : Center;
    public Vector3 ReadyPos => RootPos + ReadyLocal + Vector3.up * 0.5f;
    public Vector3 RespawnPos {                                                         // campfire ground, standing height included
      get {
        var at = RootPos + RespawnLocal;
        // Asks Loot.Ground from 6 m above the campfire, with 12 as its range argument. If that
        // finds nothing it uses 1.2 m above the campfire point, and in both cases StandHeight is
        // added so the player is placed standing.
        return (Loot.Ground(at + Vector3.up * 6f, 12f, out var ground) ? ground : at + Vector3.up * 1.2f) + Vector3.up * StandHeight;
      }
    }
    /// <summary>
    /// For each anchor in order it tries ring r = 0 (one sample on the anchor), then rings 1 to 4
    /// with 8 samples each at 2.2, 4.4, 6.6 and 8.8 m. That is 33 samples per anchor and at most
    /// 165 casts, and it returns the first hit more than 0.35 m above the local water. On failure,
    /// spot still holds near plus StandHeight.
    /// </summary>
    public bool TrySafePlayerSpot(Vector3 near, out Vector3 spot) {                      // never drop a player in the sea: platform first, then ground under near, then FALSE
      spot = near + Vector3.up * StandHeight;
      if (!_root) return false;
      // The campfire, the ground under the ready plate, the core and the plate come before the
      // caller's own point, so a landing on the platform is preferred.
      Vector3[] anchors = { RootPos + RespawnLocal, ReadyPos - Vector3.up * 0.5f, CorePos, RootPos + ReadyLocal, near };
      for (int a = 0; a < anchors.Length; a++)
        for (int r = 0; r <= 4; r++) for (int n = r == 0 ? 1 : 8, k = 0; k < n; k++) {
          float ang = k * Mathf.PI * 2f / n;
          Vector3 o = anchors[a] + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (r * 2.2f);
          // Starts 40 m above the root's real height, so it clears the island even when sunk, and
          // reaches 50 m below it.
          if (Physics.Raycast(new Vector3(o.x, RootPos.y + 40f, o.z), Vector3.down, out var h, 90f, (int)GameInfo.LevelLayer)
              && h.point.y > WaterManager.GetWaterHeight(h.point) + 0.35f) { spot = h.point + Vector3.up * StandHeight; return true; }
        }
      return false;
    }
    /// <summary>
    /// These offsets are added to Center or RootPos without rotation, which holds because the root
    /// is created with identity rotation and never turned here.
    /// </summary>
    public static readonly Vector3 CoreLocal = new Vector3(0f, 1.45f, 0f);              // just above the highest stone (core height 1.4)
    public static readonly Vector3 ReadyLocal = new Vector3(0f, 1.46f, -4.5f);          // ready plate, top of the stone arc, in front of the core (aligned with it)
    public static readonly Vector3 DockLocal = new Vector3(0f, 0.6f, -36f);             // boat berth, south of the island, prefab-local frame
    public static readonly Vector3 RespawnLocal = new Vector3(0.5f, 0f, -18.5f);        // campfire
    public static readonly Vector3 VaultLocal = new Vector3(-8f, 0f, -17f);             // Hub Vault: west half, inside the stockade
    public const float VaultYaw = 90f;                                                  // door faces east, away from the gate
    public static readonly Vector3 MarketLocal = new Vector3(5.5f, 0f, -16.8f);         // earth clearing out east, inside the stockade, behind the Smithy
    public const float MarketYaw = -90f;                                                // counter opens west
    public static readonly Vector3 SmithyLocal = new Vector3(6.2f, 0f, -10.8f);         // east of the gate, in the earth clearing
    public const float SmithyYaw = -90f;                                                // counter opens west
    public static readonly Vector3 KeeperLocal = new Vector3(-2.6f, 0f, -3.4f);         // inside the arc, just northwest of the core
    public static readonly Vector3 BoardLocal = new Vector3(3.6f, 0f, -6.2f);           // the plaza boards
    public const float BoardYaw = 35f;                                                  // face NE into the plaza, not out at the sea
    /// <summary>
    /// Each entry is a local offset paired with a yaw in degrees.
    /// </summary>
    public static readonly (Vector3, float)[] RestSpots = {
      (new Vector3(-8.2f, 0f, -12.9f), 90f), (new Vector3(9.6f, 0f, -13.9f), -90f), (new Vector3(-7f, 0f, -21f), 100f),
    };
    public const float SmithyRoofTilt = 10f;                                            // pitch of the Smithy roof
    public enum NestOn { Lighthouse, Island, Smithy }                                   // what a gull nest sits on: lighthouse, island, Smithy roof
    /// <summary>
    /// Each entry is a surface kind, a local position, a yaw and a uniform scale. Spawn rotates
    /// Lighthouse positions by 180° about the lighthouse base and tilts Smithy ones by
    /// SmithyRoofTilt.
    /// </summary>
    public static readonly (NestOn, Vector3, float, float)[] NestSpots = {
      (NestOn.Lighthouse, new Vector3(0.5f, 4.36f, 0.866f), 30f, 1f),  (NestOn.Lighthouse, new Vector3(-0.5f, 4.36f, 0.866f), -30f, 1f),
      (NestOn.Island, new Vector3(1.4f, 1.23f, -28.5f), VaultYaw, 0.85f),  (NestOn.Island, new Vector3(1.4f, 1.23f, -36.5f), VaultYaw, 0.85f),
      (NestOn.Smithy, new Vector3(-1.1f, 2.881f, -0.5f), 0f, 1f),
    };
    /// <summary>
    /// Cleared and refilled on each Spawn, and its transforms are destroyed with the root.
    /// </summary>
    public readonly System.Collections.Generic.List<UnityEngine.Transform> GullNests = new System.Collections.Generic.List<UnityEngine.Transform>();
    public const float BuildRadius = 27f;                                               // the map island's footprint
    public const float IslandRadius = 36f;                                              // pads, game rules, "am I at the fortress"; before the 38m sea-spawn ring
    /// <summary>
    /// These are read as math angles with x = cos and z = sin, so 0° points along +x and 90° along
    /// +z. This is a different convention from the Unity yaw of the same number.
    /// </summary>
    public static readonly float[] GapAngles = { VaultYaw, 210f, 330f };                   // the arc hole (east) and the cannon gaps (sw/nw)
    private const float ReadySeconds = 5f;
    /// <summary>
    /// Distance in metres from the main island to the fortress centre along PickCenter's chosen
    /// direction.
    /// </summary>
    private const float Offshore = 230f;                                                // distance from the main island
    /// <summary>
    /// Passed to Models.ColliderOf when building the island's collision mesh.
    /// </summary>
    public static readonly string[] NotSolid = {
      "White", "IslBuoyRed", "IslCord", "IslStarfish", "IslShell", "IslFlowerA", "IslFlowerB",
      "VkPetalA", "VkPetalB", "VkPetalC", "VkLeaf", "VkLit", "IslLampGlow",
    };
    /// <summary>
    /// NaN marks "not placed yet". Update's firstSpawn and stormMoved tests rely on it.
    /// </summary>
    Vector3 _anchor = new Vector3(float.NaN, 0f, 0f);                                   // the main island the fortress sits off
    Vector3 _sentCenter = new Vector3(float.NaN, 0f, 0f);
    Vector3 _lighthouseLocal;                                                           // gull nests ride with the tower wherever the island sits
    /// <summary>
    /// Positive values lower the root below Center.
    /// </summary>
    float _sink;                                                                        // vertical offset (0 = surfaced)
    GameObject _root;
    /// <summary>
    /// Written by the IslandPlacement broadcast handler; the flag is cleared when a new client
    /// connection starts.
    /// </summary>
    Vector3 _hostCenter; bool _hasHostCenter;
    /// <summary>
    /// Time of the host's next unconditional placement broadcast, every 2 s.
    /// </summary>
    float _nextPlacement;
    float _startAt = -1f;                                                               // >0: the gate is counting down to the round starting itself
    /// <summary>
    /// The NetworkManager whose handlers are registered, so handlers are registered again only when
    /// a different manager appears.
    /// </summary>
    FishNet.Managing.NetworkManager _registeredOn;
    /// <summary>
    /// This and _wasUnlockedKnown hold the previous frame's unlock state and whether that frame was
    /// in play. The reveal fires only on a false-to-true change seen while already playing, so
    /// entering a world that is already unlocked shows no reveal.
    /// </summary>
    bool _wasUnlocked;
    GameObject _results;
    /// <summary>
    /// Time after which LateUpdate hides the results panel; 0 hides it at once.
    /// </summary>
    float _resultsUntil;
    Coroutine _resultRoll;
    /// <summary>
    /// Spawn time, used by BringJoinersIn's 60 s window.
    /// </summary>
    float _placedAt;
    /// <summary>
    /// Reset to false by each Spawn, so the join check runs once per placement.
    /// </summary>
    bool _broughtIn;
    bool _wasUnlockedKnown;
    /// <summary>
    /// Only ever set to true here, so the welcome banner on approach shows once for this
    /// component's life.
    /// </summary>
    bool _welcomed;
    /// <summary>
    /// Holds only the newest result; an older one still waiting is overwritten.
    /// </summary>
    RoundResult? _pendingResult;
    /// <summary>
    /// Throttles RescueFromBelow to one check every 0.5 s.
    /// </summary>
    float _nextRescue;
    private const float ResultsSeconds = 15f;
    /// <summary>
    /// One shared radar dot for the fortress, kept across radar refreshes.
    /// </summary>
    static MapDot _dot;
    /// <summary>
    /// Reflection handle, resolved once, for the radar's private dot-placing method.
    /// </summary>
    static readonly MethodInfo UpdateDot = AccessTools.Method(typeof(RadarUI), "UpdateDot");
    public const float StandHeight = 1.1f;
    public static readonly Vector3 BerthLocal = new Vector3(4f, 0f, -42f);              // free sea south of the prow
    /// <summary>
    /// Uses Center rather than RootPos, so it ignores Sink, and puts the point on the water
    /// surface.
    /// </summary>
    public Vector3 BerthPos { get { var p = Center + BerthLocal; p.y = WaterManager.GetWaterHeight(p); return p; } }
    public void ServerMoveBoatToBerth() => BoatManager.Instance.TryMoveBoat(BerthPos, Quaternion.identity);
    /// <summary>
    /// These four positions are set in Spawn and keep their old values after a despawn until the
    /// next Spawn.
    /// </summary>
    public Vector3 CounterPos { get; private set; }                                     // the market pad entry
    public Vector3 VaultPos { get; private set; }                                       // the Hub Vault pad entry
    /// <summary>
    /// Rotating (0, 0, 2.6) by VaultYaw 90 gives (2.6, 0, 0), so the door point is 2.6 m along +x
    /// from the pad.
    /// </summary>
    public Vector3 VaultDoor => VaultPos + (Quaternion.Euler(0f, VaultYaw, 0f) * new Vector3(0f, 0f, 2.6f));      // front of the hull
    public Vector3 MarketPos { get; private set; }                                      // the market pad
    public Vector3 SmithyPos { get; private set; }                                      // the Smithy pad
    /// <summary>
    /// A yaw of -90 turns (0, 1.2, 2.1) into (-2.1, 1.2, 0), so the counter point sits 2.1 m along
    /// -x and 1.2 m up.
    /// </summary>
    public Vector3 SmithyCounter => SmithyPos + (Quaternion.Euler(0f, SmithyYaw, 0f) * new Vector3(0f, 1.2f, 2.1f));
    public Transform Rack { get; private set; }                                         // the Smithy's weapon rack
    public IslandDecor Decor { get; private set; }
    /// <summary>
    /// False when no decor is loaded.
    /// </summary>
    public bool InPool(Vector3 p) => Decor && Decor.InPool(p);
    /// <summary>
    /// Uses the root's real position, so the gate range check follows Sink.
    /// </summary>
    public Vector3 LighthousePos => (_root ? _root.transform.position : Center) + _lighthouseLocal;

    public float Sink {                                                                 // 0 = surfaced
      get => _sink;
      // Moves the root straight away when there is one. Spawn resets the value to 0, so a sink set
      // with no island is lost.
      set { _sink = value; if (_root) _root.transform.position = Center + Vector3.down * value; }
    }

    public bool ResultsShowing => _results && _results.activeSelf;

    /// <summary>
    /// Registers FishNet serializers for the three message types. Each reader must read fields in
    /// exactly the order its writer writes them.
    /// </summary>
    static FortressIsland() {
      GenericWriter<RoundResult>.SetWrite(WriteResult);
      GenericWriter<GateRequest>.SetWrite(WriteGate);
      GenericReader<GateRequest>.SetRead(ReadGate);
      GenericWriter<IslandPlacement>.SetWrite(WritePlacement);
      GenericReader<IslandPlacement>.SetRead(ReadPlacement);
      GenericReader<RoundResult>.SetRead(ReadResult);
    }

    /// <summary>
    /// A later instance replaces an earlier one.
    /// </summary>
    void Awake() => Instance = this;
    public void Banner(string text, float seconds) => Hud.Banner(text, seconds);

    /// <summary>
    /// Horizontal distance to Center only, with height ignored. For example, an offset of (30, 20)
    /// gives 900 + 400 = 1300, more than 36² = 1296, so it is false at the default radius.
    /// </summary>
    public bool OnIsland(Vector3 p, float radius = IslandRadius) {
      if (!Exists) return false;
      var d = p - Center; d.y = 0;
      return d.sqrMagnitude <= radius * radius;
    }

    void Update() {
      var net = FishNet.InstanceFinder.NetworkManager;
      // Handlers are registered once per NetworkManager, so a new manager after a scene change
      // gets its own set.
      if (net && net != _registeredOn) {
        _registeredOn = net;
        net.ClientManager.RegisterBroadcast<RoundResult>((r, ch) => _pendingResult = r);
        net.ClientManager.RegisterBroadcast<IslandPlacement>((p, ch) => { _hostCenter = p.Center; _hasHostCenter = true; });
        // Runs on the server. The player is null if no Player owns that connection. Pull 2 asks
        // for a core repair and any other value toggles the gate.
        net.ServerManager.RegisterBroadcast<GateRequest>(Net.Safe<GateRequest>((conn, req, ch) => {
          var player = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
          if (req.Pull == 2) Siege.Instance.ServerRepairCore(player);
          else ServerToggleStart(player);
        }));
        // A fresh connection drops any host centre from an earlier session, so the island is not
        // rebuilt at a stale spot.
        net.ClientManager.OnClientConnectionState += args => {                          // joining a world: forget the island
          if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting) { _hasHostCenter = false; Despawn(); }
        };
      }
      // A result is held while the reveal plays and shown on the first frame after it ends.
      if (_pendingResult.HasValue && !Reveal.Playing) { ShowResults(_pendingResult.Value); _pendingResult = null; }
      // Playing means a started client with a local player, out in a world, and siege mode known
      // to be on.
      bool playing = FishNet.InstanceFinder.IsClientStarted && Player.LocalPlayer
                     && (Island.CurIsland || _root)                                     // only out in a world
                     && (FishNet.InstanceFinder.IsServerStarted || (Siege.Instance && Siege.Instance.HasView));   // and only while siege mode is on (the host knows right away, clients once the view arrives)
      bool unlocked = playing && Unlocked;
      if (unlocked && !_wasUnlocked && _wasUnlockedKnown && Unlock.Value == IslandUnlock.AfterFinalBoss)
        Reveal.Instance.Queue();                                                         // the island just unlocked while playing: show the reveal
      _wasUnlocked = unlocked; _wasUnlockedKnown = playing;
      // Leaving play or losing the unlock removes the island that same frame.
      if (!unlocked) { Despawn(); return; }
      bool host = FishNet.InstanceFinder.IsServerStarted;
      var prevCenter = Center;
      var firstSpawn = float.IsNaN(_anchor.x);
      // The host follows the main island's position; a client follows the host's broadcast centre,
      // so on clients _anchor tracks _hostCenter.
      Vector3 storm = host ? MainIslandPos() : _hostCenter;
      bool stormValid = host ? !float.IsNaN(storm.x) && !float.IsNaN(storm.z) : _hasHostCenter;
      if (!host && !_hasHostCenter) { Despawn(); return; }                              // no word from our host yet: unlocked, but we do not know where the island is
      bool phaseView = Siege.Instance && Siege.Instance.ViewActive;                     // prep/running: the view is the phase
      // Counts as moved when there is no anchor yet or the target is more than 1 m away (squared
      // distance over 1).
      bool stormMoved = float.IsNaN(_anchor.x) || (storm - _anchor).sqrMagnitude > 1f;
      // The host only re-places while no prep or running phase is shown, so the island cannot jump
      // mid-round; clients follow every move. Re-placing destroys the root so the next line
      // rebuilds it at the new Center.
      if (stormValid && (!_root || (host ? (!phaseView && stormMoved) : stormMoved))) {
        _anchor = storm; Center = host ? PickCenter(_anchor) : _hostCenter; Despawn();
      }
      if (!_root) { if (!stormValid) return; Spawn(); }
      // 2601 is 51², so a client standing within 51 m of the old centre is carried to the new
      // campfire. The first spawn is excluded.
      if (!host && !firstSpawn && stormMoved && Player.LocalPlayer && Player.LocalPlayer.Transform &&
          (Player.LocalPlayer.Transform.position - prevCenter).sqrMagnitude < 2601f) {
        Player.LocalPlayer.LocalTeleport(RespawnPos, 0f, true);                          // the island moved out from under us: follow it
        Banner(L10n.T("islandWelcome"), 3f);
      }
      // The 2 s beat reaches late joiners; the else branch is for moves between beats.
      if (host && _root) {
        if (Time.time >= _nextPlacement) {
          _nextPlacement = Time.time + 2f;
          _sentCenter = Center;
          FishNet.InstanceFinder.ServerManager.Broadcast(new IslandPlacement { Center = Center });        // the recovery beat for whoever joined late
        } else if ((Center - _sentCenter).sqrMagnitude > 0.01f) {
          _sentCenter = Center;
          FishNet.InstanceFinder.ServerManager.Broadcast(new IslandPlacement { Center = Center });        // plus whenever the place really moves
        }
      }
      BringJoinersIn();
      RescueFromBelow();
      if (!_welcomed && Player.LocalPlayer && Player.LocalPlayer.Transform && OnIsland(Player.LocalPlayer.Transform.position, 48f)) {
        _welcomed = true;
        Banner(L10n.T("islandWelcome"), 4f);
      }
      // Only the host runs the gate countdown.
      if (FishNet.InstanceFinder.IsServerStarted) ServerReadyCheck();
    }

    /// <summary>
    /// Refilled by Spawn through its AddKeeper helper.
    /// </summary>
    public readonly List<Keeper> Keepers = new List<Keeper>();                          // the keepers of the current fortress

    /// <summary>
    /// Every exit sets _broughtIn, so this decides once per spawn. It teleports only when a round
    /// is on, the island was placed within the last 60 s, and the player is 150 m or more from
    /// Center (22500 = 150²).
    /// </summary>
    void BringJoinersIn() {                                                             // joined a round in progress: take the player to the island once
      var me = Player.LocalPlayer;
      if (_broughtIn || !_root || !me || !me.Transform) return;
      bool roundOn = FishNet.InstanceFinder.IsServerStarted
        ? Siege.Instance && Siege.Instance.ServerActive
        : Siege.Instance && Siege.Instance.ViewActive;
      if (!roundOn) { _broughtIn = true; return; }
      if (Time.time - _placedAt > 60f) { _broughtIn = true; return; }
      if ((me.Transform.position - Center).sqrMagnitude < 22500f) { _broughtIn = true; return; }
      _broughtIn = true;
      me.LocalTeleport(RespawnPos, 0f, true);
      Banner(L10n.T("islandWelcome"), 3f);
      BuildSystem.Log.LogInfo($"Joined a round in progress: brought the player to the island at {RespawnPos}.");
    }

    /// <summary>
    /// Two cases. First, within 35 m and at or below water level plus 0.25 m, the player moves to a
    /// safe spot near the campfire. Second, inside BuildRadius with no level ground within 8 m
    /// below, the player moves to the lowest surface above them.
    /// </summary>
    void RescueFromBelow() {                                                            // fell in the water or through the island: back up on solid ground
      var me = Player.LocalPlayer;
      if (!_root || !me || !me.Transform || !me.Transform.gameObject.activeInHierarchy || Time.time < _nextRescue) return;
      _nextRescue = Time.time + 0.5f;
      var p = me.Transform.position;
      // The water case returns even when no safe spot is found, so the under-terrain case is not
      // tried in the same check.
      if (OnIsland(p, 35f) && p.y <= WaterManager.GetWaterHeight(p) + 0.25f) {
        if (TrySafePlayerSpot(RespawnPos, out var safe)) {
          // Keeps the player's current facing.
          me.LocalTeleport(safe, me.Transform.eulerAngles.y, true);
          AutoTest.Count("rescued_from_water", 1);
        }
        return;
      }
      // Finding ground below means the player is standing normally, so nothing is done.
      if (!OnIsland(p, BuildRadius) || Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, 8f, (int)GameInfo.LevelLayer)) return;
      // Casts from 40 m above Center over 80 m and keeps only hits more than 0.3 m above the
      // player. Taking the lowest of these lands the player on the nearest surface over their
      // head.
      var above = Physics.RaycastAll(new Vector3(p.x, Center.y + 40f, p.z), Vector3.down, 80f, (int)GameInfo.LevelLayer)
        .Where(h => h.point.y > p.y + 0.3f).ToList();
      if (above.Count == 0) return;
      var ground = above.OrderBy(h => h.point.y).First().point;
      me.LocalTeleport(ground + Vector3.up * StandHeight, me.Transform.eulerAngles.y, true);
      BuildSystem.Log.LogInfo($"Under the island at {p - Center:F1}: back up to {ground - Center:F1}.");
      AutoTest.Count("rescued_from_below", 1);
    }

    /// <summary>
    /// Any exception from the island lookup falls back to Island.IslandPos.
    /// </summary>
    static Vector3 MainIslandPos() {
      try { return IslandManager.GetIslandInfo((int)OnlineIslandManager.CurIsland).IslandPosition; }
      catch { return Island.IslandPos; }
    }

    /// <summary>
    /// Averages the positions of up to 16 islands, stopping at the first null or failed lookup, and
    /// pushes Offshore metres from the average out past cur. For example, cur (100, 0, 0) with an
    /// average at the origin gives away (100, 0, 0) and a centre of (330, 0, 0).
    /// </summary>
    static Vector3 PickCenter(Vector3 cur) {                                            // out to sea, away from the middle of the map's islands
      Vector3 sum = Vector3.zero;
      int count = 0;
      for (int i = 0; i < 16; i++) {
        IslandInfo info = null;
        try { info = IslandManager.GetIslandInfo(i); } catch { }
        if (info == null) break;
        // A failed position read skips that island without counting it.
        try { sum += info.IslandPosition; count++; } catch { }
      }
      var away = count > 0 ? cur - sum / count : Vector3.forward;
      away.y = 0f;
      // With no islands, or cur within 1 m of the average, the direction falls back to +z.
      if (away.sqrMagnitude < 1f) away = Vector3.forward;
      var center = cur + away.normalized * Offshore;
      center.y = 0f;
      return center;
    }

    /// <summary>
    /// Places the island directly from the main island position, skipping Update's host and
    /// siege-view checks.
    /// </summary>
    public void DebugEnsureSpawned() {
      if (_root || !Unlocked) return;
      var main = MainIslandPos();
      if (float.IsNaN(main.x) || float.IsNaN(main.z)) return;
      _anchor = main;
      Center = PickCenter(_anchor);
      Spawn();
    }

    /// <summary>
    /// Order matters: Center must already be set, the root and colliders come first, and the
    /// stations and keepers follow because their spots are found with Ground casts. Positions for
    /// keepers, the board and the nests are computed from these results.
    /// </summary>
    void Spawn() {
      // Converts a local offset on the given parent into a world point, and skips keepers that
      // fail to be made.
      void AddKeeper(Transform at, Vector3 local, float yaw, string clothes, string role, Action talk) {
        var keeper = BranoVo.Keepers.Make(at, at.TransformPoint(local), yaw, clothes, role, talk);
        if (keeper) Keepers.Add(keeper);
      }
      _root = new GameObject("FortressIsland");
      _root.layer = BuildSystem.PieceLayer;
      _root.transform.position = Center;
      _placedAt = Time.time;
      // A new island gets a new join check and starts surfaced.
      _broughtIn = false;
      _sink = 0f;
      // Keeps the island across scene loads, so in this code only Despawn removes it.
      DontDestroyOnLoad(_root);
      var island = Models.Attach("FortressIsland", _root.transform, new Vector3(60f, 2f, 60f), new Vector3(0f, 0.2f, 0f), true, false);
      var islandFilter = island.GetComponent<MeshFilter>();
      var islandCollider = island.AddComponent<MeshCollider>();
      // Falls back to the render mesh when ColliderOf gives nothing.
      if (islandFilter && islandFilter.sharedMesh)
        islandCollider.sharedMesh = Models.ColliderOf("FortressIsland", NotSolid) ?? islandFilter.sharedMesh;
      Decor = _root.AddComponent<IslandDecor>();
      Decor.Load(System.IO.Path.Combine(Models.Dir, "FortressIsland.decor.txt"));
      var wreck = Models.Attach("Wreck", _root.transform, new Vector3(4f, 2f, 10f), new Vector3(3.6f, 1f, 25.6f), true, false);
      var wreckMesh = Models.ColliderOf("WreckCollider", Array.Empty<string>());
      // The wreck gets a convex collider from its dedicated mesh, or a non-convex one from the
      // render mesh if that is missing.
      if (wreckMesh) {
        var wreckCollider = wreck.AddComponent<MeshCollider>();
        wreckCollider.sharedMesh = wreckMesh;
        wreckCollider.convex = true;
      } else {
        var wreckFilter = wreck.GetComponent<MeshFilter>();
        if (wreckFilter != null && wreckFilter.sharedMesh) wreck.AddComponent<MeshCollider>().sharedMesh = wreckFilter.sharedMesh;
      }

      var market = Station("MarketStall", MarketLocal, MarketYaw, out var marketPos);
      MarketPos = marketPos;
      Lamp(market.transform, new Vector3(0f, 2.115f, 0.1f), new Color(1f, 0.9f, 0.75f), 4.5f, 0.9f, false);
      // The counter entry is 1.6 m in front of the stall, dropped to the ground.
      CounterPos = Ground(market.transform.TransformPoint(new Vector3(0f, 0f, 1.6f)));
      // The trigger box over the stall front is where SellCounter sits.
      var counter = new GameObject("StallCounter") { layer = BuildSystem.PieceLayer };
      counter.transform.SetParent(market.transform, false);
      counter.transform.localPosition = new Vector3(0f, 0.2f, 0.6f);
      var counterBox = counter.AddComponent<BoxCollider>();
      counterBox.isTrigger = true;
      counterBox.size = new Vector3(3f, 1.1f, 1f);
      counterBox.center = new Vector3(0f, 1.3f, 0f);
      counter.AddComponent<SellCounter>();

      // Parenting with worldPositionStays false comes before setting the world position, so the
      // vault lands exactly on the grounded point.
      VaultPos = Ground(Center + VaultLocal);
      var vault = new GameObject("Vault");
      vault.layer = BuildSystem.PieceLayer;
      vault.transform.SetParent(_root.transform, false);
      vault.transform.position = VaultPos;
      vault.transform.rotation = Quaternion.Euler(0f, VaultYaw, 0f);
      var hull = Models.Attach("Vault", vault.transform, new Vector3(4f, 2.6f, 3.4f), new Vector3(0f, 1.3f, 0f), true, false);
      var hullFilter = hull.GetComponent<MeshFilter>();
      if (hullFilter != null && hullFilter.sharedMesh) hull.AddComponent<MeshCollider>().sharedMesh = hullFilter.sharedMesh;
      else hull.AddComponent<BoxCollider>();
      var chute = new GameObject("VaultChute") { layer = BuildSystem.PieceLayer };
      chute.transform.SetParent(vault.transform, false);
      // The chute trigger is 2.15 m out along the vault's forward, at its door side.
      chute.transform.localPosition = new Vector3(0f, 1f, 2.15f);
      var chuteBox = chute.AddComponent<BoxCollider>();
      chuteBox.isTrigger = true;
      chuteBox.size = new Vector3(1.6f, 2f, 0.9f);
      chute.AddComponent<VaultChute>();
      // The desk is a second trigger that uses the same VaultChute component.
      var desk = new GameObject("VaultDesk") { layer = BuildSystem.PieceLayer };
      desk.transform.SetParent(vault.transform, false);
      desk.transform.localPosition = new Vector3(1.3f, 1.4f, 0f);
      var deskBox = desk.AddComponent<BoxCollider>();
      deskBox.isTrigger = true;
      deskBox.size = new Vector3(1.6f, 1f, 1.3f);
      deskBox.center = new Vector3(0.05f, 0.35f, 0.5f);
      desk.AddComponent<VaultChute>();

      var smithy = Station("Smithy", SmithyLocal, SmithyYaw, out var smithyPos);
      SmithyPos = smithyPos;
      Lamp(smithy.transform, new Vector3(0f, 2.3f, 0.2f), new Color(1f, 0.9f, 0.75f), 4.5f, 1.4f, false);
      Lamp(smithy.transform, new Vector3(1.25f, 1.25f, -0.9f), new Color(1f, 0.5f, 0.15f), 3.5f, 2.2f, true);   // the forge glow
      var bench = new GameObject("SmithyCounter") { layer = BuildSystem.PieceLayer };
      bench.transform.SetParent(smithy.transform, false);
      var benchBox = bench.AddComponent<BoxCollider>();
      benchBox.isTrigger = true;
      benchBox.size = new Vector3(2.2f, 1.4f, 1.5f);
      benchBox.center = new Vector3(0f, 1f, 0.55f);
      bench.AddComponent<SmithyCounter>();
      Rack = new GameObject("WeaponRack").transform;
      Rack.SetParent(smithy.transform, false);
      Rack.gameObject.AddComponent<WeaponRack>();

      Keepers.Clear();
      AddKeeper(market.transform, new Vector3(0f, 0.1f, -0.4f), -90f, "_kioskLady", "Market", () => StallMenu.Instance.Open());
      AddKeeper(smithy.transform, new Vector3(-0.4f, 0.12f, -0.55f), -90f, "_gunStoreClerc", "Smith", () => VaultUI.Instance.Open(VaultUI.Desk.Smith));
      AddKeeper(vault.transform, new Vector3(1.3f, 0.26f, -0.05f), VaultYaw, "_military", "Vault", () => VaultUI.Instance.Open(VaultUI.Desk.Quartermaster));
      // The grounded point is converted back into root space because AddKeeper expects a local
      // offset.
      var keeperSpot = Ground(Center + KeeperLocal);
      AddKeeper(_root.transform, _root.transform.InverseTransformPoint(keeperSpot), 200f, "_lighthouseKeeper", "Lighthouse", () => {
        if (KeeperMenu.Instance) KeeperMenu.Instance.Toggle();
      });

      var board = new GameObject("RecordBoard") { layer = BuildSystem.PieceLayer };
      board.transform.SetParent(_root.transform, false);
      board.transform.SetPositionAndRotation(Ground(Center + BoardLocal), Quaternion.Euler(0f, BoardYaw, 0f));
      board.AddComponent<RecordBoard>();

      // The ground under the core (cast from 2 m above over 6 m) becomes the lighthouse base,
      // stored relative to Center. CorePos is used if nothing is hit.
      _lighthouseLocal = (Physics.Raycast(CorePos + Vector3.up * 2f, Vector3.down, out var coreHit, 6f, (int)GameInfo.LevelLayer) ? coreHit.point : CorePos) - Center;
      _root.AddComponent<Ladder>();                                                     // its ladder up to the gallery
      // Only the first lighthouse keeper is sent wandering, within 5.2 m of Center.
      foreach (var k in Keepers)
        if (k && k.Role == "Lighthouse") { k.WanderAround(Center, 5.2f); break; }

      GullNests.Clear();
      foreach (var spot in NestSpots) {
        var kind = spot.Item1;
        Vector3 local = spot.Item2;
        float faceY = spot.Item3, size = spot.Item4;
        var nest = new GameObject("GullNest").transform;
        // Smithy nests are parented to the smithy, so their offsets and the roof tilt are in
        // smithy space.
        nest.SetParent(kind == NestOn.Smithy ? smithy.transform : _root.transform, false);   // smithy nests ride with the smithy
        // Lighthouse offsets are turned 180°, so (0.5, 4.36, 0.866) becomes (-0.5, 4.36, -0.866)
        // from the base.
        var simWorld = Quaternion.Euler(0f, kind == NestOn.Lighthouse ? 180f : 0f, 0f);
        nest.localPosition = kind == NestOn.Lighthouse ? _lighthouseLocal + simWorld * local : local;
        nest.localRotation = (kind == NestOn.Smithy ? Quaternion.Euler(SmithyRoofTilt, 0f, 0f) : simWorld) * Quaternion.Euler(0f, faceY, 0f);
        nest.localScale = Vector3.one * size;
        Models.Attach("GullNest", nest, new Vector3(0.46f, 0.12f, 0.46f), new Vector3(0f, 0.06f, 0f), true, false);
        GullNests.Add(nest);
      }
      BuildSystem.Log.LogInfo($"Fortress island at {Center} (off island at {_anchor}).");
    }

    /// <summary>
    /// Adds a point light without shadows under a station; Flicker is added only for the forge.
    /// </summary>
    static void Lamp(Transform station, Vector3 local, Color c, float range, float intensity, bool flicker) {
      var go = new GameObject("Lamp");
      go.transform.SetParent(station, false);
      go.transform.localPosition = local;
      var light = go.AddComponent<Light>();
      light.type = LightType.Point;
      light.color = c;
      light.range = range;
      light.intensity = intensity;
      light.shadows = LightShadows.None;
      if (flicker) go.AddComponent<Flicker>();
    }

    /// <summary>
    /// Casts from 20 m above over 40 m. If nothing is hit, p is returned unchanged, so placements
    /// fall back to the flat offset.
    /// </summary>
    Vector3 Ground(Vector3 p) =>
      Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out var hit, 40f, (int)GameInfo.LevelLayer) ? hit.point : p;

    /// <summary>
    /// Grounds the station pad, then gives the model a mesh collider from its render mesh, or a box
    /// collider if there is none.
    /// </summary>
    GameObject Station(string model, Vector3 local, float yaw, out Vector3 pos) {
      pos = Ground(Center + local);
      var go = new GameObject(model);
      go.layer = BuildSystem.PieceLayer;
      go.transform.SetParent(_root.transform, false);
      go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
      var body = Models.Attach(model, go.transform, new Vector3(3f, 2.5f, 2.5f), new Vector3(0f, 1.25f, 0f), true, false);
      var filter = body.GetComponent<MeshFilter>();
      if (filter && filter.sharedMesh) body.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
      else body.AddComponent<BoxCollider>();
      return go;
    }

    /// <summary>
    /// Clearing the field at once lets Update spawn a fresh root in the same frame, even though
    /// Destroy takes effect later.
    /// </summary>
    void Despawn() {
      if (_root) Destroy(_root);
      _root = null;
    }

    public bool Starting => _startAt > 0f;

    /// <summary>
    /// Refused while a round runs, with no island, or when the puller is more than 7 m (49 = 7²)
    /// from the lighthouse in 3D. A second pull during the countdown cancels it.
    /// </summary>
    public void ServerToggleStart(Player who) {                                         // the gate: start the countdown, or call it off
      var plugin = FortressPlugin.Instance;
      if (!who || !who.Transform || plugin == null || plugin.Running || !_root) return;
      if ((who.Transform.position - LighthousePos).sqrMagnitude > 49f) return;
      if (_startAt > 0f) {
        _startAt = -1f;
        Fx.Announce("gateCancelled", 0);
        AutoTest.Count("gate_cancelled", 1);
        return;
      }
      _startAt = Time.time + ReadySeconds;
      Fx.Announce("gatePulled", Mathf.RoundToInt(ReadySeconds));
      AutoTest.Count("gate_pulled", 1);
    }

    /// <summary>
    /// Runs every host frame and passes the seconds left to the siege as ServerReady's third
    /// argument, which is 0 when idle. For example, 3.2 s left sends 4 and 0.3 s sends 1; when left
    /// reaches 0 the value is still 1 and the round starts that frame.
    /// </summary>
    void ServerReadyCheck() {
      var plugin = FortressPlugin.Instance;
      if (plugin == null || plugin.Running || !_root || _startAt < 0f) {
        _startAt = -1f;
        Siege.Instance.ServerReady(0, 0, 0);
        return;
      }
      float left = _startAt - Time.time;
      Siege.Instance.ServerReady(0, 0, Mathf.Max(1, Mathf.CeilToInt(left)));
      if (left <= 0f) {
        _startAt = -1f;
        plugin.StartRound(CorePos);
      }
    }

    public bool WalkerSpawn(out Vector3 pos) => WalkerSpawn(-1, out pos);

    /// <summary>
    /// The gap index wraps modulo 3, and -1 picks one at random. Each of 10 tries jitters the angle
    /// by ±20° and the radius between 22 and 29 m, then casts from 10 m above Center over 20 m. It
    /// needs land more than 0.2 m above water and places the walker 0.8 m above it. On failure pos
    /// is the zero vector.
    /// </summary>
    public bool WalkerSpawn(int gap, out Vector3 pos) {                                 // on land at one of the gaps
      for (int tries = 0; tries < 10; tries++) {
        float a = GapAngles[gap >= 0 ? gap % GapAngles.Length : UnityEngine.Random.Range(0, GapAngles.Length)]
                  * Mathf.Deg2Rad + UnityEngine.Random.Range(-20f, 20f) * Mathf.Deg2Rad;
        float r = UnityEngine.Random.Range(22f, 29f);
        if (Physics.Raycast(Center + new Vector3(Mathf.Cos(a) * r, 10f, Mathf.Sin(a) * r), Vector3.down, out var hit, 20f, (int)GameInfo.LevelLayer)
            && hit.point.y > WaterManager.GetWaterHeight(hit.point) + 0.2f) {
          pos = hit.point + Vector3.up * 0.8f;
          return true;
        }
      }
      pos = default;
      return false;
    }

    /// <summary>
    /// Jitters the gap angle by ±25° at 27.5 to 29.5 m out and sets the point 0.35 m below the
    /// local water, with no land check.
    /// </summary>
    public Vector3 SpitterSpot() {                                                      // just under the water off a gap
      float a = (GapAngles[UnityEngine.Random.Range(0, GapAngles.Length)] + UnityEngine.Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
      float r = UnityEngine.Random.Range(27.5f, 29.5f);
      var p = Center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
      p.y = WaterManager.GetWaterHeight(p) - 0.35f;
      return p;
    }

    /// <summary>
    /// Any angle at 38 to 45 m, just outside IslandRadius, 0.6 m below the water.
    /// </summary>
    public Vector3 SeaSpawn() {
      float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), r = UnityEngine.Random.Range(38f, 45f);
      var p = Center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
      p.y = WaterManager.GetWaterHeight(p) - 0.6f;
      return p;
    }

    void LateUpdate() {
      bool dead = Player.LocalPlayer && !PlayerManager.AlivePlayers.Contains(Player.LocalPlayer);
      // While the player is dead and the timer has not run out, it keeps being pushed to now plus
      // 15 s. The panel waits and then shows for up to 15 s after the player is back up.
      if (dead && Time.time < _resultsUntil) _resultsUntil = Time.time + ResultsSeconds;   // hold the results until the player is back up
      // An active siege phase closes the panel.
      if (Siege.Instance && Siege.Instance.ViewActive) _resultsUntil = 0f;
      if (_results) _results.SetActive(!dead && Time.time < _resultsUntil);
    }

    /// <summary>
    /// Builds the panel top-down with a y cursor, hidden, then starts the count-up coroutine. Any
    /// panel still open is destroyed first, and nothing is built without the HUD font.
    /// </summary>
    void ShowResults(RoundResult r) {
      if (_results) Destroy(_results);
      if (!Hud.Font) return;
      var center = new Vector2(0.5f, 0.5f);
      var top = new Vector2(0.5f, 1f);
      // Sorted by kills plus turret kills, and Mvps relies on this order for ties.
      var rows = Stats.Parse(r.Table).OrderByDescending(x => x.Kills + x.TurretKills).ToList();
      var mv = Mvps(rows);
      const float width = 1000f;
      // The fixed blocks plus 40 px per player row and 64 px for awards. For example, 4 rows with
      // awards give 608 + 160 + 64 + 66 + 98 + 122 = 1118 px.
      float height = 608f + 40f * rows.Count + (mv.Count > 0 ? 64f : 0f) + 66f + 98f + 122f;
      _results = Hud.Box(Hud.Root, center, new Vector2(0f, 20f), new Vector2(width, height), Hud.PanelSolid, 26f)
        .gameObject;
      var t = _results.transform;
      float y = 0f;
      var frame = Hud.Box(t, top, new Vector2(0, -10), new Vector2(width - 20, 104),
        r.Victory ? new Color(0.50f, 0.36f, 0.05f, 0.95f) : new Color(0.42f, 0.09f, 0.07f, 0.9f), 20f);
      var head = frame.transform;
      var headTitle = L10n.T(r.Victory ? "resultVictoryTitle" : r.CoreLost ? "resultCoreTitle" : "resultWipeTitle");
      Hud.Label(head, headTitle, 44f, center, new Vector2(0f, 10f), new Vector2(width - 60f, 60f),
        TextAlignmentOptions.Center, null, true);
      // Checked in this order: practice, victory (with a first or repeat wording), new record,
      // then the best score.
      string subtitle = r.Practice ? L10n.T("resultPractice")
        : r.Victory ? "<color=" + Hud.Hex(Hud.Gold) + ">★ " + (r.Wins <= 1 ? L10n.T("resultVictoryFirst") : L10n.T("resultVictoryRepeat", r.Wins)) + " ★</color>"
        : r.NewRecord   ? "<color=" + Hud.Hex(Hud.Gold) + ">★ " + L10n.T("resultRecordShort") + " ★</color>"
        : L10n.T("resultBest", r.Best);
      Hud.Label(head, subtitle, 22f, center, new Vector2(0f, -28f), new Vector2(width - 60f, 30f),
        TextAlignmentOptions.Center, Hud.Muted, bold: r.NewRecord || r.Victory);
      y -= 128 + 4;
      var tiles = new TextMeshProUGUI[3];
      string[] un = { L10n.T("tileWaves"), L10n.T("tileKills"), L10n.T("tileBuilt") };
      for (int i = 0; i < 3; i++) {
        // The three tiles sit at x = -316, 0 and 316 from the centre.
        var cellBox = Hud.Box(t, top, new Vector2((i - 1) * 316, y - 6), new Vector2(300, 108), Hud.Raised, 16f, "Ui", top);
        tiles[i] = Hud.Label(cellBox.transform, "0", 52f, top, new Vector2(0f, -6f), new Vector2(290f, 64f),
          TextAlignmentOptions.Center, i == 0 ? Hud.Accent : Hud.Ink, true);
        Hud.Label(cellBox.transform, un[i], 21f, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(290f, 30f),
          TextAlignmentOptions.Bottom, Hud.Muted);
      }
      y -= 96 + 32;
      var pay = new TextMeshProUGUI[3];
      var bank = Hud.Box(t, top, new Vector2(0f, y), new Vector2(width - 60, 88), new Color(0.08f, 0.11f, 0.15f, 0.95f), 16f, "Ui", top).transform;
      string[] un2 = { L10n.T("soulCurrency"), L10n.T("vaultMoney"), L10n.T("scalesName") };
      for (int i = 0; i < 3; i++) {
        float cx = (i - 1) * 306f;
        pay[i] = Hud.Label(bank, "+0", 32f, new Vector2(0.5f, 1f), new Vector2(cx, -8f), new Vector2(290f, 42f),
          TextAlignmentOptions.Center, i == 0 ? new Color(0.88f, 0.72f, 1f) : i == 1 ? Hud.Gold : new Color(0.55f, 0.82f, 1f), true);
        Hud.Label(bank, un2[i], 16f, new Vector2(0.5f, 0f), new Vector2(cx, 10f), new Vector2(290f, 22f),
          TextAlignmentOptions.Center, Hud.Muted);
      }
      // The soul panel: where the souls came from, the +N number and how many are carried.
      y -= 96;
      var carry = Hud.Box(t, top, new Vector2(0f, y), new Vector2(width - 60, 144), new Color(0.16f, 0.13f, 0.05f, 0.95f), 16f, "Ui", top).transform;
      Hud.Label(carry, L10n.T("soulSettleTitle"), 24f, new Vector2(0f, 1f), new Vector2(18f, -10f), new Vector2(420f, 30f),
        TextAlignmentOptions.Left, Hud.Gold, true);
      // When souls were earned and the round ran more waves than SoulsFrom, a line about where the
      // count started comes first.
      string soulBody = r.Souls > 0 ? (r.Waves > r.SoulsFrom ? L10n.T("soulSettleFrom", r.SoulsFrom, r.Waves) + "\n" : "") + r.SoulLines + "\n" + L10n.T("soulSettleHint") : L10n.T("soulSettleNone");
      var house = Hud.Label(carry, soulBody, 16f, new Vector2(0f, 1f), new Vector2(18f, -46f), new Vector2(580f, 92f),
        TextAlignmentOptions.TopLeft, Hud.Ink);
      // Long soul text shrinks from 16 down to 11 pt to fit the box.
      house.enableAutoSizing = true; house.fontSizeMin = 11f; house.fontSizeMax = 16f;
      // The starting text uses the same markup as the roll's format, so the size does not jump
      // when counting begins.
      TextMeshProUGUI soul = Hud.Label(carry, "<size=165%><color=" + Hud.Hex(Hud.Gold) + "><b>+0</b></color></size>", 34f,
        new Vector2(1f, 1f), new Vector2(-24f, -34f), new Vector2(320f, 66f), TextAlignmentOptions.Center);
      Hud.Label(carry, L10n.T("soulSettleHave", r.SoulsTotal), 18f, new Vector2(1f, 0f), new Vector2(-24f, 22f), new Vector2(320f, 26f),
        TextAlignmentOptions.Center, Hud.Muted);
      y -= 154;
      TextMeshProUGUI baseLine = null, bonusLine = null, scaleLine = null, totalLine = null;
      var ledger = Hud.Box(t, top, new Vector2(0f, y), new Vector2(width - 60, 112), new Color(0.10f, 0.14f, 0.17f, 0.95f), 16f, "Ui", top).transform;
      Hud.Label(ledger, L10n.T("settleTitle"), 21f, new Vector2(0f, 1f), new Vector2(18f, -9f), new Vector2(500f, 28f),
        TextAlignmentOptions.Left, Hud.Accent, true);
      baseLine = Hud.Label(ledger, L10n.T("settleBaseLine", r.Waves, "0"), 17f, new Vector2(0f, 1f), new Vector2(18f, -38f), new Vector2(580f, 24f),
        TextAlignmentOptions.Left, Hud.Ink);
      bonusLine = Hud.Label(ledger, L10n.T("settleBonusLine", "0"), 17f, new Vector2(0f, 1f), new Vector2(18f, -62f), new Vector2(580f, 24f),
        TextAlignmentOptions.Left, Hud.Gold);
      scaleLine = Hud.Label(ledger, L10n.T("settleScalesLine", 0, r.ScaleSpent), 17f, new Vector2(0f, 1f), new Vector2(18f, -86f), new Vector2(580f, 24f),
        TextAlignmentOptions.Left, new Color(0.55f, 0.82f, 1f));
      totalLine = Hud.Label(ledger, L10n.T("settleTotalLine", "0"), 22f, new Vector2(1f, 0.5f), new Vector2(-22f, 8f), new Vector2(300f, 42f),
        TextAlignmentOptions.Right, Hud.Gold, true);
      Hud.Label(ledger, L10n.T("settleTotalLabel"), 14f, new Vector2(1f, 0.5f), new Vector2(-22f, -24f), new Vector2(300f, 22f),
        TextAlignmentOptions.Right, Hud.Muted);
      y -= 122;
      // Percent stops for TMP <pos> tags. Gdl pairs the i-th cell with cols[i], so a row takes at
      // most six cells.
      var cols = new[] { 3, 36, 49, 66, 80, 91 };
      string Gdl(IEnumerable<string> cells) => string.Concat(cells.Select((c, i) => $"<pos={cols[i]}%>{c}"));
      var tableBox = Hud.Box(t, top, new Vector2(0, y), new Vector2(width - 60f, 40f), Hud.Raised, 10f, "Ui", top).transform;
      // The localized header is split on runs of three spaces into its column titles.
      Hud.Label(tableBox, Gdl(L10n.T("tableHeader").Split(new[] { "   " }, StringSplitOptions.None)), 19f, center,
        Vector2.zero, new Vector2(width - 80f, 40f), TextAlignmentOptions.Left, Hud.Muted);
      y -= 46;
      foreach (var p in rows) {
        // Names longer than 16 characters are cut to 15 plus an ellipsis.
        string nm = p.Name.Length > 16 ? p.Name.Substring(0, 15) + "…" : p.Name;
        Hud.Label(t, Gdl(new[] { "<b>" + nm + "</b>", p.Kills.ToString(), p.TurretKills.ToString(), p.Fished.ToString(), p.Built.ToString(), p.Downs.ToString() }),
          22f, top, new Vector2(0, y), new Vector2(width - 80, 38f), TextAlignmentOptions.Left, pivot: top);
        y -= 40;
      }
      y -= 12;
      if (mv.Count > 0) {
        // Award cells are centred: x0 = -(n-1)·312/2, so three cells sit at -312, 0 and 312.
        float w = 300f, x0 = -(mv.Count - 1) * (w + 12) / 2;
        for (int i = 0; i < mv.Count; i++) {
          var cell = Hud.Box(t, top, new Vector2(x0 + i * (w + 12), y), new Vector2(w, 50),
            new Color(0.35f, 0.26f, 0.06f, 0.75f), 25f, "Ui", top).transform;
          Hud.Label(cell, "<color=" + Hud.Hex(Hud.Gold) + "><b>" + mv[i].title + "</b></color>  " + mv[i].who,
            20f, center, Vector2.zero, new Vector2(w - 16f, 50f), TextAlignmentOptions.Center);
        }
        y -= 64;
      }
      // Support card: a picture, a line of text and a button.
      var support = Hud.Box(t, top, new Vector2(0f, y), new Vector2(width - 60, 86),
        new Color(0.14f, 0.12f, 0.08f, 0.9f), 14f, "Ui", top);
      Hud.Picture(support.transform, "DonateQR", new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(82f, 82f), new Vector2(0f, 0.5f));
      Hud.Label(support.transform, L10n.T("supportResult"), 17f, new Vector2(0f, 0.5f), new Vector2(106f, 0f), new Vector2(560f, 60f),
        TextAlignmentOptions.Left, Hud.Ink, pivot: new Vector2(0f, 0.5f));
      var btn = Hud.Box(support.transform, new Vector2(1f, 0.5f), new Vector2(-14f, 0f), new Vector2(220f, 42f), new Color(0.24f, 0.48f, 0.32f), 12f, "Ui", new Vector2(1f, 0.5f));
      btn.raycastTarget = true;                                                        // a button is the one component on the shell that must take clicks
      // The click opens an external page through Application.OpenURL.
      btn.gameObject.AddComponent<Button>().onClick.AddListener((UnityEngine.Events.UnityAction)(() => Application.OpenURL("https://buymeacoffee.com/fortresskeeper")));
      Hud.Label(btn.transform, L10n.T("supportResultBtn"), 18f, center, Vector2.zero, new Vector2(210, 38), TextAlignmentOptions.Center, Color.white, true);
      y -= 86 + 12;
      Hud.Label(t, Hud.Keys(L10n.T("resultAgain") + "　·　" + L10n.T("resultClose")), 22f, new Vector2(0.5f, 0f), new Vector2(0f, 22f),
        new Vector2(width - 60, 34), TextAlignmentOptions.Center, Hud.Muted);
      // The panel is built hidden; LateUpdate shows it next frame if the player is alive and the
      // timer is running.
      _results.SetActive(false);
      _resultsUntil = Time.time + ResultsSeconds;
      Hud.HideBanner();
      // Stops any earlier roll so two coroutines never write the same labels.
      if (_resultRoll != null) StopCoroutine(_resultRoll);
      _resultRoll = StartCoroutine(ResultsRoll(r, tiles, pay, soul, baseLine, bonusLine, scaleLine, totalLine));
      Fx.Sound(r.NewRecord ? "CasinoWinEpic" : "Death", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Center, 1f, AudioDistance.World);
    }
    /// <summary>
    /// Counts each figure up in turn on real time, so a paused or slowed game does not stall it.
    /// Each block plays a sound only when its amount is above zero.
    /// </summary>
    System.Collections.IEnumerator ResultsRoll(RoundResult r, TextMeshProUGUI[] tiles, TextMeshProUGUI[] pay, TextMeshProUGUI soul,
      TextMeshProUGUI baseLine, TextMeshProUGUI bonusLine, TextMeshProUGUI scaleLine, TextMeshProUGUI totalLine) {
      var at = Player.LocalPlayer && Player.LocalPlayer.Transform ? Player.LocalPlayer.Transform.position : Center;
      yield return new WaitForSecondsRealtime(0.25f);
      if (tiles != null) for (int i = 0; i < tiles.Length; i++) {
        int target = i == 0 ? r.Waves : i == 1 ? r.Kills : r.Built;
        yield return RollText(tiles[i], 0, target, 0.42f, v => Mathf.RoundToInt(v).ToString("N0"));
        // Stops if the panel was destroyed during the roll.
        if (!_results) yield break;
      }
      if (pay != null) {
        if (pay.Length > 0) yield return RollText(pay[0], 0, r.Souls, 0.5f, v => "+" + Mathf.RoundToInt(v));
        // The money tile shows base plus bonus, the same total as the ledger's last line.
        if (pay.Length > 1) yield return RollText(pay[1], 0, r.SettleBase + r.SettleBonus, 0.5f, v => "+$" + Mathf.RoundToInt(v).ToString("N0"));
        if (pay.Length > 2) yield return RollText(pay[2], 0, r.ScaleGain, 0.5f, v => "+" + Mathf.RoundToInt(v));
        if (r.Souls > 0 || (r.SettleBase + r.SettleBonus) > 0 || r.ScaleGain > 0) Fx.Sound("PickupGrab", at, 0.6f, AudioDistance.Item);
      }
      if (soul != null) {
        yield return RollText(soul, 0, r.Souls, 0.55f, v => "<size=165%><color=" + Hud.Hex(Hud.Gold) + "><b>+" + Mathf.RoundToInt(v) + "</b></color></size>");
        if (r.Souls > 0) Fx.Sound("QuestReceived", at, 0.8f, AudioDistance.World);
      }
      if (baseLine != null) {
        yield return RollText(baseLine, 0, r.SettleBase, 0.5f, v => L10n.T("settleBaseLine", r.Waves, Mathf.RoundToInt(v).ToString("N0")));
        if (r.SettleBase > 0) Fx.Sound("PickupGrab", at, 0.55f, AudioDistance.Item);
      }
      if (bonusLine != null) {
        yield return RollText(bonusLine, 0, r.SettleBonus, 0.5f, v => L10n.T("settleBonusLine", Mathf.RoundToInt(v).ToString("N0")));
        if (r.SettleBonus > 0) Fx.Sound("PickupGrab", at, 0.6f, AudioDistance.Item);
      }
      if (scaleLine != null) {
        yield return RollText(scaleLine, 0, r.ScaleGain, 0.5f, v => L10n.T("settleScalesLine", Mathf.RoundToInt(v), r.ScaleSpent));
        if (r.ScaleGain > 0) Fx.Sound("ShinyCreatureCaught_01", at, 0.6f, AudioDistance.Item);
      }
      if (totalLine != null) {
        yield return RollText(totalLine, 0, r.SettleBase + r.SettleBonus, 0.55f, v => L10n.T("settleTotalLine", Mathf.RoundToInt(v).ToString("N0")));
        if (r.SettleBase + r.SettleBonus > 0) Fx.Sound("CasinoWinEpic", at, 0.75f, AudioDistance.World);
      }
      _resultRoll = null;
    }
    /// <summary>
    /// Eases from `from` to `to` over the given real seconds, ending on the exact target. It stops
    /// quietly if the panel or label is destroyed. Halfway through, p = 0.5 eases to 0.75.
    /// </summary>
    System.Collections.IEnumerator RollText(TextMeshProUGUI label, float from, float to, float seconds, Func<float, string> format) {
      if (!label) yield break;
      float t = 0;
      while (true) {
        if (!_results || !label) yield break;
        t += Time.unscaledDeltaTime;
        float p = Mathf.Clamp01(t / Mathf.Max(0.01f, seconds));
        p = 1f - (1f - p) * (1f - p);                                                     // ease out: fast rise, the total lands hard
        label.text = format(Mathf.Lerp(from, to, p));
        yield return null;
        if (t >= seconds) break;
      }
      label.text = format(to);
    }
    /// <summary>
    /// LateUpdate hides the panel on its next run.
    /// </summary>
    public void CloseResults() { _resultsUntil = 0; }
    /// <summary>
    /// Awards need two or more rows unless a test round is running. The top-kill, builder (turret
    /// kills, ties broken by built), fisher and survivor awards are given only for a value above
    /// zero, and survivor only for zero downs. OrderBy is stable, so ties go to the earlier row in
    /// the kills-sorted list.
    /// </summary>
    static List<(string title, string who)> Mvps(List<Stats.Row> rows) {
      var list = new List<(string, string)>();
      if (rows.Count == 0 || (rows.Count < 2 && !AutoTest.Running)) return list;        // a solo scorecard carries no awards, except in test rounds
      void Add(string key, Stats.Row best, int value) {
        if (best != null && value > 0) list.Add((L10n.T(key), $"{best.Name} ({value})"));
      }
      var kills = rows.OrderByDescending(x => x.Kills).First();
      Add("mvpKills", kills, kills.Kills);
      var b = rows.OrderByDescending(x => x.TurretKills).ThenByDescending(x => x.Built).First();
      Add("mvpBuilder", b, b.TurretKills);
      var f = rows.OrderByDescending(x => x.Fished).First();
      Add("mvpFisher", f, f.Fished);
      var down = rows.OrderBy(x => x.Downs).ThenByDescending(x => x.Kills).First();
      if (down.Downs == 0) list.Add((L10n.T("mvpSurvivor"), down.Name));
      return list;
    }

    /// <summary>
    /// A Harmony postfix that adds one extra radar dot for the fortress each time the radar
    /// refreshes its island dots.
    /// </summary>
    [HarmonyPatch(typeof(RadarUI), "UpdateIslandDots")]
    internal static class RadarDotPatch {
      static void Postfix(RadarUI __instance, MapDot[] ____islandDots) {
        if (Instance == null || !Instance.Exists || ____islandDots == null || ____islandDots.Length == 0) return;
        // Rebuilds the dot when it is missing or its image was destroyed, by cloning the first
        // island dot's image under the same parent. It starts fully transparent.
        if (_dot == null || !(UnityEngine.UI.Image)AccessTools.Field(typeof(MapDot), "_dot").GetValue(_dot)) {
          var img = (UnityEngine.UI.Image)AccessTools.Field(typeof(MapDot), "_dot").GetValue(____islandDots[0]);
          if (!img) return;
          var copy = UnityEngine.Object.Instantiate(img.gameObject, img.transform.parent)
            .GetComponent<UnityEngine.UI.Image>();
          copy.color = new UnityEngine.Color(1f, 0.55f, 0.1f, 0f);          // warm orange, starting hidden
          _dot = new MapDot();
          AccessTools.Field(typeof(MapDot), "_dot").SetValue(_dot, copy);
        }
        // Places the dot at the island's Center through the radar's own private method.
        UpdateDot.Invoke(__instance, new object[] { _dot, Instance.Center });
      }
    }

    /// <summary>
    /// Object initializers run in written order, so this order must match WriteResult field for
    /// field.
    /// </summary>
    static RoundResult ReadResult(Reader r) =>
      new RoundResult {
        Waves = r.ReadInt32(), Kills = r.ReadInt32(), Built = r.ReadInt32(), Best = r.ReadInt32(), NewRecord = r.ReadBoolean(),
        CoreLost = r.ReadBoolean(), Victory = r.ReadBoolean(), Table = r.ReadString(),
        Souls = r.ReadInt32(), SoulsTotal = r.ReadInt32(), SoulsFrom = r.ReadInt32(), SoulLines = r.ReadString(),
        Wins = r.ReadInt32(), SettleBase = r.ReadInt32(), SettleBonus = r.ReadInt32(), ScaleGain = r.ReadInt32(),
        ScaleSpent = r.ReadInt32(), Practice = r.ReadBoolean()
      };
    /// <summary>
    /// Null strings are sent as empty strings.
    /// </summary>
    static void WriteResult(Writer w, RoundResult v) {
      w.WriteInt32(v.Waves); w.WriteInt32(v.Kills); w.WriteInt32(v.Built); w.WriteInt32(v.Best);
      w.WriteBoolean(v.NewRecord); w.WriteBoolean(v.CoreLost); w.WriteBoolean(v.Victory); w.WriteString(v.Table ?? "");
      w.WriteInt32(v.Souls); w.WriteInt32(v.SoulsTotal); w.WriteInt32(v.SoulsFrom); w.WriteString(v.SoulLines ?? "");
      w.WriteInt32(v.Wins); w.WriteInt32(v.SettleBase); w.WriteInt32(v.SettleBonus); w.WriteInt32(v.ScaleGain); w.WriteInt32(v.ScaleSpent); w.WriteBoolean(v.Practice);
    }
    /// <summary>
    /// One byte: 2 asks for a core repair, any other value toggles the gate.
    /// </summary>
    static GateRequest ReadGate(Reader r) => new GateRequest { Pull = r.ReadByte() };
    static void WriteGate(Writer w, GateRequest v) => w.WriteByte(v.Pull);
    /// <summary>
    /// Only the centre travels; clients rebuild everything else from it.
    /// </summary>
    static IslandPlacement ReadPlacement(Reader r) => new IslandPlacement { Center = r.ReadVector3() };
    static void WritePlacement(Writer w, IslandPlacement v) => w.WriteVector3(v.Center);
  }
}
