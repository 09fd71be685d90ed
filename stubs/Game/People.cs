// Stand-in for the game's Assembly-CSharp: the player and its parts (movement, camera, hands, inventory, vitals, dying).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class Player : NetworkBehaviour {
  public static Player LocalPlayer;
  public ulong SteamID;
  public string SteamName;
  public Transform CamObject;
  public PlayerCamera Camera;
  public PlayerMovement Movement;
  public PlayerHolding Holding;
  public PlayerInventory Inventory;
  public PlayerDying Dying;
  public PlayerVitals Vitals;
  public PlayerEating Eating;
  public PlayerHands Hands;
  public PlayerPunching Punching;
  public PlayerKillScore KillScore;
  public PlayerDeathCam DeathCam;
  public ScreenShake ScreenShake;
  public Quaternion CurPlayerRot = Quaternion.identity;
  public Transform Transform => transform;
  public bool IsLocal => this == LocalPlayer;
  public bool BlockInputs {
    [MethodImpl(MethodImplOptions.NoInlining)]
    get => PauseManager.IsPaused || ChatManager.IsTyping || EndGameUI.IsShowingEndGame;
  }

  public void LocalTeleport(Vector3 pos, float rot = float.NaN, bool resetVelocity = false) {
    transform.position = pos;
    var rig = Movement ? Movement.Rig : null;
    if (rig) { rig.position = pos; if (resetVelocity) rig.linearVelocity = Vector3.zero; }
    if (!float.IsNaN(rot) && Camera) Camera.SetYaw(rot);
  }

  public void SetCurCam(UnityEngine.Camera cam) { if (IsLocal) GameInfo.CurCamera = cam; }

  void OnDestroy() {
    PlayerManager.Players.Remove(this);
    PlayerManager.AlivePlayers.Remove(this);
    if (LocalPlayer == this) LocalPlayer = null;
  }
}

public class PlayerManager : MonoBehaviour {
  public static List<Player> Players = new();
  public static List<Player> AlivePlayers = new();
  public static bool InGodMode;
  public static void ToggleGodMode() => InGodMode = !InGodMode;
}

public class PlayerMovement : MonoBehaviour {
  public const float HalfHeight = 1f;
  public float Speed = 5f, JumpSpeed = 6f, Gravity = 20f;
  public bool Grounded, OnBoat;
  Rigidbody _rig;
  CapsuleCollider _col;
  Vector2 _moveInput;
  bool _jump;
  Player _p;
  public Rigidbody Rig => _rig;

  internal void Setup(Player p, Rigidbody rig, CapsuleCollider col) { _p = p; _rig = rig; _col = col; }

  void Update() {
    if (!_p.IsLocal || _p.BlockInputs || _p.Dying.IsDead || Keyboard.current == null) return;
    var kb = Keyboard.current;
    if (kb.wKey.isPressed || kb.aKey.isPressed || kb.sKey.isPressed || kb.dKey.isPressed || kb.wKey.wasReleasedThisFrame
        || kb.aKey.wasReleasedThisFrame || kb.sKey.wasReleasedThisFrame || kb.dKey.wasReleasedThisFrame)
      _moveInput = new Vector2((kb.dKey.isPressed ? 1 : 0) - (kb.aKey.isPressed ? 1 : 0), (kb.wKey.isPressed ? 1 : 0) - (kb.sKey.isPressed ? 1 : 0));
    if (kb.spaceKey.wasPressedThisFrame) _jump = true;
  }

  void FixedUpdate() {
    if (_rig.isKinematic) return;
    float dt = Time.fixedDeltaTime;
    var pos = _rig.position;
    var v = _rig.linearVelocity;
    Grounded = false; OnBoat = false;
    int mask = GameInfo.LevelLayer.value | 1 << GameHost.BoatLayer;
    if (v.y <= 0.01f && Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var hit, HalfHeight + 0.65f, mask, QueryTriggerInteraction.Ignore)) {
      Grounded = true;
      OnBoat = BoatManager.ColToBoat.ContainsKey(hit.collider);
      pos.y = hit.point.y + HalfHeight;
      v.y = 0f;
    } else v.y -= Gravity * dt;
    if (pos.y < WaterY - 0.4f && !Grounded) v.y = Mathf.MoveTowards(v.y, 2f, 30f * dt);
    var wish = _p.Dying.IsDead ? Vector3.zero : _p.CurPlayerRot * new Vector3(_moveInput.x, 0f, _moveInput.y);
    if (wish.sqrMagnitude > 1f) wish.Normalize();
    var flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), wish * Speed, (Grounded ? 50f : 10f) * dt);
    v.x = flat.x; v.z = flat.z;
    if (_jump && Grounded && !_p.Dying.IsDead) v.y = JumpSpeed;
    _jump = false;
    _rig.position = pos;
    transform.position = pos;
    _rig.linearVelocity = v;
  }

  const float WaterY = 0f;
  internal void Push(Vector3 velocity) { if (_rig && !_rig.isKinematic) _rig.linearVelocity += velocity; }
}

public class PlayerCamera : MonoBehaviour {
  public UnityEngine.Camera Cam;
  public Transform CamTransform;
  public float Sensitivity = 0.1f;
  Vector3 _rot;
  Player _p;

  internal void Setup(Player p, UnityEngine.Camera cam) { _p = p; Cam = cam; CamTransform = cam.transform; }
  internal void SetYaw(float yaw) => _rot.y = yaw;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void ToggleMouse(bool show) {
    Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked;
    Cursor.visible = show;
  }

  void LateUpdate() {
    if (_p.IsLocal && !_p.BlockInputs && Cursor.lockState == CursorLockMode.Locked && Mouse.current != null) {
      var d = Mouse.current.delta.ReadValue();
      _rot.y += d.x * Sensitivity;
      _rot.x = Mathf.Clamp(_rot.x - d.y * Sensitivity, -89f, 89f);
    }
    _p.CurPlayerRot = Quaternion.Euler(0f, _rot.y, 0f);
    _p.transform.rotation = _p.CurPlayerRot;
    transform.localRotation = Quaternion.Euler(_rot.x, 0f, 0f);
  }
}

public class ScreenShake : MonoBehaviour {
  float _amount;
  Player _p;
  internal void Setup(Player p) => _p = p;

  public void ShakeAt(Vector3 pos, int priority, float strength, float speed, float range) {
    float d = Vector3.Distance(pos, transform.position);
    if (d < range) _amount = Mathf.Max(_amount, strength / 10000f * (1f - d / range));
  }

  void LateUpdate() {
    if (!_p.Camera || !_p.Camera.CamTransform) return;
    _amount = Mathf.MoveTowards(_amount, 0f, Time.deltaTime * 0.5f);
    _p.Camera.CamTransform.localPosition = _amount > 0f
      ? new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * _amount : Vector3.zero;
  }
}

public class PlayerVitals : MonoBehaviour {
  public int Hp = 100, MaxHp = 100;
  public float Fullness = 100f, MaxFullness = 100f, HungerPerSecond = 0.05f;
  Player _p;
  internal void Setup(Player p) => _p = p;

  public void Heal(int amount) { if (!_p.Dying.IsDead) Hp = Mathf.Clamp(Hp + amount, 0, MaxHp); }
  public void RestoreFullness(int amount) => Fullness = Mathf.Clamp(Fullness + amount, 0f, MaxFullness);

  internal void ChangeHp(int delta) {
    if (_p.Dying.IsDead) return;
    Hp = Mathf.Clamp(Hp + delta, 0, MaxHp);
    if (Hp == 0) _p.Dying.Die();
  }

  void Update() { if (!_p.Dying.IsDead) Fullness = Mathf.Max(0f, Fullness - HungerPerSecond * Time.deltaTime); }
}

public class PlayerDying : MonoBehaviour {
  public bool IsDead;
  public DeadPlayer DeadPlayer;
  public float GiveUpAfter = 1f;
  Vector3 _deathPos;
  float _deadSince;
  Player _p;
  internal void Setup(Player p) => _p = p;

  void Update() {
    if (IsDead && _p.IsLocal && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) MouseClick();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void MouseClick() {
    if (!IsDead || Time.time - _deadSince < GiveUpAfter || !Server.Instance) return;
    Server.Instance.RespawnPlayer(_p, _deathPos);
  }

  internal void Die() {
    if (IsDead) return;
    IsDead = true;
    _deadSince = Time.time;
    _deathPos = transform.position;
    PlayerManager.AlivePlayers.Remove(_p);
    if (_p.Holding.HeldItem) _p.Holding.Drop();
    var body = new GameObject("DeadPlayer " + _p.SteamName);
    body.transform.SetPositionAndRotation(_deathPos, _p.CurPlayerRot);
    body.AddComponent<Rigidbody>();
    body.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.4f, 1.8f);
    DeadPlayer = body.AddComponent<DeadPlayer>();
    DeadPlayer.Player = _p;
    if (Server.Instance) Server.Instance.Spawn(body);
    _p.Movement.Rig.isKinematic = true;
    _p.Movement.GetComponent<CapsuleCollider>().enabled = false;
    _p.DeathCam.Show(true);
    Debug.Log($"{_p.SteamName} died");
  }

  internal void Revive(Vector3 pos, float rot) {
    IsDead = false;
    DeadPlayer = null;
    _p.Vitals.Hp = _p.Vitals.MaxHp;
    if (!PlayerManager.AlivePlayers.Contains(_p)) PlayerManager.AlivePlayers.Add(_p);
    _p.Movement.GetComponent<CapsuleCollider>().enabled = true;
    _p.Movement.Rig.isKinematic = false;
    _p.LocalTeleport(pos, rot, true);
    _p.DeathCam.Show(false);
  }
}

public class DeadPlayer : Item {
  public Player Player;
}

public class PlayerDeathCam : MonoBehaviour {
  UnityEngine.Camera _deathCam;
  Player _p;
  internal void Setup(Player p, UnityEngine.Camera cam) { _p = p; _deathCam = cam; }

  internal void Show(bool on) {
    _deathCam.gameObject.SetActive(on && _p.IsLocal);
    if (on) _deathCam.transform.SetPositionAndRotation(transform.position + new Vector3(0f, 4f, -4f), Quaternion.Euler(45f, 0f, 0f));
    _p.SetCurCam(on ? _deathCam : _p.Camera.Cam);
  }
}

public class PlayerHolding : MonoBehaviour {
  public Item HeldItem;
  public Item UninitializedHeldItem;
  int _heldFrame;
  Player _p;
  internal void Setup(Player p) => _p = p;

  public static Player HolderOf(Item item) {
    foreach (var p in PlayerManager.Players) if (p && p.Holding.HeldItem == item) return p;
    return null;
  }

  void Update() {
    if (!HeldItem) HeldItem = null;
    if (UninitializedHeldItem && Time.frameCount > _heldFrame) UninitializedHeldItem = null;
    if (!_p.IsLocal || _p.BlockInputs || _p.Dying.IsDead || Mouse.current == null) { Look(null); return; }
    LookAndInteract();
    if (Mouse.current.leftButton.isPressed) PrimaryInput();
    if (Mouse.current.rightButton.isPressed) SecondaryInput();
    if (Keyboard.current != null && Keyboard.current.gKey.wasPressedThisFrame && HeldItem) Drop();
  }

  // What the player looks at within reach: an Interactable is hovered and E interacts with it; E picks up a loose item.
  // The look ray sees only Interactables on the Interactable layer and loose items, through everything else.
  static readonly int InteractableLayer = LayerMask.NameToLayer("Interactable");
  Interactable _looked;
  void Look(Interactable i) {
    if (_looked == i) return;
    if (_looked) _looked.UnHover();
    _looked = i;
    if (i) i.Hover();
  }

  void LookAndInteract() {
    Interactable target = null; Item loose = null;
    var hits = _p.Camera ? Physics.RaycastAll(_p.Camera.CamTransform.position, _p.Camera.CamTransform.forward, 3.5f, ~0, QueryTriggerInteraction.Ignore) : new RaycastHit[0];
    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
    foreach (var hit in hits) {
      target = hit.collider.gameObject.layer == InteractableLayer ? hit.collider.GetComponentInParent<Interactable>() : null;
      loose = hit.collider.GetComponentInParent<Item>();
      if (loose && (loose == HeldItem || PlayerInventory.OwnerOf(loose) || loose is Creature c && !c.IsDead)) loose = null;
      if (target || loose) break;
    }
    Look(target);
    if (Keyboard.current == null || !Keyboard.current.eKey.wasPressedThisFrame) return;
    if (target) target.Interact(_p);
    else if (loose) loose.PickUp(_p, true, true);
  }

  void LateUpdate() {
    if (!HeldItem || !_p.Camera) return;
    var cam = _p.Camera.CamTransform;
    HeldItem.transform.SetPositionAndRotation(cam.position + cam.rotation * new Vector3(0.35f, -0.3f, 0.6f), cam.rotation);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void PrimaryInput() { if (HeldItem is Tool t) t.PrimaryInput(); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void SecondaryInput() {
    if (HeldItem is Tool t) t.SecondaryInput();
    else if (HeldItem is Creature && Mouse.current.rightButton.wasPressedThisFrame) _p.Eating.Begin();
  }

  public void Hold(Item item) {
    if (!item || HeldItem == item) return;
    if (HeldItem) {
      int open = _p.Inventory.OpenSlot();
      if (open >= 0) _p.Inventory.Store((byte)open, HeldItem); else Drop();
    }
    _p.Inventory.Forget(item);
    HeldItem = UninitializedHeldItem = item;
    _heldFrame = Time.frameCount;
    item.gameObject.SetActive(true);
    if (item.Rig) { item.Rig.isKinematic = true; item.Rig.linearVelocity = Vector3.zero; }
  }

  public void Drop() {
    var item = HeldItem;
    HeldItem = UninitializedHeldItem = null;
    if (!item) return;
    var cam = _p.Camera.CamTransform;
    item.transform.position = cam.position + cam.forward * 0.8f;
    if (item.Rig) { item.Rig.isKinematic = false; item.Rig.linearVelocity = cam.forward * 2f; }
  }
}

public class PlayerInventory : MonoBehaviour {
  public const int SlotCount = 5;
  public Dictionary<byte, Item> _items = new();
  List<InventorySlot> _itemSlots = new();
  Player _p;
  internal void Setup(Player p) => _p = p;

  public static Player OwnerOf(Item item) {
    foreach (var p in PlayerManager.Players) if (p && p.Inventory.HasItemInInventory(item)) return p;
    return null;
  }

  public bool HasItemInInventory(Item item) => item && _items.ContainsValue(item);

  public void RemoveItem(Item item) {
    Forget(item);
    if (_p.Holding.HeldItem == item) _p.Holding.HeldItem = _p.Holding.UninitializedHeldItem = null;
  }

  public void LocalTrySelectSlot(int slot) {
    var held = _p.Holding.HeldItem;
    if (slot < 0 || slot >= SlotCount) {
      int open = OpenSlot();
      if (held && open >= 0) { _p.Holding.HeldItem = null; Store((byte)open, held); }
      return;
    }
    _items.TryGetValue((byte)slot, out var there);
    if (!there && !held) return;
    _p.Holding.HeldItem = null;
    Forget(there);
    if (held) Store((byte)slot, held);
    if (there) _p.Holding.Hold(there);
  }

  internal int OpenSlot() {
    for (int i = 0; i < SlotCount; i++) if (!_items.TryGetValue((byte)i, out var it) || !it) return i;
    return -1;
  }

  internal void Store(byte slot, Item item) {
    _items[slot] = item;
    item.gameObject.SetActive(false);
    Refresh();
  }

  internal void Forget(Item item) {
    if (!item) return;
    foreach (var kv in new List<KeyValuePair<byte, Item>>(_items)) if (kv.Value == item) _items.Remove(kv.Key);
    Refresh();
  }

  internal void AddSlot(InventorySlot slot) => _itemSlots.Add(slot);

  void Refresh() {
    for (int i = 0; i < _itemSlots.Count; i++) {
      _items.TryGetValue((byte)i, out var it);
      if (_itemSlots[i] && _itemSlots[i].Item != it) _itemSlots[i].SetItem(it);
    }
  }

  void Update() {
    foreach (var kv in new List<KeyValuePair<byte, Item>>(_items)) if (!kv.Value) _items.Remove(kv.Key);
    Refresh();
    if (!_p.IsLocal || _p.BlockInputs || _p.Dying.IsDead || Keyboard.current == null) return;
    var kb = Keyboard.current;
    var keys = new[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key };
    for (int i = 0; i < SlotCount; i++) if (keys[i].wasPressedThisFrame) LocalTrySelectSlot(i);
    if (kb.qKey.wasPressedThisFrame) LocalTrySelectSlot(-1);
  }
}

public class InventorySlot : MonoBehaviour {
  public Item Item;
  RectTransform _slot;
  Renderer _renderer;
  MeshFilter _filter;

  internal void Setup(RectTransform slot, MeshFilter filter) { _slot = slot; _filter = filter; _renderer = filter.GetComponent<MeshRenderer>(); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetItem(Item item) {
    Item = item;
    _filter.sharedMesh = item ? item.Mesh : null;
    var look = item ? item.GetComponentInChildren<Renderer>(true) : null;
    _renderer.sharedMaterials = look ? look.sharedMaterials : new Material[0];
    _renderer.enabled = item;
  }
}

public class PlayerEating : MonoBehaviour {
  public readonly SyncVar<bool> _isEating = new();
  public float EatSeconds = 2f;
  Player _p;
  internal void Setup(Player p) => _p = p;
  internal void Begin() => StartEating();

  void StartEating() {
    if (_isEating.Value || _p.Holding.HeldItem is not Creature food) return;
    StartCoroutine(Eat(food));
  }

  IEnumerator Eat(Creature food) {
    _isEating.Value = true;
    yield return new WaitForSeconds(EatSeconds);
    _isEating.Value = false;
    if (!food || _p.Holding.HeldItem != food || _p.Dying.IsDead) yield break;
    float cook = GameInfo.CooknessEatCurve.Evaluate(food.Cookness);
    _p.Vitals.RestoreFullness((int)(food.FullnessToRestore * cook));
    _p.Vitals.Heal((int)(food.HpToRestore * cook));
    _p.Inventory.RemoveItem(food);
    food.DestroyItem();
  }
}

public class PlayerPunching : MonoBehaviour {
  public int Damage = 10;
  public float Reach = 2.2f, Cooldown = 0.45f;
  float _next;
  Player _p;
  internal void Setup(Player p) => _p = p;

  void Update() {
    if (_p.IsLocal && !_p.BlockInputs && !_p.Dying.IsDead && !_p.Holding.HeldItem && Mouse.current != null
        && Mouse.current.leftButton.wasPressedThisFrame) PunchInput();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void PunchInput() { if (CanPunch()) Punch(); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  bool CanPunch() => Time.time >= _next && !_p.Holding.HeldItem && !_p.Dying.IsDead;

  void Punch() {
    _next = Time.time + Cooldown;
    var cam = _p.Camera.CamTransform;
    if (!Physics.SphereCast(cam.position, 0.3f, cam.forward, out var hit, Reach, ~(1 << GameHost.PlayerLayer), QueryTriggerInteraction.Ignore)) return;
    var c = hit.collider.GetComponentInParent<Creature>();
    if (c && !c.IsDead && Server.Instance) Server.Instance.HitCreature(c, _p, Damage, cam.forward * 3f);
  }
}

public class PlayerKillScore : MonoBehaviour {
  public float ShowSeconds = 1.5f;
  public string Current;
  Queue<string> _killScoreQueue = new();
  float _until;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void AddKillScore(int score, string name) => _killScoreQueue.Enqueue($"+{score} {name}");

  void Update() {
    if (Time.time < _until) return;
    Current = _killScoreQueue.Count > 0 ? _killScoreQueue.Dequeue() : null;
    if (Current != null) _until = Time.time + ShowSeconds;
    if (GetComponent<Player>().IsLocal) PlayerUI.ShowKillScore(Current);
  }
}

public class PlayerHands : MonoBehaviour {
  public PlayerHand[] Hands;
  public bool ToolHandsShown;
  public void ToggleHandMeshes(bool show) { foreach (var h in Hands) h.gameObject.SetActive(show); }
  void ToggleToolHands(bool show) { ToolHandsShown = show; ToggleHandMeshes(!show); }
}

public class PlayerHand : MonoBehaviour {
  Player _p;
  internal void Setup(Player p) => _p = p;

  int PlayerTryOpenSlot(int slot) {
    if (slot >= 0 && slot < PlayerInventory.SlotCount && (!_p.Inventory._items.TryGetValue((byte)slot, out var it) || !it)) return slot;
    return _p.Inventory.OpenSlot();
  }
}
