// Stand-in for the game's Assembly-CSharp: the player's HUD, chat, money, pause menu, radar and end screens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class PlayerUI : MonoBehaviour {
  public static readonly List<(Vector3 Pos, int Damage, bool Crit, float Time)> DamageNumbers = new();
  public static bool BossUIShown;
  static PlayerUI _instance;
  MoneyUI _moneyUI;
  TextMeshProUGUI _lookAtText, _hpText, _killScoreText;
  GameObject _bossUI;
  Transform _lookTarget;
  Vector3 _lookOffset;
  Player _p;

  internal static PlayerUI Build(Player p) {
    var root = Ui.Canvas("PlayerUI");
    var ui = root.AddComponent<PlayerUI>();
    _instance = ui;
    ui._p = p;
    ui._lookAtText = Ui.Text(root.transform, "LookAtText", "", new Vector2(0.5f, 0.45f), 24f);
    ui._lookAtText.gameObject.SetActive(false);
    ui._hpText = Ui.Text(root.transform, "Hp", "", new Vector2(0.08f, 0.06f), 28f);
    ui._killScoreText = Ui.Text(root.transform, "KillScore", "", new Vector2(0.5f, 0.7f), 30f);
    ui._bossUI = Ui.Text(root.transform, "BossBar", "BOSS", new Vector2(0.5f, 0.92f), 26f).gameObject;
    ui._bossUI.SetActive(BossUIShown);
    ui._moneyUI = MoneyUI.Build(root.transform);
    var hotbar = Ui.Rect(root.transform, "Hotbar", new Vector2(0.5f, 0.06f), new Vector2(PlayerInventory.SlotCount * 90f, 90f));
    for (int i = 0; i < PlayerInventory.SlotCount; i++) {
      var slot = Ui.Rect(hotbar, "Slot " + (i + 1), new Vector2((i + 0.5f) / PlayerInventory.SlotCount, 0.5f), new Vector2(80f, 80f));
      var model = new GameObject("ItemModel");
      model.transform.SetParent(slot, false);
      var filter = model.AddComponent<MeshFilter>();
      model.AddComponent<MeshRenderer>().enabled = false;
      var s = slot.gameObject.AddComponent<InventorySlot>();
      s.Setup(slot, filter);
      p.Inventory.AddSlot(s);
    }
    root.AddComponent<RadarUI>().Build(root.transform);
    return ui;
  }

  public static void SetLookAtText(string text, Transform target, Vector3 offset, bool showInput = true) {
    if (!_instance) return;
    _instance._lookAtText.text = text;
    _instance._lookAtText.gameObject.SetActive(true);
    _instance._lookTarget = target;
    _instance._lookOffset = offset;
  }

  public static void HideLookAtText(string text) {
    if (!_instance || _instance._lookAtText.text != text) return;
    _instance._lookAtText.gameObject.SetActive(false);
    _instance._lookTarget = null;
  }

  public static void AddDamageNumber(Vector3 pos, int damage, bool crit = false) {
    if (!DecalManager.UseDamageNumbers) return;
    DamageNumbers.Add((pos, damage, crit, Time.time));
    if (DamageNumbers.Count > 200) DamageNumbers.RemoveAt(0);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void ToggleBossUI(bool show) {
    BossUIShown = show;
    if (_instance) _instance._bossUI.SetActive(show);
  }

  internal static void ShowKillScore(string text) { if (_instance) _instance._killScoreText.text = text ?? ""; }

  void Update() {
    if (!_p) { Destroy(gameObject); return; }
    _hpText.text = _p.Dying.IsDead ? "DEAD - click to respawn" : "HP " + _p.Vitals.Hp;
    if (_lookAtText.gameObject.activeSelf && _lookTarget is not null && !_lookTarget) _lookAtText.gameObject.SetActive(false);
  }

  void OnDestroy() { if (_instance == this) _instance = null; }
}

public class MoneyUI : MonoBehaviour {
  RectTransform _moneyTextHolder;
  TextMeshProUGUI _moneyText;

  internal static MoneyUI Build(Transform parent) {
    var holder = Ui.Rect(parent, "Money", new Vector2(0.92f, 0.94f), new Vector2(200f, 50f));
    var ui = holder.gameObject.AddComponent<MoneyUI>();
    ui._moneyTextHolder = holder;
    ui._moneyText = Ui.Text(holder, "MoneyText", "", new Vector2(0.5f, 0.5f), 30f);
    return ui;
  }

  void Update() => _moneyText.text = "$" + MoneyManager.Money;
}

public enum Currency { Money }

public class MoneyManager : NetworkBehaviour {
  public static MoneyManager Instance;
  public readonly SyncVar<int> _money = new();
  public static int Money => Instance ? Instance._money.Value : 0;

  public static void SellItem(Item item) {
    if (!Instance || !item || item.IsDestroying) return;
    Instance._money.Value += item.TotalWorth;
    PlayerInventory.OwnerOf(item)?.Inventory.RemoveItem(item);
    PlayerHolding.HolderOf(item)?.Inventory.RemoveItem(item);
    item.DestroyItem();
  }

  void Awake() => Instance = this;
  void OnDestroy() { if (Instance == this) Instance = null; }
}

public class ChatManager : MonoBehaviour {
  public static bool IsTyping;
  public static readonly List<string> Messages = new();

  public static void ChatMessage(string message) {
    Messages.Add(message);
    System.Console.WriteLine("[chat] " + Regex.Replace(message ?? "", "<[^>]*>", ""));
  }
}

public class SpriteManager : MonoBehaviour {
  public static string GetPickUpInput() => "[E]";
}

public class PauseManager : MonoBehaviour {
  public static bool IsPaused;
  GameObject _menu;

  void Awake() {
    _menu = Ui.Canvas("PauseMenu");
    Ui.Text(_menu.transform, "Title", "PAUSED", new Vector2(0.5f, 0.7f), 40f);
    Ui.Button(_menu.transform, "Resume", new Vector2(0.5f, 0.55f), () => PauseInput());
    Ui.Button(_menu.transform, "Save game", new Vector2(0.5f, 0.45f), () => SaveManager.SaveServer(false));
    _menu.SetActive(false);
  }

  void Update() {
    if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) PauseInput();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void PauseInput() {
    IsPaused = !IsPaused;
    _menu.SetActive(IsPaused);
    PlayerCamera.ToggleMouse(IsPaused);
  }

  void OnDestroy() { IsPaused = false; if (_menu) Destroy(_menu); }
}

public class MapDot {
  Image _dot;
  public MapDot() {}
  internal MapDot(Image dot) => _dot = dot;
  internal Image Dot => _dot;
}

public class RadarUI : MonoBehaviour {
  public float MetersPerPixel = 4f, Radius = 90f;
  MapDot[] _islandDots = new MapDot[0];
  RectTransform _radar;
  float _next;

  internal void Build(Transform parent) {
    _radar = Ui.Rect(parent, "Radar", new Vector2(0.9f, 0.2f), new Vector2(Radius * 2f, Radius * 2f));
    _islandDots = new MapDot[IslandManager.TotalIslands];
    for (int i = 0; i < _islandDots.Length; i++) {
      var dot = Ui.Rect(_radar, "IslandDot " + i, new Vector2(0.5f, 0.5f), new Vector2(10f, 10f)).gameObject.AddComponent<Image>();
      _islandDots[i] = new MapDot(dot);
    }
  }

  void Update() {
    if (Time.time < _next) return;
    _next = Time.time + 0.5f;
    UpdateIslandDots();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateIslandDots() {
    for (int i = 0; i < _islandDots.Length; i++) UpdateDot(_islandDots[i], IslandManager.GetIslandInfo(i).IslandPosition);
  }

  void UpdateDot(MapDot dot, Vector3 pos) {
    var me = Player.LocalPlayer;
    var img = dot?.Dot;
    if (!img || !me) return;
    var d = pos - me.Transform.position;
    var flat = new Vector2(d.x, d.z) / MetersPerPixel;
    img.color = new Color(img.color.r, img.color.g, img.color.b, flat.magnitude > Radius ? 0.5f : 1f);
    if (flat.magnitude > Radius) flat = flat.normalized * Radius;
    ((RectTransform)img.transform).anchoredPosition = flat;
    img.enabled = true;
  }
}

public class EndGameUI : MonoBehaviour {
  public static bool IsShowingEndGame;
  static EndGameUI _instance;
  GameObject _endGameCanvas;

  void Awake() {
    _instance = this;
    _endGameCanvas = Ui.Canvas("EndGame");
    Ui.Text(_endGameCanvas.transform, "Title", "THE END", new Vector2(0.5f, 0.6f), 60f);
    _endGameCanvas.SetActive(false);
  }

  public static void ShowEndGame(bool show) {
    IsShowingEndGame = EndGameEffects.IsShowingEndGame = show;
    if (_instance) _instance._endGameCanvas.SetActive(show);
  }

  void OnDestroy() { if (_instance == this) _instance = null; if (_endGameCanvas) Destroy(_endGameCanvas); }
}

public class EndGameEffects : MonoBehaviour {
  public static bool IsShowingEndGame;
}

public class ButtonManager : MonoBehaviour {
  static ButtonManager _instance;
  Toggle _damageNumbersToggle;

  void Awake() {
    _instance = this;
    _damageNumbersToggle = gameObject.AddComponent<Toggle>();
    _damageNumbersToggle.SetIsOnWithoutNotify(DecalManager.UseDamageNumbers);
    _damageNumbersToggle.onValueChanged.AddListener(DecalManager.ToggleDamageNumbers);
  }

  void OnDestroy() { if (_instance == this) _instance = null; }
}

static class Ui {
  internal static GameObject Canvas(string name) {
    var go = new GameObject(name, typeof(RectTransform));
    go.AddComponent<Canvas>();
    return go;
  }

  internal static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 size) {
    var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
    rt.SetParent(parent, false);
    rt.anchorMin = rt.anchorMax = anchor;
    rt.sizeDelta = size;
    return rt;
  }

  internal static TextMeshProUGUI Text(Transform parent, string name, string text, Vector2 anchor, float size) {
    var t = Rect(parent, name, anchor, new Vector2(600f, size * 1.6f)).gameObject.AddComponent<TextMeshProUGUI>();
    t.fontSize = size;
    t.alignment = TextAlignmentOptions.Center;
    t.text = text;
    return t;
  }

  internal static Button Button(Transform parent, string label, Vector2 anchor, UnityEngine.Events.UnityAction onClick) {
    var rt = Rect(parent, label, anchor, new Vector2(260f, 50f));
    rt.gameObject.AddComponent<Image>();
    var b = rt.gameObject.AddComponent<Button>();
    b.onClick.AddListener(onClick);
    Text(rt, "Label", label, new Vector2(0.5f, 0.5f), 24f);
    return b;
  }
}
