// Stand-in for the game's Assembly-CSharp: game info, the server RPC hub, saves, the offline lobby, islands, boats,
// NPCs and skins, plus the stand-in's own entry point GameHost (not game API).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public class GameInfo : MonoBehaviour {
  public static LayerMask LevelLayer = 1 << GameHost.LevelLayerIndex;
  public static LayerMask AffectedByExplosionLayer = ~0;
  public static Camera CurCamera;
  public static AnimationCurve CooknessEatCurve = AnimationCurve.Linear(0f, 0.5f, 1f, 1f);
  public static AnimationCurve CooknessWorthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1.5f);
  public static readonly List<Item> Prefabs = new();
  static Dictionary<string, Item> _nameToSpawnable = new();
  static Dictionary<byte, Item> _idToSpawnable = new();
  static Dictionary<byte, Item> _allItems = new();

  public static Item GetSpawnable(string name) => name != null && _nameToSpawnable.TryGetValue(name.ToLower(), out var i) ? i : null;
  public static Item GetSpawnable(byte id) => _idToSpawnable.TryGetValue(id, out var i) ? i : null;

  [MethodImpl(MethodImplOptions.NoInlining)]
  void Awake() {
    foreach (var p in Prefabs) {
      if (!p) continue;
      _nameToSpawnable[p.name.ToLower()] = p;
      _idToSpawnable[p.ID] = p;
      _allItems[p.ID] = p;
    }
  }

  internal static void Clear() { _nameToSpawnable.Clear(); _idToSpawnable.Clear(); _allItems.Clear(); }
}

public class Server : NetworkBehaviour {
  public static Server Instance;
  public Transform DynamicObjectsHolder;

  void Awake() {
    Instance = this;
    DynamicObjectsHolder = new GameObject("DynamicObjects").transform;
  }

  void OnDestroy() { if (Instance == this) Instance = null; }

  public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default) =>
    InstanceFinder.ServerManager.Spawn(go, ownerConnection, scene);

  public void HitPlayer(Player player, int damage, Vector3 force, Vector3 hitPoint, int hitType) {
    if (!player || player.Dying.IsDead) return;
    player.Movement.Push(force);
    if (!PlayerManager.InGodMode) player.Vitals.ChangeHp(-damage);
  }

  public void HitCreature(Creature creature, Player player, int damage, Vector3 force) =>
    RpcLogic___HitCreature___215526726(creature, player, damage, force);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void RpcLogic___HitCreature___215526726(Creature creature, Player player, int damage, Vector3 force) {
    if (!creature || creature.IsDead) return;
    creature.ServerChangeHp(damage);
    if (creature.Rig && !creature.Rig.isKinematic) creature.Rig.linearVelocity += force;
    if (player && player.IsLocal) PlayerUI.AddDamageNumber(creature.transform.position + Vector3.up, damage);
    if (creature.IsDead && player) player.KillScore.AddKillScore(Mathf.Max(1, creature.TotalWorth), creature.GetName());
  }

  public void RespawnPlayer(Player player, Vector3 deathPos) => RpcLogic___RespawnPlayer___2210451296(player, deathPos);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void RpcLogic___RespawnPlayer___2210451296(Player player, Vector3 deathPos) {
    if (!player || !player.Dying.IsDead) return;
    player.Dying.Revive(SpawnManager.GetPlayerSpawnPos(deathPos), SpawnManager.GetPlayerSpawnRot(deathPos));
  }

  public void ReloadWeapon(Weapon weapon) { if (weapon) weapon.Reload(); }
}

public enum Difficulty { Easy, Normal, Hard }

public class ServerSave {
  public string Name;
  public Difficulty Difficulty;
  public bool Pvp, Hardcore;
  public int Money, CurIsland, MaxIslandUnlocked;
}

public static class SaveSystem {
  public static string Dir = Path.Combine(Path.GetTempPath(), "game-saves");
  static string PathOf(string name) => Path.Combine(Dir, name + ".save");

  public static List<ServerSave> LoadAll() {
    var saves = new List<ServerSave>();
    if (!Directory.Exists(Dir)) return saves;
    foreach (var f in Directory.GetFiles(Dir, "*.save").OrderBy(f => f)) {
      var kv = File.ReadAllLines(f).Select(l => l.Split('=', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
      int Int(string k) => kv.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : 0;
      saves.Add(new ServerSave {
        Name = Path.GetFileNameWithoutExtension(f),
        Difficulty = kv.TryGetValue("difficulty", out var d) && Enum.TryParse<Difficulty>(d, out var dd) ? dd : Difficulty.Normal,
        Pvp = kv.GetValueOrDefault("pvp") == "True", Hardcore = kv.GetValueOrDefault("hardcore") == "True",
        Money = Int("money"), CurIsland = Int("island"), MaxIslandUnlocked = Int("maxIsland"),
      });
    }
    return saves;
  }

  public static void Write(ServerSave s) {
    Directory.CreateDirectory(Dir);
    File.WriteAllText(PathOf(s.Name), $"difficulty={s.Difficulty}\npvp={s.Pvp}\nhardcore={s.Hardcore}\nmoney={s.Money}\n"
      + $"island={s.CurIsland}\nmaxIsland={s.MaxIslandUnlocked}\n");
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void DeleteServer(string name) {
    if (File.Exists(PathOf(name))) File.Delete(PathOf(name));
  }
}

public class SaveManager : MonoBehaviour {
  public static ServerSave CurServerSave;
  public static List<ServerSave> ServerSaves = new();
  public static float AutoSaveSeconds = 300f;
  float _nextAutoSave = -1f;

  public static void LoadAllServers() => ServerSaves = SaveSystem.LoadAll();
  public static void SelectServer(string name) => CurServerSave = ServerSaves.First(s => s.Name == name);

  public static void CreateServer(string name, bool pvp, bool hardcore, Difficulty difficulty) {
    ServerSaves.RemoveAll(s => s.Name == name);
    CurServerSave = new ServerSave { Name = name, Pvp = pvp, Hardcore = hardcore, Difficulty = difficulty };
    ServerSaves.Add(CurServerSave);
    SaveSystem.Write(CurServerSave);
  }

  public static void DeleteSave(string name) {
    SaveSystem.DeleteServer(name);
    ServerSaves.RemoveAll(s => s.Name == name);
    if (CurServerSave?.Name == name) CurServerSave = null;
  }

  public static void OnServerLoaded() => GameHost.LoadWorld();

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void SaveServer(bool autoSave) {
    var s = CurServerSave;
    if (s == null || !GameHost.WorldLoaded) return;
    s.Money = MoneyManager.Money;
    s.CurIsland = OnlineIslandManager.CurIsland;
    s.MaxIslandUnlocked = OnlineIslandManager.MaxIslandUnlocked;
    SaveSystem.Write(s);
    if (!autoSave) ChatManager.ChatMessage("Game saved.");
  }

  static SavedItem ItemToSavedItem(byte slot, Item item) => item ? item.ToSavedItem() : new SavedItem();

  void Update() {
    if (!GameHost.WorldLoaded) { _nextAutoSave = -1f; return; }
    if (_nextAutoSave < 0f) _nextAutoSave = Time.time + AutoSaveSeconds;
    if (Time.time < _nextAutoSave) return;
    _nextAutoSave = Time.time + AutoSaveSeconds;
    SaveServer(true);
  }
}

public class ConnectionManager : MonoBehaviour {
  public static ConnectionManager Instance;
  public bool InLobby;
  void Awake() => Instance = this;
  void OnDestroy() { if (Instance == this) Instance = null; }

  public void CreateOfflineLobby() {
    if (!InstanceFinder.IsServerStarted) FishNet.NetworkHost.StartHost();
    InLobby = true;
  }
}

public class IslandInfo {
  public Vector3 IslandPosition;
  public Vector3 ArchivedIslandPosition;
}

public class IslandManager : MonoBehaviour {
  public static bool IsInitialized, IsLoading;
  static readonly IslandInfo[] _islands = {
    new() { IslandPosition = Vector3.zero, ArchivedIslandPosition = new Vector3(0f, -500f, 0f) },
    new() { IslandPosition = new Vector3(320f, 0f, -180f), ArchivedIslandPosition = new Vector3(320f, -500f, -180f) },
    new() { IslandPosition = new Vector3(-260f, 0f, 300f), ArchivedIslandPosition = new Vector3(-260f, -500f, 300f) },
  };
  public static int TotalIslands => _islands.Length;
  public static IslandInfo GetIslandInfo(int index) => _islands[index];

  internal static void LoadIsland(int index) {
    IsLoading = true;
    if (Island.CurIsland) Destroy(Island.CurIsland.gameObject);
    Island.Build(index, _islands[index].IslandPosition);
    OnlineIslandManager.CurIsland = index;
    IsLoading = false;
    IsInitialized = true;
  }
}

public class OnlineIslandManager : MonoBehaviour {
  public static int CurIsland, MaxIslandUnlocked;
}

public class Island : MonoBehaviour {
  public const float Top = 1.5f;
  public static Island CurIsland;
  public static Vector3 IslandPos;
  public static float IslandSize = 80f;
  public int Index;

  internal static Island Build(int index, Vector3 pos) {
    var go = new GameObject("Island " + index) { layer = GameHost.LevelLayerIndex };
    go.transform.position = pos;
    var box = go.AddComponent<BoxCollider>();
    box.size = new Vector3(IslandSize, 20f, IslandSize);
    box.center = new Vector3(0f, Top - 10f, 0f);
    var island = go.AddComponent<Island>();
    island.Index = index;
    CurIsland = island;
    IslandPos = pos;
    return island;
  }

  public static Vector3 SpawnPos => IslandPos + new Vector3(0f, Top + PlayerMovement.HalfHeight + 0.1f, 0f);
}

public class BoatManager : MonoBehaviour {
  public static BoatManager Instance;
  public static Dictionary<Collider, Boat> ColToBoat = new();
  public List<Boat> Boats = new();
  void Awake() => Instance = this;
  void OnDestroy() { if (Instance == this) Instance = null; }

  public bool TryMoveBoat(Vector3 pos, Quaternion rot) {
    var boat = Boats.FirstOrDefault(b => b);
    if (!boat) return false;
    boat.HiddenPhysicsRig.position = pos;
    boat.HiddenPhysicsRig.rotation = rot;
    boat.HiddenPhysicsRig.linearVelocity = Vector3.zero;
    boat.transform.SetPositionAndRotation(pos, rot);
    return true;
  }

  internal Boat Build(Vector3 pos) {
    var go = new GameObject("Boat") { layer = GameHost.BoatLayer };
    go.transform.position = pos;
    var rig = go.AddComponent<Rigidbody>();
    rig.useGravity = false;
    var col = go.AddComponent<BoxCollider>();
    col.size = new Vector3(3f, 1f, 6f);
    var boat = go.AddComponent<Boat>();
    boat.HiddenPhysicsRig = rig;
    boat.Home = pos;
    ColToBoat[col] = boat;
    Boats.Add(boat);
    return boat;
  }
}

public class Boat : MonoBehaviour {
  public static bool IsDrivingLocally;
  public Rigidbody HiddenPhysicsRig;
  public Vector3 Home;
  public float ReturnRadius = 60f, ReturnAccel = 3f;

  void FixedUpdate() {
    var v = HiddenPhysicsRig.linearVelocity;
    v.y = (0.3f - HiddenPhysicsRig.position.y) * 3f;
    v.x *= 0.98f; v.z *= 0.98f;
    HiddenPhysicsRig.linearVelocity = v;
    ApplyReturnForce();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void ApplyReturnForce() {
    var d = Home - HiddenPhysicsRig.position;
    d.y = 0f;
    if (d.magnitude > ReturnRadius) HiddenPhysicsRig.linearVelocity += d.normalized * ReturnAccel * Time.fixedDeltaTime;
  }
}

public class SelfDrivingBoat : MonoBehaviour {
  public static bool IsDriving;
}

public class NPC : MonoBehaviour {}

public class NPCManager : MonoBehaviour {
  public static NPCManager Instance;
  public bool FinalBossKilled;
  void Awake() => Instance = this;
  void OnDestroy() { if (Instance == this) Instance = null; }
}

public class Clothes : ScriptableObject {
  public Mesh OutfitMesh, HatMesh, AccessoryMesh;
}

public class SkinManager : MonoBehaviour {
  static SkinManager _instance;
  Clothes _kioskLady, _grillmaster, _military, _lighthouseKeeper, _swampLady, _tourist, _scaredGuyInShorts, _jacob, _archer,
    _andrei, _gunStoreClerc, _scientist;

  void Awake() {
    _instance = this;
    foreach (var f in typeof(SkinManager).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
      if (f.FieldType == typeof(Clothes)) {
        var c = ScriptableObject.CreateInstance<Clothes>();
        c.name = f.Name.TrimStart('_');
        f.SetValue(this, c);
      }
  }

  void OnDestroy() { if (_instance == this) _instance = null; }
}

public static class GameHost {
  public const int PlayerLayer = 3, LevelLayerIndex = 6, BoatLayer = 8;
  public const ulong SteamIdBase = 76561198000000000UL;
  public static bool WorldLoaded { get; private set; }
  static GameObject _menu, _scene;

  [ModuleInitializer]
  internal static void Hook() => Host.OnReset += ResetStatics;

  public static Player Start(string saveName) {
    Menu();
    SaveManager.LoadAllServers();
    if (SaveManager.ServerSaves.Any(s => s.Name == saveName)) SaveManager.SelectServer(saveName);
    else SaveManager.CreateServer(saveName, false, false, Difficulty.Normal);
    ConnectionManager.Instance.CreateOfflineLobby();
    SaveManager.OnServerLoaded();
    return Player.LocalPlayer;
  }

  public static void Menu() {
    if (_menu) return;
    _menu = new GameObject("MenuManagers");
    UnityEngine.Object.DontDestroyOnLoad(_menu);
    _menu.AddComponent<ConnectionManager>();
    _menu.AddComponent<SaveManager>();
    _menu.AddComponent<SkinManager>();
    _menu.AddComponent<ButtonManager>();
    _menu.AddComponent<SpriteManager>();
  }

  internal static void LoadWorld() {
    if (WorldLoaded) return;
    Menu();
    var save = SaveManager.CurServerSave ?? new ServerSave { Name = "Default" };
    SaveManager.CurServerSave = save;
    WorldHost.Start();
    _scene = new GameObject("GameManagers");
    _scene.AddComponent<GameInfo>();
    _scene.AddComponent<PlayerManager>();
    _scene.AddComponent<ChatManager>();
    _scene.AddComponent<PauseManager>();
    _scene.AddComponent<NPCManager>();
    _scene.AddComponent<EndGameUI>();
    _scene.AddComponent<EndGameEffects>();
    _scene.AddComponent<IslandManager>();
    _scene.AddComponent<OnlineIslandManager>();
    var boats = _scene.AddComponent<BoatManager>();
    var server = new GameObject("Server").AddComponent<Server>();
    var money = new GameObject("MoneyManager").AddComponent<MoneyManager>();
    InstanceFinder.ServerManager.Spawn(server.gameObject);
    InstanceFinder.ServerManager.Spawn(money.gameObject);
    money._money.Value = save.Money;
    OnlineIslandManager.MaxIslandUnlocked = save.MaxIslandUnlocked;
    IslandManager.LoadIsland(Mathf.Clamp(save.CurIsland, 0, IslandManager.TotalIslands - 1));
    boats.Build(Island.IslandPos + new Vector3(Island.IslandSize * 0.5f + 8f, 0.3f, 0f));
    WorldLoaded = true;
    SpawnPlayer(InstanceFinder.ClientManager.Connection, "Host");
    PlayerCamera.ToggleMouse(false);
  }

  public static Player SpawnPlayer(NetworkConnection conn, string name) {
    bool local = conn != null && conn.IsLocalClient;
    var go = new GameObject("Player " + name) { layer = PlayerLayer };
    var rig = go.AddComponent<Rigidbody>();
    rig.useGravity = false;
    var col = go.AddComponent<CapsuleCollider>();
    col.height = PlayerMovement.HalfHeight * 2f;
    col.radius = 0.4f;
    var p = go.AddComponent<Player>();
    p.SteamName = name;
    p.SteamID = SteamIdBase + (ulong)PlayerManager.Players.Count + 1;
    if (local) Player.LocalPlayer = p;
    (p.Movement = go.AddComponent<PlayerMovement>()).Setup(p, rig, col);
    (p.Holding = go.AddComponent<PlayerHolding>()).Setup(p);
    (p.Inventory = go.AddComponent<PlayerInventory>()).Setup(p);
    (p.Dying = go.AddComponent<PlayerDying>()).Setup(p);
    (p.Vitals = go.AddComponent<PlayerVitals>()).Setup(p);
    (p.Eating = go.AddComponent<PlayerEating>()).Setup(p);
    (p.Punching = go.AddComponent<PlayerPunching>()).Setup(p);
    (p.ScreenShake = go.AddComponent<ScreenShake>()).Setup(p);
    p.KillScore = go.AddComponent<PlayerKillScore>();
    p.Hands = go.AddComponent<PlayerHands>();

    p.CamObject = Child(go.transform, "CamObject", new Vector3(0f, 0.7f, 0f));
    var cam = Child(p.CamObject, "Main Camera", Vector3.zero).gameObject.AddComponent<Camera>();
    cam.enabled = local;
    if (local) cam.tag = "MainCamera";
    (p.Camera = p.CamObject.gameObject.AddComponent<PlayerCamera>()).Setup(p, cam);
    p.Hands.Hands = new[] { -0.3f, 0.3f }.Select(x => {
      var h = Child(p.CamObject, x < 0 ? "LeftHand" : "RightHand", new Vector3(x, -0.35f, 0.45f)).gameObject.AddComponent<PlayerHand>();
      h.Setup(p);
      return h;
    }).ToArray();
    var deathCam = Child(go.transform, "DeathCam", Vector3.zero).gameObject.AddComponent<Camera>();
    deathCam.gameObject.SetActive(false);
    (p.DeathCam = go.AddComponent<PlayerDeathCam>()).Setup(p, deathCam);

    InstanceFinder.ServerManager.Spawn(go, conn);
    PlayerManager.Players.Add(p);
    PlayerManager.AlivePlayers.Add(p);
    var spot = Island.SpawnPos + new Vector3(2f * (PlayerManager.Players.Count - 1), 0f, 0f);
    p.LocalTeleport(spot, 0f, true);
    if (local) {
      p.SetCurCam(cam);
      PlayerUI.Build(p);
    }
    return p;
  }

  static Transform Child(Transform parent, string name, Vector3 at) {
    var t = new GameObject(name).transform;
    t.SetParent(parent, false);
    t.localPosition = at;
    return t;
  }

  static void ResetStatics() {
    WorldLoaded = false;
    _menu = _scene = null;
    Player.LocalPlayer = null;
    PlayerManager.Players.Clear();
    PlayerManager.AlivePlayers.Clear();
    PlayerManager.InGodMode = false;
    GameInfo.Clear();
    GameInfo.Prefabs.Clear();
    GameInfo.CurCamera = null;
    ChatManager.IsTyping = false;
    ChatManager.Messages.Clear();
    PauseManager.IsPaused = false;
    PlayerUI.DamageNumbers.Clear();
    PlayerUI.BossUIShown = false;
    EndGameUI.IsShowingEndGame = EndGameEffects.IsShowingEndGame = false;
    SaveManager.CurServerSave = null;
    SaveManager.ServerSaves = new();
    IslandManager.IsInitialized = IslandManager.IsLoading = false;
    OnlineIslandManager.CurIsland = OnlineIslandManager.MaxIslandUnlocked = 0;
    Island.CurIsland = null;
    Island.IslandPos = Vector3.zero;
    BoatManager.ColToBoat.Clear();
    Boat.IsDrivingLocally = SelfDrivingBoat.IsDriving = false;
  }
}
