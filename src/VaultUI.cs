/*
 * The vault and smithy window, opened by talking to the quartermaster or the smith. It reads the
 * synced client copy of the vault (Loot.ClientVault, asked for afresh on open) and sends every
 * change as a VaultRequest; the host re-checks each one in Loot.ServerRequest and VaultData.Apply.
 * The quartermaster's desk shows the loadout (team slots, personal slots, active gear, what is in
 * effect, the slot expansions) beside the collection in four tabs (all, gear, weapons, the game's
 * items) with sell-all, a take-out drop zone and the hotbar. The smith's desk has the bench
 * (forge, dismantle, rank up, enhance, merge all), the rack (carried weapons in, rack weapons
 * out), the shop (weapons, active gear and the game's explosives) and each player's weapon mods.
 * Tiles take clicks, right-clicks, double-clicks and drags (VaultTile) and slots, the grid, the
 * hotbar and the take zone take drops (VaultDrop). The content is rebuilt whenever the vault copy,
 * the money or the hotbar changes, or after a click; hovering only redraws the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace BranoVo;

/// <summary>
/// The window's single MonoBehaviour. Build makes the frame once; Refresh destroys and rebuilds
/// everything under _body from the client vault copy; DrawCard redraws only the card. Pointer state
/// lives in four Thing fields compared by value. The vault copy is never changed here: every action
/// goes out through Send, and Can only asks a throwaway copy.
/// </summary>
public class VaultUI : MonoBehaviour
{
    /// <summary>
    /// Picks which builder Refresh calls (BuildSmith or BuildVault) and which desk position
    /// NearDesk measures from; the meaning of _tab 0 to 3 differs between the two.
    /// </summary>
    public enum Desk { Smith, Quartermaster }

    /// <summary>
    /// Set in Awake, so the last VaultUI to wake is the one the other menus reach.
    /// </summary>
    public static VaultUI Instance;
    /// <summary>Static so Hud and the other menus can ask without the instance.</summary>
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// Set only by Open and kept after Close; DrawCard, Click, Quick and the Debug hooks all branch
    /// on it.
    /// </summary>
    public Desk CurrentDesk { get; private set; }

    /// <summary>The local player's empty hotbar slots, the ones a weapon can be taken into.</summary>
    public List<int> DebugHotbarSlots => Enumerable.Range(0, HotbarSize()).Where(s => HotbarItem(s) == null).ToList();

    /// <summary>
    /// Harmony reference to the inventory's private slot list; HotbarSize uses only its Count,
    /// which is why the hotbar strip shows as many tiles as that list holds.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerInventory, List<InventorySlot>> SlotsRef =
        AccessTools.FieldRefAccess<PlayerInventory, List<InventorySlot>>("_itemSlots");

    // What a tile, a slot or the card stands for.
    const byte None = 0, Stock = 1, Stored = 2, Worn = 3, Free = 4, Hotbar = 5, Shop = 6, ShopItem = 7, Expand = 8, ModGun = 9;
    /// <summary>
    /// A record struct, so two Things with the same fields are equal. Tiles rebuilt after a Refresh
    /// therefore still match _selected, _hover and _slotPick, and keep their outlines. Id holds an
    /// item id, a slot kind (0 team, 1 personal) or an Expansion; Slot holds a worn-slot index or a
    /// hotbar slot (-1 for the hand). Thing(None, Slot: 1) marks the sell button under the pointer.
    /// </summary>
    readonly record struct Thing(byte Kind, Gear G = default, Rarity R = default, int S = 0, byte Id = 0, int Slot = 0);

    /// <summary>
    /// Also the back of the drag ghost, and darkened for shop weapons that are still locked.
    /// </summary>
    static readonly Color TileBack = new Color(0.12f, 0.15f, 0.2f, 0.95f);
    static readonly Color ButtonBlue = new Color(0.26f, 0.42f, 0.78f);
    static readonly Color ButtonGreen = new Color(0.22f, 0.55f, 0.36f);
    static readonly Color ButtonRed = new Color(0.58f, 0.26f, 0.24f);
    static readonly Color TabOff = new Color(0.2f, 0.25f, 0.34f);
    /// <summary>
    /// Compared as a squared distance in NearDesk: at 8.9 units from the desk the window stays
    /// open, at 9 it closes.
    /// </summary>
    const float Near = 9f;

    /// <summary>
    /// Hud.Canvas fills this in by ref the first time; Open and Build reuse it, Open shows it and
    /// Close hides it.
    /// </summary>
    Canvas _canvas;
    /// <summary>
    /// A set _panel means Build has run. _card is a child of _body, so each Refresh destroys it and
    /// the builder makes a new one. _ghost sits on the canvas outside _body, so it survives a
    /// rebuild.
    /// </summary>
    RectTransform _panel, _body, _card, _ghost;
    TextMeshProUGUI _title, _subtitle, _money, _hint;
    /// <summary>
    /// _tab is kept in 0..3 by SetTab; _gearFilter (0 all, 1 people, 2 towers) is used only on the
    /// quartermaster's gear tab; _scroll is the first visible grid row and Grid clamps it.
    /// </summary>
    int _tab, _gearFilter, _scroll;
    /// <summary>
    /// Null stands for every colour; SellRow and SellCard read it, and SellAll sends it as a colour
    /// plus a count flag.
    /// </summary>
    Rarity? _sellColour;
    /// <summary>
    /// All three are in unscaled time, so they keep running while the game's time scale is changed.
    /// </summary>
    float _sellArmedUntil, _nextCheck, _buyLockUntil;
    /// <summary>
    /// _drag.Kind is None whenever nothing is being dragged; Update, TakeZone and the drop handlers
    /// test it.
    /// </summary>
    Thing _selected, _hover, _slotPick, _drag;
    /// <summary>
    /// Snapshot of what the last Refresh drew; Update compares the live values against these three.
    /// </summary>
    VaultData _shown;
    int _shownCoins;
    string _shownHotbar;
    /// <summary>
    /// Set by anything that needs a rebuild but shouldn't do it at once; Update honours it at its
    /// next 0.2 s check.
    /// </summary>
    bool _dirty;
    (Gear g, int track, int level, float until) _pendingMod;
    /// <summary>
    /// The card's buttons in the order they were drawn; cleared together with the card, and read by
    /// DebugButtons.
    /// </summary>
    readonly List<Button> _actions = new List<Button>();

    /// <summary>
    /// Only registers the instance and the icon hook; the UI itself is built lazily by the first
    /// Open.
    /// </summary>
    void Awake()
    {
        Instance = this;
        // Tiles drawn before the item sprites loaded fell back to letters; marking dirty redraws
        // them with pictures at the next check.
        ItemIcons.Ready += () => _dirty = true;
    }

    // ------------------------------------------------------------------ open / close

    public void Open(Desk desk)
    {
        // Without the HUD font nothing is built and IsOpen stays false, so the call does nothing.
        if (!Hud.Font) return;
        // Closes the stall, keeper and piece menus first, so at most one of these menus holds the
        // freed cursor.
        if (StallMenu.IsOpen && StallMenu.Instance) StallMenu.Instance.Close();
        if (KeeperMenu.IsOpen && KeeperMenu.Instance) KeeperMenu.Instance.Close();
        if (PieceMenu.IsOpen && PieceMenu.Instance) PieceMenu.Instance.Close();
        if (!_panel) Build();
        CurrentDesk = desk;
        IsOpen = true;
        _tab = 0;
        _gearFilter = 0;
        _scroll = 0;
        // Drops any pick, drag or selection from the last time it was open, so a stale slot pick
        // can't catch the first click.
        _selected = _hover = _slotPick = _drag = default;
        _sellColour = null;
        _sellArmedUntil = 0f;
        // Returns the canvas Build already made, or makes it when Build hasn't run yet.
        Hud.Canvas("FortressVault", 611, ref _canvas).gameObject.SetActive(true);
        PlayerCamera.ToggleMouse(true);
        // Asks the host for a fresh copy; Refresh below draws the copy held now, and Update
        // redraws once the new copy arrives and differs.
        if (Loot.Instance) Loot.Instance.RequestVaultSync();
        Refresh();
        AutoTest.Count(desk == Desk.Smith ? "smith_opened" : "vault_opened");
    }

    /// <summary>
    /// Leaves the built content in place under the hidden canvas; the next Open rebuilds it.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        // Clearing the drag means a drop event that lands after closing finds Kind None and does
        // nothing.
        _drag = default;
        if (_ghost) _ghost.gameObject.SetActive(false);
        if (_canvas) _canvas.gameObject.SetActive(false);
        PlayerCamera.ToggleMouse(false);
    }

    // ------------------------------------------------------------------ test hooks

    /// <summary>Selects a gear and colour the way a click on its tile in the current tab would.</summary>
    public void DebugSelect(Gear g, Rarity r)
    {
        // Reads the vault once, so the star count and the Thing come from the same copy.
        var v = Vault;
        // The highest star count owned for this gear and colour, 0 when none is owned.
        int stars = StarsOwned(v, g, r);
        // Builds the same Thing a tile in the current tab would hold: the shop tab's Thing carries
        // only the gear, the mods tab's is a ModGun, and any other tab's is a Stock entry with
        // rarity and stars.
        _selected = CurrentDesk == Desk.Smith && _tab == 2 ? new Thing(Shop, g)
            : CurrentDesk == Desk.Smith && _tab == 3 ? new Thing(ModGun, g)
            : new Thing(Stock, g, r, stars);
        Refresh();
    }

    /// <summary>
    /// Goes through SetTab, so selection, scroll and sell arming reset as for a real tab click.
    /// </summary>
    public void DebugTab(int tab) => SetTab(tab);

    /// <summary>The buttons the card shows for what is selected, in the order they are drawn.</summary>
    public Button[] DebugButtons() => _actions.Where(b => b && b.gameObject.activeInHierarchy).ToArray();

    /// <summary>
    /// Takes from the stack with the most stars of that gear and colour into the given hotbar slot.
    /// </summary>
    public void DebugHotbarTake(Gear g, Rarity r, int slot) => Take(g, r, StarsOwned(Vault, g, r), 1, slot);

    // ------------------------------------------------------------------ frame

    void Update()
    {
        // Nothing runs while closed, not even the proximity check.
        if (!IsOpen) return;
        // Walking away from the desk shuts the window.
        if (!NearDesk()) { Close(); return; }
        // Another script may lock the cursor again; this frees it every frame while open.
        if (Cursor.lockState != CursorLockMode.None) PlayerCamera.ToggleMouse(true);
        var mouse = Mouse.current;
        // Moves the ghost by setting both anchors to the mouse's fraction of the screen: at (960,
        // 540) on a 1920×1080 screen the anchors become (0.5, 0.5). Max(1, …) keeps a zero screen
        // size from dividing by zero.
        if (_drag.Kind != None && _ghost && mouse != null)
        {
            var at = mouse.position.ReadValue();
            _ghost.anchorMin = _ghost.anchorMax = new Vector2(at.x / Mathf.Max(1, Screen.width), at.y / Mathf.Max(1, Screen.height));
            _ghost.anchoredPosition = Vector2.zero;
        }
        // The wheel scrolls only when nothing is being dragged.
        if (mouse != null && _drag.Kind == None)
        {
            float wheel = mouse.scroll.ReadValue().y;
            if (wheel != 0f)
            {
                // One row per frame with any wheel movement, whatever its size; up goes back
                // toward row 0. The floor is 0 here, and Grid clamps the top end.
                _scroll = Mathf.Max(0, _scroll + (wheel > 0f ? -1 : 1));
                _dirty = true;
            }
        }
        // Once the synced vault shows a new level or the 3 s have run out, Pending turns false;
        // clearing it and redrawing re-enables the mod buttons.
        if (_pendingMod.until > 0f && !Pending)
        {
            _pendingMod = default;
            _dirty = true;
        }
        // The sell button's armed state ends after 3 s, and a redraw brings its normal label back.
        if (_sellArmedUntil > 0f && Time.unscaledTime > _sellArmedUntil)
        {
            _sellArmedUntil = 0f;
            _dirty = true;
        }
        // Checks at most every 0.2 s and never mid-drag: a rebuild would destroy the tiles and the
        // drop targets the drag relies on.
        if (Time.unscaledTime < _nextCheck || _drag.Kind != None) return;
        _nextCheck = Time.unscaledTime + 0.2f;
        // A rebuild happens when something asked for one, or when the vault copy, the money or the
        // carried items changed since the last draw.
        if (_dirty || Vault != _shown || Coins != _shownCoins || HotbarSignature() != _shownHotbar) Refresh();
    }

    /// <summary>
    /// False when the fortress doesn't exist or there is no local player, which makes Update close
    /// the window.
    /// </summary>
    bool NearDesk()
    {
        var fort = FortressIsland.Instance;
        var me = Player.LocalPlayer;
        if (!fort || !fort.Exists || !me || !me.Transform) return false;
        var desk = CurrentDesk == Desk.Smith ? fort.SmithyPos : fort.VaultPos;
        return (me.Transform.position - desk).sqrMagnitude < Near * Near;
    }

    /// <summary>
    /// Without Loot an empty vault stands in, so the builders always have data to draw.
    /// </summary>
    static VaultData Vault => Loot.Instance ? Loot.Instance.ClientVault : new VaultData();
    static int Coins => Siege.Instance ? Siege.Instance.ViewCoins : 0;
    static bool Shift => Keyboard.current != null && (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed);

    // ------------------------------------------------------------------ frame build

    void Build()
    {
        // UI clicks need an EventSystem; one with the Input System module is made when the scene
        // has none and kept across scene loads.
        if (!EventSystem.current)
            DontDestroyOnLoad(new GameObject("FortressVaultEventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)));
        // The canvas root also survives scene loads, so it is built once for the whole session.
        var root = Hud.Canvas("FortressVault", 611, ref _canvas).gameObject;
        DontDestroyOnLoad(root);
        // A full-screen dim that takes raycasts, so clicks outside the panel stop here instead of
        // reaching other UI.
        Hud.Box(root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000f, 3000f), new Color(0f, 0f, 0f, 0.42f)).raycastTarget = true;
        _panel = Hud.Box(root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1800f, 980f), Hud.PanelSolid, 26f).rectTransform;
        var top = new Vector2(0.5f, 1f);
        _title = Hud.Label(_panel, "", 34f, new Vector2(0f, 1f), new Vector2(30f, -18f), new Vector2(700f, 44f), TextAlignmentOptions.Left, Hud.Accent, true);
        _subtitle = Hud.Label(_panel, "", 18f, new Vector2(0f, 1f), new Vector2(30f, -64f), new Vector2(1300f, 40f), TextAlignmentOptions.TopLeft, Hud.Muted);
        _money = Hud.Label(_panel, "", 21f, new Vector2(1f, 1f), new Vector2(-30f, -22f), new Vector2(700f, 34f), TextAlignmentOptions.Right, Hud.Gold, true);
        Hud.Picture(_panel, "ScaleCurrency", new Vector2(1f, 1f), new Vector2(-30f, -60f), new Vector2(26f, 26f));
        Hud.Box(_panel, top, new Vector2(0f, -106f), new Vector2(1740f, 2f), new Color(1f, 1f, 1f, 0.08f));
        // Stretched over the whole panel, so the builders' positions anchored at (0, 1) count from
        // the panel's top-left corner.
        _body = Hud.Node(_panel, "VaultBody", Vector2.zero, Vector2.zero, Vector2.zero);
        _body.anchorMin = Vector2.zero;
        _body.anchorMax = Vector2.one;
        _body.sizeDelta = Vector2.zero;
        _hint = Hud.Label(_panel, "", 17f, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(1700f, 26f), TextAlignmentOptions.Center, Hud.Muted);
        // Parented to the canvas rather than the panel, so its anchors can be set straight from
        // the screen fraction in Update.
        _ghost = Hud.Node(_canvas.transform, "VaultDrag", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(76f, 76f), new Vector2(0.5f, 0.5f));
        // blocksRaycasts off lets the pointer hit the drop target under the ghost instead of the
        // ghost itself.
        var group = _ghost.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.alpha = 0.85f;
        _ghost.gameObject.SetActive(false);
    }

    /// <summary>
    /// Resets the dirty flag and the check timer first, so Update doesn't rebuild again right away.
    /// </summary>
    void Refresh()
    {
        _dirty = false;
        _nextCheck = Time.unscaledTime + 0.2f;
        // Before Build there is nothing to fill; the flags are reset anyway.
        if (!_panel) return;
        var v = Vault;
        // Records what is drawn, so Update's comparison only fires on a real change.
        _shown = v;
        _shownCoins = Coins;
        _shownHotbar = HotbarSignature();
        Clear(_body);
        _actions.Clear();
        // Nulled so a DrawCard during the rebuild draws nothing until the desk's builder makes the
        // new card.
        _card = null;
        bool smith = CurrentDesk == Desk.Smith;
        _title.text = L10n.T(smith ? "smithTitle" : "vaultTitle");
        _subtitle.text = L10n.T(smith ? "smithSubtitle" : "vaultSubtitle");
        // The header line: money, scales, and used storage over total slots.
        _money.text = "$" + Coins + "    " + L10n.T("vaultScales", v.Scales) + "    " + L10n.T("vaultStorage") + " " + v.SlotsUsed + "/" + L10n.T("vaultSlots", v.StorageSlots);
        _hint.text = Hud.Keys(L10n.T(smith ? "smithHint" : "vaultHint"));
        if (smith) BuildSmith(v); else BuildVault(v);
    }

    /// <summary>
    /// Copies the children into a list first, because destroying them while walking the transform
    /// would change the collection mid-walk.
    /// </summary>
    static void Clear(Transform t)
    {
        foreach (Transform c in t.Cast<Transform>().ToList())
        {
            // Destroy only takes effect at the end of the frame; hiding first keeps old and new
            // content from showing together.
            c.gameObject.SetActive(false);
            Destroy(c.gameObject);
        }
    }

    void SetTab(int tab)
    {
        // Out-of-range tabs clamp: 5 becomes 3. The gear filter and sell colour are kept across
        // tab changes.
        _tab = Mathf.Clamp(tab, 0, 3);
        _selected = _hover = default;
        _scroll = 0;
        _sellArmedUntil = 0f;
        Refresh();
    }

    /// <summary>
    /// Splits the width evenly, with an 8-unit gap: 1172 over four labels gives a 293 step and
    /// buttons 285 wide.
    /// </summary>
    void Tabs(Vector2 pos, float width, string[] labels)
    {
        float w = width / labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            // A copy per iteration, so each button's closure keeps its own tab number.
            int tab = i;
            bool lit = i == _tab;
            var b = Btn(_body, new Vector2(0f, 1f), pos + new Vector2(i * w, 0f), new Vector2(w - 8f, 44f), lit ? Hud.Accent : TabOff, labels[i], () => SetTab(tab));
            // The lit tab gets dark text on the accent colour; the others get ink text.
            b.GetComponentInChildren<TextMeshProUGUI>().color = lit ? Hud.PanelSolid : Hud.Ink;
        }
    }

    // ------------------------------------------------------------------ the quartermaster

    void BuildVault(VaultData v)
    {
        // The local player's key into Personal and the per-player lookups.
        ulong me = Loot.MyKey;
        BuildLoadout(v, me);

        // These sum quantities, not entries: three copies of one gear count as three.
        int gear = v.Owned.Where(kv => !GearCatalog.IsWeapon(kv.Key.G)).Sum(kv => kv.Value);
        int weapons = v.Owned.Where(kv => GearCatalog.IsWeapon(kv.Key.G)).Sum(kv => kv.Value);
        int items = v.ItemCount.Values.Sum();
        Tabs(new Vector2(600f, -122f), 1172f, new[]
        {
            L10n.T("vaultTabAll", gear + weapons + items), L10n.T("vaultTabGear", gear),
            L10n.T("vaultTabWeapons", weapons), L10n.T("vaultTabItems", items),
        });
        Hud.Label(_body, L10n.T("vaultCollectionTitle"), 20f, new Vector2(0f, 1f), new Vector2(600f, -174f), new Vector2(300f, 30f), TextAlignmentOptions.Left, Hud.Accent);
        // The people/towers filter is shown only on the gear tab.
        if (_tab == 1)
        {
            string[] filters = { "vaultGearAll", "vaultGearPeople", "vaultGearTowers" };
            for (int i = 0; i < 3; i++)
            {
                // A copy per iteration for the closure, as in Tabs.
                int f = i;
                Btn(_body, new Vector2(0f, 1f), new Vector2(760f + i * 130f, -172f), new Vector2(122f, 32f), f == _gearFilter ? Hud.Accent : TabOff,
                    L10n.T(filters[i]), () => { _gearFilter = f; _scroll = 0; Refresh(); });
            }
        }
        SellRow(v);

        var things = new List<Thing>();
        // The items tab (3) shows no gear. Gear is sorted by Order, then by gear, then highest
        // colour and stars first.
        if (_tab != 3)
            foreach (var kv in v.Owned.OrderBy(kv => Order(kv.Key.G)).ThenBy(kv => kv.Key.G).ThenByDescending(kv => kv.Key.R).ThenByDescending(kv => kv.Key.S))
            {
                var g = kv.Key.G;
                bool weapon = GearCatalog.IsWeapon(g);
                // The gear tab leaves out weapons; filter 1 also leaves out team gear, and filter
                // 2 keeps only team gear.
                if (_tab == 1 && (weapon || _gearFilter == 1 && GearCatalog.IsFortress(g) || _gearFilter == 2 && !GearCatalog.IsFortress(g))) continue;
                if (_tab == 2 && !weapon) continue;
                things.Add(new Thing(Stock, g, kv.Key.R, kv.Key.S));
            }
        // Game items appear on the all tab and the items tab, in id order.
        if (_tab == 0 || _tab == 3)
            foreach (var kv in v.ItemCount.OrderBy(kv => kv.Key))
                things.Add(new Thing(Stored, Id: kv.Key));
        // An entirely empty vault gets the empty-vault text (a separate one on the items tab);
        // otherwise only this tab has nothing in it.
        string empty = v.Owned.Count == 0 && v.ItemCount.Count == 0 ? (_tab == 3 ? "vaultEmptyAll" : "vaultEmpty") : "vaultTabEmpty";
        // 12 columns by 4 visible rows of 86-unit tiles.
        var grid = Grid(new Vector2(600f, -220f), 12, 4, 86f, things, empty, v);
        var drop = grid.gameObject.AddComponent<VaultDrop>();
        // Reads _drag when the drop happens, not when the grid was built.
        drop.Dropped = () => DropOnVault(_drag);

        // The card under the grid, the take zone and the hotbar beside it.
        _card = Hud.Node(_body, "VaultCard", new Vector2(0f, 1f), new Vector2(600f, -612f), new Vector2(700f, 300f));
        // The take zone and the hotbar sit in the column right of the card.
        TakeZone(new Vector2(1316f, -612f), new Vector2(456f, 120f));
        HotbarStrip(new Vector2(1316f, -748f), 456f);
        // Runs only after _card exists; DrawCard does nothing without it.
        DrawCard();
    }

    /// <summary>Team gear first, then gear for people, active gear, weapons.</summary>
    static int Order(Gear g) => GearCatalog.IsFortress(g) ? 0 : GearCatalog.IsActive(g) ? 2 : GearCatalog.IsWeapon(g) ? 3 : 1;

    /// <summary>
    /// Lays the column out top-down: y starts at -120 and each section subtracts its own height.
    /// </summary>
    void BuildLoadout(VaultData v, ulong me)
    {
        var left = new Vector2(0f, 1f);
        float x = 28f, y = -120f;
        Hud.Label(_body, L10n.T("vaultLoadoutTitle"), 24f, left, new Vector2(x, y), new Vector2(540f, 34f), TextAlignmentOptions.Left, Hud.Accent, true);
        y -= 42f;

        // SlotsOf(0) is the team slot count and SlotsOf(1) the personal one; EquipInto and the
        // expansions use the same kind numbers.
        int teamMax = v.SlotsOf(0);
        Hud.Label(_body, L10n.T("vaultRowFortress"), 17f, left, new Vector2(x, y), new Vector2(300f, 24f), TextAlignmentOptions.Left, Hud.Ink, true);
        Hud.Label(_body, L10n.T("vaultRowFortressCount", v.Fortress.Count, teamMax), 16f, left, new Vector2(x + 300f, y), new Vector2(240f, 24f), TextAlignmentOptions.Right, Hud.Muted);
        y -= 28f;
        y = SlotRow(v, 0, v.Fortress, teamMax, x, y);

        // A player with no Personal entry gets an empty list, so the row shows only free slots.
        var mine = v.Personal.TryGetValue(me, out var l) ? l : new List<GearKey>();
        int personalMax = v.SlotsOf(1);
        Hud.Label(_body, L10n.T("vaultRowPersonalCount", mine.Count, personalMax), 17f, left, new Vector2(x, y), new Vector2(540f, 24f), TextAlignmentOptions.Left, Hud.Ink, true);
        y -= 28f;
        y = SlotRow(v, 1, mine, personalMax, x, y);

        // Active gear grouped by kind; the count shows every kind, but only the first six get a
        // tile.
        var actives = v.Owned.Where(kv => GearCatalog.IsActive(kv.Key.G)).GroupBy(kv => kv.Key.G).ToList();
        Hud.Label(_body, L10n.T("vaultRowActive"), 17f, left, new Vector2(x, y), new Vector2(300f, 24f), TextAlignmentOptions.Left, Hud.Ink, true);
        Hud.Label(_body, L10n.T("vaultRowActiveCount", actives.Count), 16f, left, new Vector2(x + 300f, y), new Vector2(240f, 24f), TextAlignmentOptions.Right, Hud.Muted);
        y -= 28f;
        if (actives.Count == 0)
        {
            Hud.Label(_body, L10n.T("vaultActiveEmpty"), 16f, left, new Vector2(x, y), new Vector2(540f, 48f), TextAlignmentOptions.TopLeft, Hud.Muted);
            y -= 56f;
        }
        else
        {
            int i = 0;
            foreach (var a in actives.Take(6))
            {
                // Each kind shows its copy with the highest colour, then the most stars.
                var best = a.OrderByDescending(kv => kv.Key.R).ThenByDescending(kv => kv.Key.S).First().Key;
                Tile(_body, new Vector2(x + i * 88f, y), 80f, new Thing(Stock, best.G, best.R, best.S), v);
                i++;
            }
            Hud.Label(_body, Hud.Keys(L10n.T("vaultActiveNote")), 14f, left, new Vector2(x, y - 84f), new Vector2(540f, 22f), TextAlignmentOptions.Left, Hud.Muted);
            y -= 112f;
        }

        // What the worn gear adds up to, with the teammates' personal slots under it.
        var now = new List<string>();
        // One line per distinct gear kind. The effect uses Common with the summed value, so
        // several copies of a kind make one line.
        foreach (var g in v.Fortress.Select(k => k.G).Distinct())
            now.Add(GearCatalog.Name(g) + ": " + GearCatalog.Effect(g, Rarity.Common, v.FortressValue(g)));
        foreach (var g in mine.Select(k => k.G).Distinct())
            now.Add(GearCatalog.Name(g) + ": " + GearCatalog.Effect(g, Rarity.Common, v.PersonalValue(me, g)));
        Hud.Label(_body, L10n.T("vaultNow"), 17f, left, new Vector2(x, y), new Vector2(540f, 24f), TextAlignmentOptions.Left, Hud.Ink, true);
        // Teammates with at least one worn piece, by stored name or, failing that, their key.
        string team = string.Join("  ", v.Personal.Where(kv => kv.Key != me && kv.Value.Count > 0)
            .Select(kv => (v.Names.TryGetValue(kv.Key, out var n) ? n : kv.Key.ToString()) + " " + string.Join(" ", kv.Value.Select(k => GearCatalog.Label(k.G, k.R)))));
        // At most six of the player's own effect lines are shown.
        string text = now.Count > 0 ? string.Join("\n", now.Take(6)) : L10n.T("vaultNowNone");
        if (team.Length > 0) text += "\n<color=" + Hud.Hex(Hud.Muted) + ">" + L10n.T("vaultTeam") + "</color> " + team;
        // The height reaches down from the label's top to just above the expansion rows: with y at
        // -500 the label starts at -526 and is 214 tall, ending at -740. It is never under 40.
        var body = Hud.Label(_body, text, 15f, left, new Vector2(x, y - 26f), new Vector2(540f, Mathf.Max(40f, y - 26f + 740f)), TextAlignmentOptions.TopLeft, Hud.Gold);
        body.enableAutoSizing = true;
        body.fontSizeMin = 11f;
        body.fontSizeMax = 15f;

        // The expansions, bought with scales.
        float ey = -748f;
        // One row per Expansion value, from -748 downward in 44-unit steps.
        foreach (Expansion e in Enum.GetValues(typeof(Expansion)))
        {
            var exp = e;
            int bought = v.BoughtOf(e);
            // Null once the expansion is maxed; otherwise Item1 is the scale price and Item2 the
            // Best value it requires.
            var price = GearCatalog.NextPrice(e, bought);
            // Storage grows 15 slots per purchase, every other expansion one slot.
            int step = e == Expansion.Storage ? 15 : 1;
            var row = Hud.Box(_body, left, new Vector2(x, ey), new Vector2(540f, 40f), Hud.Raised, 10f);
            row.raycastTarget = true;
            var tile = row.gameObject.AddComponent<VaultTile>();
            var thing = new Thing(Expand, Id: (byte)e);
            tile.Enter = () => Hover(thing);
            tile.Exit = () => Hover(default);
            Hud.Label(row.transform, L10n.T("expand" + e), 16f, new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(200f, 36f), TextAlignmentOptions.Left);
            // What it is now and what the next level makes it.
            int have = e == Expansion.Storage ? v.StorageSlots : v.SlotsOf((int)e);
            // With 30 storage slots and a purchase left this reads "30 → 45"; when maxed it shows
            // the count alone.
            string line = price == null ? have.ToString() : have + " → " + (have + step);
            Hud.Label(row.transform, line, 15f, new Vector2(0f, 0.5f), new Vector2(212f, 0f), new Vector2(190f, 36f), TextAlignmentOptions.Left, Hud.Muted);
            // The button text is one of three: max, the Best still needed, or the price.
            string btn = price == null ? L10n.T("vaultExpandMax") : v.Best < price.Value.Item2 ? L10n.T("vaultBuyNeeds", price.Value.Item2) : L10n.T("vaultBuyPrice", price.Value.Item1);
            // Asks the throwaway copy whether the host would take the purchase now.
            bool can = price != null && Can(VaultAction.Expand, default, default, (int)e);
            // The purchase count is read from Vault when clicked, not from the value drawn.
            Btn(row.transform, new Vector2(1f, 0.5f), new Vector2(-6f, 0f), new Vector2(124f, 32f), ButtonBlue, btn,
                () => Send(VaultAction.Expand, slot: (byte)exp, count: (byte)Vault.BoughtOf(exp)), can);
            // Next row.
            ey -= 44f;
        }
        Hud.Label(_body, L10n.T("vaultYouHave", v.Scales, v.Best), 14f, left, new Vector2(x, ey - 2f), new Vector2(540f, 22f), TextAlignmentOptions.Left, Hud.Muted);
    }

    /// <summary>One row of worn slots (kind 0 team, 1 personal), wrapping after six; returns the y under it.</summary>
    float SlotRow(VaultData v, int kind, List<GearKey> worn, int max, float x, float y)
    {
        // Six slots per row: slot 7 goes to column 1 of row 1.
        for (int i = 0; i < max; i++)
        {
            var pos = new Vector2(x + (i % 6) * 88f, y - (i / 6) * 88f);
            // A filled index becomes a Worn Thing with its gear; the rest become Free. Both carry
            // the kind in Id and the index in Slot.
            var thing = i < worn.Count ? new Thing(Worn, worn[i].G, worn[i].R, worn[i].S, (byte)kind, i) : new Thing(Free, Id: (byte)kind, Slot: i);
            var t = Tile(_body, pos, 80f, thing, v);
            // Outlines the slot picked as the equip target; a match needs the same kind, index and
            // gear.
            if (_slotPick == thing) Hud.Box(t.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(86f, 86f), Hud.Accent, 12f, "Ui_outline").raycastTarget = false;
            var drop = t.gameObject.AddComponent<VaultDrop>();
            // Dropping gear here equips it into this exact slot when the slot kinds match.
            drop.Dropped = () => DropOnSlot(thing, _drag);
        }
        // Returns y below the rows, plus 8: with 7 slots, 2 rows, so y − 184. With 0 slots, (−1)/6
        // truncates to 0, so one row's space is still taken.
        return y - ((max - 1) / 6 + 1) * 88f - 8f;
    }

    /// <summary>
    /// Sell-all is offered only to the host, and only for a whole tab, not for a filtered gear
    /// view.
    /// </summary>
    void SellRow(VaultData v)
    {
        var left = new Vector2(0f, 1f);
        bool host = InstanceFinder.IsServerStarted;
        bool whole = _tab != 1 || _gearFilter == 0;
        // The sale for this tab and colour: items, weapons and scales; both the button and
        // SellCard read it.
        var sale = v.SaleOf(_tab, _sellColour);
        bool armed = Time.unscaledTime < _sellArmedUntil;
        Hud.Label(_body, L10n.T("vaultSellTitle"), 17f, left, new Vector2(1160f, -174f), new Vector2(120f, 30f), TextAlignmentOptions.Right, Hud.Muted);
        // The first button (null) stands for every colour.
        var colours = new Rarity?[] { null, Rarity.Common, Rarity.Rare, Rarity.Epic, Rarity.Legendary };
        for (int i = 0; i < colours.Length; i++)
        {
            var c = colours[i];
            bool lit = _sellColour == c;
            var b = Btn(_body, left, new Vector2(1290f + i * 62f, -172f), new Vector2(56f, 32f), lit ? Hud.Accent : TabOff,
                c == null ? L10n.T("vaultSellEvery") : GearCatalog.RarityName(c.Value), () => { _sellColour = c; _sellArmedUntil = 0f; Refresh(); });
            // Unlit colour buttons show their caption in that rarity's colour.
            if (c != null && !lit) b.GetComponentInChildren<TextMeshProUGUI>().color = GearCatalog.Color(c.Value);
        }
        // While armed the label asks to press again and shows the item count.
        string label = armed ? L10n.T("vaultSellAgain", sale.items) : _tab == 0 && _sellColour == null ? L10n.T("vaultSellEverything") : L10n.T("vaultSellTitle");
        // Two presses: the first arms for 3 s and redraws; a second within the window sends. The
        // button is enabled only for the host, a whole tab and a sale of at least one item.
        var sell = Btn(_body, left, new Vector2(1604f, -168f), new Vector2(168f, 40f), armed ? Hud.Bad : ButtonRed, label, () =>
        {
            if (Time.unscaledTime > _sellArmedUntil)
            {
                _sellArmedUntil = Time.unscaledTime + 3f;
                _hover = default;
                Refresh();
                return;
            }
            _sellArmedUntil = 0f;
            // Sends the tab as slot. count 1 means every colour, with Common as a placeholder
            // rarity; count 0 means only the chosen colour.
            Send(VaultAction.SellAll, r: _sellColour ?? Rarity.Common, slot: (byte)_tab, count: (byte)(_sellColour == null ? 1 : 0));
        }, host && whole && sale.items > 0);
        // Hovering the sell button sets the marker Thing DrawCard checks for, and draws the sale
        // card at once.
        var tile = sell.gameObject.AddComponent<VaultTile>();
        tile.Enter = () => { _hover = new Thing(None, Slot: 1); DrawCard(); };
        tile.Exit = () => Hover(default);
    }

    /// <summary>
    /// A drop target that takes stored items and stock weapons out of the vault.
    /// </summary>
    void TakeZone(Vector2 pos, Vector2 size)
    {
        bool dragging = _drag.Kind == Stored || _drag.Kind == Stock && GearCatalog.IsWeapon(_drag.G);
        var zone = Hud.Box(_body, new Vector2(0f, 1f), pos, size, dragging ? new Color(0.3f, 0.45f, 0.3f, 0.9f) : Hud.Raised, 14f);
        zone.raycastTarget = true;
        // The inner outline is decoration only; raycasts go to the zone box.
        Hud.Box(zone.transform, new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(8f, 8f), new Color(1f, 1f, 1f, 0.2f), 12f, "Ui_outline").raycastTarget = false;
        Hud.Label(zone.transform, Hud.Keys(L10n.T("vaultDropTake")), 17f, new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(20f, 12f), TextAlignmentOptions.Center, Hud.Muted);
        // Shift takes ten. Slot -1 is sent as into 0 by Take and TakeItem.
        zone.gameObject.AddComponent<VaultDrop>().Dropped = () =>
        {
            var d = _drag;
            int n = Shift ? 10 : 1;
            if (d.Kind == Stored) TakeItem(d.Id, n, -1);
            else if (d.Kind == Stock && GearCatalog.IsWeapon(d.G)) Take(d.G, d.R, d.S, n, -1);
        };
    }

    /// <summary>
    /// The player's hotbar tiles; each is a drop target for taking one thing into that slot.
    /// </summary>
    void HotbarStrip(Vector2 pos, float width)
    {
        Hud.Label(_body, L10n.T("smithCarried"), 17f, new Vector2(0f, 1f), pos, new Vector2(width, 24f), TextAlignmentOptions.Left, Hud.Ink, true);
        int n = HotbarSize();
        // Tiles shrink to fit: 456 wide with 9 slots gives a 50.7 step and 42.7-unit tiles. With
        // no slots nothing is drawn.
        float step = Mathf.Min(88f, width / Mathf.Max(1, n));
        for (int s = 0; s < n; s++)
        {
            int slot = s;
            // The Thing holds only the slot; Look reads the live item each time it draws.
            var t = Tile(_body, pos + new Vector2(s * step, -30f), step - 8f, new Thing(Hotbar, Slot: s), Vault);
            // Slots are labelled from 1.
            Hud.Label(t.transform, (s + 1).ToString(), 13f, new Vector2(0f, 0f), new Vector2(6f, 4f), new Vector2(30f, 18f), TextAlignmentOptions.BottomLeft, Hud.Muted);
            t.gameObject.AddComponent<VaultDrop>().Dropped = () =>
            {
                var d = _drag;
                // Takes exactly one into this slot, whatever Shift says.
                if (d.Kind == Stored) TakeItem(d.Id, 1, slot);
                else if (d.Kind == Stock && GearCatalog.IsWeapon(d.G)) Take(d.G, d.R, d.S, 1, slot);
            };
        }
    }

    // ------------------------------------------------------------------ the smith

    void BuildSmith(VaultData v)
    {
        // The rack label counts weapon copies, not kinds.
        Tabs(new Vector2(28f, -122f), 700f, new[]
        {
            L10n.T("smithBench"), L10n.T("smithRackCount") + " (" + v.Owned.Where(kv => GearCatalog.IsWeapon(kv.Key.G)).Sum(kv => kv.Value) + ")",
            L10n.T("smithTabShop"), L10n.T("smithTabMods"),
        });
        var things = new List<Thing>();
        string empty = "smithEmpty";
        // Same order as the quartermaster's collection.
        var stock = v.Owned.OrderBy(kv => Order(kv.Key.G)).ThenBy(kv => kv.Key.G).ThenByDescending(kv => kv.Key.R).ThenByDescending(kv => kv.Key.S).Select(kv => kv.Key);
        switch (_tab)
        {
            case 0:
                // The bench lists everything owned, gear and weapons alike.
                things.AddRange(stock.Select(k => new Thing(Stock, k.G, k.R, k.S)));
                break;
            case 1:
                // The rack lists only weapons.
                things.AddRange(stock.Where(k => GearCatalog.IsWeapon(k.G)).Select(k => new Thing(Stock, k.G, k.R, k.S)));
                empty = "smithRackEmpty";
                break;
            case 2:
                // The shop lists every weapon kind, the active gear except the net cannon, then
                // the game items for sale.
                things.AddRange(GearCatalog.WeaponKinds.Select(g => new Thing(Shop, g)));
                things.AddRange(GearCatalog.All.Where(g => GearCatalog.IsActive(g) && g != Gear.NetCannon).Select(g => new Thing(Shop, g)));
                things.AddRange(Loot.ShopItems.Select(id => new Thing(ShopItem, Id: id)));
                break;
            case 3:
                // One tile per weapon kind; the mods apply to the kind at every rarity.
                things.AddRange(GearCatalog.WeaponKinds.Select(g => new Thing(ModGun, g)));
                break;
        }
        // 7 by 7 tiles on the left, leaving room for the card on the right.
        var grid = Grid(new Vector2(28f, -186f), 7, 7, 86f, things, empty, v);
        if (_tab == 1)
            grid.gameObject.AddComponent<VaultDrop>().Dropped = () => { if (_drag.Kind == Hotbar) Deposit(_drag); };
        if (_tab == 0)
        {
            // Merge-all is shown only on the bench, disabled when nothing can be merged.
            int merges = v.Mergeable();
            Btn(_body, new Vector2(0f, 1f), new Vector2(1500f, -120f), new Vector2(272f, 44f), ButtonGreen, L10n.T("smithMergeAll", merges),
                () => Send(VaultAction.MergeAll), merges > 0);
        }
        if (_tab == 1) CarriedColumn(v);
        // On the rack tab the card sits lower and is shorter (top -420, height 480 instead of -180
        // and 720) to leave room for the carried column.
        _card = Hud.Node(_body, "SmithCard", new Vector2(0f, 1f), new Vector2(760f, _tab == 1 ? -420f : -180f), new Vector2(1012f, _tab == 1 ? 480f : 720f));
        _card.gameObject.AddComponent<VaultDrop>().Dropped = () =>
        {
            // Dropping a stock tile on the card selects it; the rebuild waits for the next check.
            if (_drag.Kind == Stock) { _selected = _drag; _dirty = true; }
        };
        DrawCard();
    }

    /// <summary>The rack tab's right side: the fortress weapons the player carries, each one click from the rack.</summary>
    void CarriedColumn(VaultData v)
    {
        // The column of carried weapons on the rack tab, with deposit-all and the take strip.
        var left = new Vector2(0f, 1f);
        Hud.Label(_body, L10n.T("smithCarried"), 22f, left, new Vector2(760f, -120f), new Vector2(600f, 34f), TextAlignmentOptions.Left, Hud.Accent, true);
        // Read live from the inventory and the hand each rebuild.
        var carried = Carried();
        if (carried.Count == 0)
            Hud.Label(_body, L10n.T("smithCarriedNone"), 17f, left, new Vector2(760f, -170f), new Vector2(1000f, 30f), TextAlignmentOptions.Left, Hud.Muted);
        // At most ten carried weapons get a tile.
        for (int i = 0; i < carried.Count && i < 10; i++)
        {
            // A Hotbar Thing that also carries the weapon's gear, colour and stars; clicking it at
            // the smith deposits it.
            var t = Tile(_body, new Vector2(760f + i * 96f, -164f), 88f, new Thing(Hotbar, carried[i].g, carried[i].r, carried[i].stars, Slot: carried[i].slot), v);
            t.gameObject.name = "Carried";
        }
        // Deposit-all reads Carried again when clicked and sends one Deposit per weapon, with
        // gear, colour and stars but no slot.
        if (carried.Count > 0)
            Btn(_body, left, new Vector2(760f, -266f), new Vector2(520f, 44f), ButtonBlue, L10n.T("smithDepositAll", carried.Count), () =>
            {
                foreach (var c in Carried()) Send(VaultAction.Deposit, c.g, c.r, stars: c.stars);
            });
        Hud.Label(_body, Hud.Keys(L10n.T("smithTip")), 16f, left, new Vector2(760f, -324f), new Vector2(1000f, 50f), TextAlignmentOptions.TopLeft, Hud.Muted);
        // A thin strip that takes one stock weapon off the rack when one is dropped on it.
        var drop = Hud.Box(_body, left, new Vector2(760f, -380f), new Vector2(1012f, 30f), new Color(1f, 1f, 1f, 0.03f), 8f);
        drop.raycastTarget = true;
        drop.gameObject.AddComponent<VaultDrop>().Dropped = () => { if (_drag.Kind == Stock && GearCatalog.IsWeapon(_drag.G)) Take(_drag.G, _drag.R, _drag.S, 1, -1); };
    }

    // ------------------------------------------------------------------ grid and tiles

    /// <summary>A scrolling grid of tiles; the wheel moves it a row at a time.</summary>
    RectTransform Grid(Vector2 pos, int cols, int rows, float tile, List<Thing> things, string empty, VaultData v)
    {
        // Each tile takes its size plus an 8-unit gap.
        float step = tile + 8f;
        var grid = Hud.Box(_body, new Vector2(0f, 1f), pos, new Vector2(cols * step, rows * step), new Color(0f, 0f, 0f, 0.12f), 12f).rectTransform;
        grid.GetComponent<Image>().raycastTarget = true;
        // With nothing to show, the empty message goes in the middle and _scroll is left
        // unclamped.
        if (things.Count == 0)
        {
            Hud.Label(grid, L10n.T(empty), 18f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(cols * step - 40f, 120f), TextAlignmentOptions.Center, Hud.Muted);
            return grid;
        }
        // Rows needed, rounded up: 30 things in 12 columns make 3.
        int total = (things.Count + cols - 1) / cols;
        // Keeps the last page full: 10 rows shown 7 at a time allow _scroll from 0 to 3.
        _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, total - rows));
        // Draws only the visible rows: _scroll 1 with 7 columns and 7 rows draws things 7 to 55.
        for (int i = _scroll * cols; i < things.Count && i < (_scroll + rows) * cols; i++)
        {
            // Index within the visible page, laid out from the grid's top-left.
            int at = i - _scroll * cols;
            Tile(grid, new Vector2(4f + (at % cols) * step, -4f - (at / cols) * step), tile, things[i], v);
        }
        // Row counter such as "2-8 / 10", shown only when not every row fits.
        if (total > rows)
            Hud.Label(_body, (_scroll + 1) + "-" + Mathf.Min(total, _scroll + rows) + " / " + total, 14f, new Vector2(0f, 1f),
                pos + new Vector2(cols * step - 120f, -rows * step - 2f), new Vector2(120f, 20f), TextAlignmentOptions.Right, Hud.Muted);
        // Returned so the caller can add a drop target to the grid.
        return grid;
    }

    /// <summary>One tile: its picture or glyph, its colour's frame, stars, count and mods; it takes clicks and drags.</summary>
    Image Tile(Transform parent, Vector2 pos, float size, Thing t, VaultData v)
    {
        // Every tile shares the same back and corner radius; Look adds the content on top.
        var box = Hud.Box(parent, new Vector2(0f, 1f), pos, new Vector2(size, size), TileBack, 12f);
        box.raycastTarget = true;
        Look(box.transform, size, t, v);
        // Kind None is left out because a default Thing always equals an unset selection.
        if (t == _selected && t.Kind != None)
            Hud.Box(box.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size + 6f, size + 6f), Hud.Accent, 14f, "Ui_outline").raycastTarget = false;
        // Right-click and double-click both do the quick action; drags report back through
        // BeginDrag and EndDrag.
        var tile = box.gameObject.AddComponent<VaultTile>();
        tile.Enter = () => Hover(t);
        tile.Exit = () => Hover(default);
        tile.Left = () => Click(t);
        tile.Right = () => Quick(t);
        tile.Double = () => Quick(t);
        tile.BeginDrag = () => BeginDrag(t, size);
        tile.EndDrag = EndDrag;
        return box;
    }

    void Look(Transform box, float size, Thing t, VaultData v)
    {
        // Gear-like tiles draw a glyph; item tiles draw an icon or two letters; free slots draw a
        // label; hotbar tiles draw the live item.
        switch (t.Kind)
        {
            case Stock:
            case Worn:
            case Shop:
            case ModGun:
                {
                    // Shop and mod tiles have no colour of their own and are drawn as Common; mod
                    // tiles draw their glyph in plain ink.
                    var r = t.Kind == Shop || t.Kind == ModGun ? Rarity.Common : t.R;
                    Glyph(box, size, t.G, t.Kind == ModGun ? Hud.Ink : GearCatalog.Color(r));
                    // Only owned and worn gear get a frame in their colour.
                    if (t.Kind != ModGun && t.Kind != Shop)
                        Hud.Box(box, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size), GearCatalog.Color(r) * new Color(1f, 1f, 1f, 0.8f), 12f, "Ui_outline").raycastTarget = false;
                    // Stars go top-left, the count bottom-right (stock only), the plus top-right.
                    if (t.S > 0) Badge(box, new string('★', t.S), new Vector2(0f, 1f), Hud.Gold);
                    if (t.Kind == Stock) Badge(box, "×" + v.Count(t.G, t.R, t.S), new Vector2(1f, 0f), Hud.Ink);
                    // The plus is the player's mod total for a mod tile, nothing for a shop tile,
                    // and PlusOf for owned or worn gear.
                    int plus = t.Kind == ModGun ? v.ModTotal(Loot.MyKey, t.G) : t.Kind == Shop ? 0 : v.PlusOf(t.G, t.R, Loot.MyKey);
                    if (plus > 0) Badge(box, "+" + plus, new Vector2(1f, 1f), Hud.Accent);
                    if (t.Kind == Shop)
                    {
                        // A weapon not yet for sale shows what unlocks it, in red, on a darkened
                        // back instead of a price.
                        bool locked = GearCatalog.IsWeapon(t.G) && !Loot.ForSale(t.G, v);
                        Badge(box, locked ? L10n.T("smithShopLocked", Loot.UnlockBest(t.G)) : "$" + Loot.ShopPrice(t.G, v), new Vector2(0.5f, 0f), locked ? Hud.Bad : Hud.Gold);
                        if (locked) box.GetComponent<Image>().color = TileBack * new Color(0.6f, 0.6f, 0.6f, 1f);
                    }
                    break;
                }
            case Stored:
            case ShopItem:
                {
                    // The icon fills 84% of the tile and keeps its aspect.
                    var img = Hud.Node(box, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 0.84f, size * 0.84f)).gameObject.AddComponent<Image>();
                    img.raycastTarget = false;
                    img.preserveAspect = true;
                    var sprite = ItemIcons.Of(t.Id);
                    // With no sprite the icon goes clear and the first two letters of the item's
                    // name stand in.
                    if (sprite) img.sprite = sprite;
                    else
                    {
                        img.color = Color.clear;
                        string name = ItemName(t.Id);
                        Hud.Label(box, name.Length > 2 ? name.Substring(0, 2) : name, size * 0.36f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size), TextAlignmentOptions.Center, Hud.Ink, true);
                    }
                    // Boss trophies get a frame in the legendary colour.
                    if (IsTrophy(t.Id, out _))
                        Hud.Box(box, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size), GearCatalog.Color(Rarity.Legendary), 12f, "Ui_outline").raycastTarget = false;
                    // Stored items show their count bottom-right; shop items show their price
                    // bottom-centre.
                    Badge(box, t.Kind == Stored ? "×" + v.CountItem(t.Id) : "$" + Loot.ItemPrice(t.Id), t.Kind == Stored ? new Vector2(1f, 0f) : new Vector2(0.5f, 0f), t.Kind == Stored ? Hud.Ink : Hud.Gold);
                    break;
                }
            case Free:
                Hud.Label(box, L10n.T("vaultEmptySlot"), 14f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size), TextAlignmentOptions.Center, Hud.Muted);
                break;
            case Hotbar:
                {
                    // An empty hotbar slot leaves a blank tile.
                    var item = ItemAt(t.Slot);
                    if (!item) break;
                    // A fortress weapon in the hotbar is drawn like gear, with its colour frame
                    // and stars.
                    if (WeaponItems.Is(item, out var g, out var r))
                    {
                        Glyph(box, size, g, GearCatalog.Color(r));
                        Hud.Box(box, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size), GearCatalog.Color(r) * new Color(1f, 1f, 1f, 0.8f), 12f, "Ui_outline").raycastTarget = false;
                        int stars = WeaponItems.StarsOf(item);
                        if (stars > 0) Badge(box, new string('★', stars), new Vector2(0f, 1f), Hud.Gold);
                    }
                    else
                    {
                        // Any other item shows its icon, or nothing when no icon exists.
                        var img = Hud.Node(box, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 0.84f, size * 0.84f)).gameObject.AddComponent<Image>();
                        img.raycastTarget = false;
                        img.preserveAspect = true;
                        var sprite = ItemIcons.Of(item.ID);
                        if (sprite) img.sprite = sprite;
                        else img.color = Color.clear;
                    }
                    break;
                }
        }
    }

    /// <summary>The gear's picture, or its two-letter glyph when the picture isn't shipped.</summary>
    static void Glyph(Transform box, float size, Gear g, Color c)
    {
        // Hud.Picture tells whether a "Gear" picture for this gear exists; without one the
        // localised glyph text is drawn in the given colour.
        if (!Hud.Picture(box, "Gear" + g, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 0.78f, size * 0.78f)))
            Hud.Label(box, L10n.T("glyph" + g), size * 0.4f, new Vector2(0.5f, 0.5f), new Vector2(0f, 2f), new Vector2(size, size), TextAlignmentOptions.Center, c, true);
    }

    /// <summary>
    /// Overload for callers holding a component instead of its transform.
    /// </summary>
    static void Badge(Component box, string text, Vector2 corner, Color c) => Badge(box.transform, text, corner, c);

    static void Badge(Transform box, string text, Vector2 corner, Color c)
    {
        // Insets 5 units from the left or right and 3 from the top or bottom; centred corners get
        // no x inset. Corner (1, 0) gets (-5, 3) and right alignment.
        var l = Hud.Label(box, text, 14f, corner, new Vector2(corner.x < 0.25f ? 5f : corner.x > 0.75f ? -5f : 0f, corner.y > 0.5f ? -3f : 3f),
            new Vector2(120f, 18f), corner.x < 0.25f ? TextAlignmentOptions.Left : corner.x > 0.75f ? TextAlignmentOptions.Right : TextAlignmentOptions.Center, c, true, true);
        l.enableAutoSizing = true;
        l.fontSizeMin = 9f;
        l.fontSizeMax = 14f;
        // The pivot on the corner makes the label grow inward from that corner.
        l.rectTransform.pivot = corner;
    }

    // ------------------------------------------------------------------ pointer

    void Hover(Thing t)
    {
        // Moving within one tile raises no redraw; the card is redrawn only when the hovered Thing
        // changes.
        if (_hover == t) return;
        _hover = t;
        // Only the card is redrawn, not the whole window.
        DrawCard();
    }

    /// <summary>
    /// Tries, in order: equip into a picked slot, deposit at the smith, then select.
    /// </summary>
    void Click(Thing t)
    {
        // A slot picked first, then a matching piece of gear: it goes into that slot.
        if (t.Kind == Stock && _slotPick.Kind != None && !GearCatalog.IsWeapon(t.G) && GearCatalog.SlotKind(t.G) == _slotPick.Id)
        {
            // The pick is spent once used.
            EquipInto(t, _slotPick);
            _slotPick = default;
            return;
        }
        // The smith's rack takes a carried weapon with one click.
        if (t.Kind == Hotbar && CurrentDesk == Desk.Smith)
        {
            // At the smith a carried weapon goes straight to the rack without being selected.
            Deposit(t);
            return;
        }
        // Clicking a Free or Worn slot picks it, and clicking it again unpicks it; any other click
        // keeps the pick.
        if (t.Kind == Free || t.Kind == Worn) _slotPick = _slotPick == t ? default : t;
        _selected = t;
        Fx.Sound("Click", MyPos, 0.5f);
        // A full rebuild, so the outlines move to the new selection.
        Refresh();
    }

    /// <summary>Right-click or double-click: the obvious action for the tile, Shift for ten.</summary>
    void Quick(Thing t)
    {
        // Shift takes ten, for the take actions only.
        int n = Shift ? 10 : 1;
        switch (t.Kind)
        {
            case Stock:
                // Stock: a weapon goes to the hand; team or personal gear is equipped at the
                // quartermaster; anything else is just selected.
                if (GearCatalog.IsWeapon(t.G)) Take(t.G, t.R, t.S, n, -1);
                else if (CurrentDesk == Desk.Quartermaster && !GearCatalog.IsActive(t.G)) EquipInto(t, default);
                else Click(t);
                break;
            case Stored: TakeItem(t.Id, n, -1); break;
            case Worn: Unequip(t); break;
            case Hotbar:
                if (CurrentDesk == Desk.Smith) Deposit(t);
                else if (HotbarItem(t.Slot)) Send(VaultAction.StoreSlot, slot: (byte)t.Slot);
                break;
            // Both shop kinds go through Buy and its lock.
            case Shop: Buy(t); break;
            case ShopItem: Buy(t); break;
            default: Click(t); break;
        }
    }

    void BeginDrag(Thing t, float size)
    {
        // Only owned stock, stored items, worn gear and hotbar items can be dragged.
        if (t.Kind != Stock && t.Kind != Stored && t.Kind != Worn && t.Kind != Hotbar) return;
        // An empty hotbar slot has nothing to drag.
        if (t.Kind == Hotbar && !ItemAt(t.Slot)) return;
        _drag = t;
        // Builds the ghost with the same Look as the tile, at the tile's size.
        Clear(_ghost);
        var box = Hud.Box(_ghost, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size), TileBack, 12f);
        box.raycastTarget = false;
        Look(box.transform, size, t, Vault);
        // Every graphic in the ghost ignores raycasts, so the drop target under it receives the
        // drop.
        foreach (var g in box.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
        _ghost.gameObject.SetActive(true);
        // Last sibling draws the ghost above the panel.
        _ghost.SetAsLastSibling();
    }

    void EndDrag()
    {
        // Drop handlers read _drag, so they rely on running before this clears it.
        _drag = default;
        if (_ghost) _ghost.gameObject.SetActive(false);
        // Rebuilds at the next check, now that Update no longer holds off.
        _dirty = true;
    }

    /// <summary>Something let go over the collection: worn gear comes off, a hotbar item goes in.</summary>
    void DropOnVault(Thing d)
    {
        // Worn gear dragged onto the collection comes off; a hotbar item goes into the vault.
        if (d.Kind == Worn) Unequip(d);
        else if (d.Kind == Hotbar && HotbarItem(d.Slot)) Send(VaultAction.StoreSlot, slot: (byte)d.Slot);
    }

    void DropOnSlot(Thing slot, Thing d)
    {
        // Same matching rule as a click with a picked slot: a non-weapon whose slot kind equals
        // this slot's kind.
        if (d.Kind == Stock && !GearCatalog.IsWeapon(d.G) && GearCatalog.SlotKind(d.G) == slot.Id) EquipInto(d, slot);
    }

    // ------------------------------------------------------------------ requests

    void Send(VaultAction a, Gear g = default, Rarity r = default, byte slot = 0, byte item = 0, byte count = 0, byte into = 0, int stars = 0)
    {
        // With no client running nothing is sent: no sound, no counter, no redraw.
        if (!InstanceFinder.IsClientStarted) return;
        InstanceFinder.ClientManager.Broadcast(new VaultRequest
        {
            Action = a, Gear = g, Rarity = r, Slot = slot, Item = item, Count = count, Into = into, Stars = (byte)Mathf.Clamp(stars, 0, 255),
        });
        Fx.Sound("Click", MyPos, 0.5f);
        AutoTest.Count("vault_ui_" + a);
        // The change shows only after the host replies and the synced copy changes; this forces a
        // redraw at the next check anyway.
        _dirty = true;
    }

    /// <summary>
    /// Falls back to the origin when there is no player.
    /// </summary>
    static Vector3 MyPos => Player.LocalPlayer && Player.LocalPlayer.Transform ? Player.LocalPlayer.Transform.position : Vector3.zero;

    /// <summary>Would the vault take this right now? Asked of a throwaway copy, so nothing changes.</summary>
    bool Can(VaultAction a, Gear g, Rarity r, int slot, int stars = 0) =>
        VaultData.Read(Vault.Write(true)).Apply(a, g, r, slot, Loot.MyKey, stars);

    /// <summary>
    /// into is the slot plus one, so the hand (-1) becomes 0 and hotbar slot 2 becomes 3; the count
    /// is clamped to 1..255.
    /// </summary>
    void Take(Gear g, Rarity r, int stars, int n, int slot) =>
        Send(VaultAction.Take, g, r, count: (byte)Mathf.Clamp(n, 1, 255), into: (byte)(slot + 1), stars: stars);

    /// <summary>
    /// Same slot and count encoding as Take.
    /// </summary>
    void TakeItem(byte id, int n, int slot) =>
        Send(VaultAction.TakeItem, item: id, count: (byte)Mathf.Clamp(n, 1, 255), into: (byte)(slot + 1));

    /// <summary>A carried fortress weapon (a hotbar slot, or the hand for -1) onto the rack.</summary>
    void Deposit(Thing carried)
    {
        // Reads the item live from the slot or the hand and sends only its gear, colour and stars.
        var item = ItemAt(carried.Slot);
        // Anything that isn't a fortress weapon is ignored.
        if (item && WeaponItems.Is(item, out var g, out var r)) Send(VaultAction.Deposit, g, r, stars: WeaponItems.StarsOf(item));
    }

    /// <summary>
    /// Id 0 is the team row, anything else the personal row.
    /// </summary>
    void Unequip(Thing worn) =>
        Send(worn.Id == 0 ? VaultAction.UnequipFortress : VaultAction.UnequipPersonal, worn.G, worn.R, stars: worn.S);

    /// <summary>Puts gear on: into the given slot (taking off what is there), a free one, or in place of the first.</summary>
    void EquipInto(Thing t, Thing slot)
    {
        // Reads the vault once, for the slot count and the worn list.
        var v = Vault;
        int kind = GearCatalog.SlotKind(t.G);
        // Gear that fits neither slot kind is ignored.
        if (kind != 0 && kind != 1) return;
        var worn = kind == 0 ? v.Fortress : v.Personal.TryGetValue(Loot.MyKey, out var l) ? l : new List<GearKey>();
        // The personal count covers only pieces of personal slot kind in that list.
        int have = kind == 0 ? worn.Count : worn.Count(k => GearCatalog.SlotKind(k.G) == 1);
        var action = kind == 0 ? VaultAction.EquipFortress : VaultAction.EquipPersonal;
        // A worn slot as target is emptied first. Otherwise, when the row is full, the first
        // slot's gear comes off; both requests go before the equip.
        if (slot.Kind == Worn) Unequip(slot);
        else if (have >= v.SlotsOf(kind) && worn.Count > 0)
        {
            var first = worn[0];
            Unequip(new Thing(Worn, first.G, first.R, first.S, (byte)kind));
        }
        // The equip carries the piece's gear, colour and stars; the host picks the slot.
        Send(action, t.G, t.R, stars: t.S);
    }

    void Buy(Thing t)
    {
        // Ignores a second purchase within 0.08 s, as when a right-click and a double-click both
        // reach Quick.
        if (Time.unscaledTime < _buyLockUntil) return;
        _buyLockUntil = Time.unscaledTime + 0.08f;
        if (t.Kind == Shop) Send(VaultAction.Buy, t.G);
        else if (t.Kind == ShopItem) Send(VaultAction.BuyItem, item: t.Id);
    }

    /// <summary>A mod bought and not yet in the synced vault (given up after 3 s).</summary>
    bool Pending => _pendingMod.until > Time.unscaledTime && Vault.ModOf(Loot.MyKey, _pendingMod.g, _pendingMod.track) == _pendingMod.level;

    void BuyMod(Gear g, int track)
    {
        // One mod purchase at a time until the last one shows in the synced vault or 3 s pass.
        if (Pending) return;
        int level = Vault.ModOf(Loot.MyKey, g, track);
        // Records the level seen now; Pending stays true while the synced vault still shows this
        // level.
        _pendingMod = (g, track, level, Time.unscaledTime + 3f);
        // The track goes as slot and the level seen as count.
        Send(VaultAction.Mod, g, slot: (byte)track, count: (byte)level);
    }

    // ------------------------------------------------------------------ the card

    void DrawCard()
    {
        // Nothing to draw until a builder has made the card.
        if (!_card) return;
        Clear(_card);
        // The card's buttons are rebuilt with it, so _actions is cleared too.
        _actions.Clear();
        var v = Vault;
        // The hovered thing wins, except hotbar and free-slot tiles, which leave the selected one
        // on the card.
        var show = _hover.Kind != None && _hover.Kind != Hotbar && _hover.Kind != Free ? _hover : _selected;
        var back = Hud.Box(_card, new Vector2(0f, 1f), Vector2.zero, _card.sizeDelta, Hud.Raised, 16f);
        back.raycastTarget = false;
        // The sale card shows while the pointer is on the quartermaster's sell button, or while a
        // sale is armed.
        if (CurrentDesk == Desk.Quartermaster && _hover.Kind == None && _hover.Slot == 1 || Time.unscaledTime < _sellArmedUntil)
        {
            SellCard(v);
            return;
        }
        if (CurrentDesk == Desk.Smith)
        {
            // The mods tab shows a hovered weapon kind, else the selected one.
            if (_tab == 3) { ModCard(v, show.Kind == ModGun ? show : _selected); return; }
            // The shop tab always uses the shop card, even when nothing is picked.
            if (_tab == 2) { ShopCard(v, show); return; }
        }
        switch (show.Kind)
        {
            case Stock: StockCard(v, show); break;
            case Worn: WornCard(v, show); break;
            case Stored: ItemCard(v, show); break;
            case Expand: ExpandCard(show); break;
            default:
                // Each desk has its own hint, and the quartermaster's changes while a slot is
                // picked.
                string empty = CurrentDesk == Desk.Quartermaster
                    ? _slotPick.Kind != None ? "vaultPickForSlot" : "vaultCardEmpty"
                    : _tab == 0 ? "smithBenchEmpty" : "smithCardEmpty";
                Line(L10n.T(empty), 0f, 18f, Hud.Muted);
                break;
        }
    }

    /// <summary>A text line in the card, top-left at the given depth.</summary>
    TextMeshProUGUI Line(string text, float y, float size, Color c, bool bold = false, float height = 0f)
    {
        // y is the depth below the card's top; with no height given a line is 1.5 times its font
        // size, 27 for size 18.
        var l = Hud.Label(_card, text, size, new Vector2(0f, 1f), new Vector2(20f, -16f - y), new Vector2(_card.sizeDelta.x - 40f, height > 0f ? height : size * 1.5f),
            TextAlignmentOptions.TopLeft, c, bold);
        return l;
    }

    /// <summary>A row of card buttons along the bottom; each is also a DebugButton.</summary>
    Button Action(int i, string text, Color c, Action click, bool on = true, int perRow = 3)
    {
        // Button width: 1012 wide with four per row gives (972 / 4) − 10 = 233, capped at 320.
        float w = Mathf.Min(320f, (_card.sizeDelta.x - 40f) / perRow - 10f);
        // Buttons fill from the bottom-left and wrap upward in rows 54 apart.
        var b = Btn(_card, new Vector2(0f, 0f), new Vector2(20f + (i % perRow) * (w + 10f), 16f + (i / perRow) * 54f), new Vector2(w, 46f), c, text, click, on);
        _actions.Add(b);
        return b;
    }

    /// <summary>
    /// Gold stars after a name, or nothing at zero stars.
    /// </summary>
    static string Stars(int s) => s > 0 ? " <color=" + Hud.Hex(Hud.Gold) + ">" + new string('★', s) + "</color>" : "";

    void StockCard(VaultData v, Thing t)
    {
        // The local player's key for the label, the effect and the mod summary.
        ulong me = Loot.MyKey;
        bool weapon = GearCatalog.IsWeapon(t.G);
        // Count of this exact gear, colour and stars.
        int count = v.Count(t.G, t.R, t.S);
        Line(v.LabelOf(t.G, t.R, me) + Stars(t.S), 0f, 26f, Hud.Ink, true);
        string kind = weapon ? "vaultKindWeapon" : GearCatalog.IsActive(t.G) ? "vaultKindActive" : GearCatalog.IsFortress(t.G) ? "vaultKindFortress" : "vaultKindPersonal";
        Line(Hud.Keys(L10n.T(kind)), 40f, 16f, Hud.Muted, false, 44f);
        Line(v.EffectFor(me, t.G, t.R), 88f, 19f, Hud.Gold, false, 52f);
        // Carried copies match gear and colour at any star count.
        int carried = weapon ? Carried().Count(c => c.g == t.G && c.r == t.R) : 0;
        string owned = count > 0 ? L10n.T("vaultOwned", count) : L10n.T("vaultNoneLeft");
        if (carried > 0) owned += "  " + L10n.T("smithCarriedCount", carried);
        if (weapon && WeaponMods.Summary(v, me, t.G).Length > 0) owned += "   " + L10n.T("modCard", WeaponMods.Summary(v, me, t.G));
        Line(owned, 142f, 17f, Hud.Ink);

        // The bench shows its own buttons under the same header.
        if (CurrentDesk == Desk.Smith && _tab == 0) { BenchButtons(v, t, count); return; }
        if (CurrentDesk == Desk.Smith && _tab == 1)
        {
            // The rack offers one take to the hand when a copy is there.
            if (count > 0) Action(0, L10n.T("smithTake"), ButtonBlue, () => Take(t.G, t.R, t.S, 1, -1));
            else Line(L10n.T("smithNotOnRack"), 170f, 17f, Hud.Bad);
            return;
        }
        // At the quartermaster weapons can only be taken out, one or ten.
        if (weapon)
        {
            Action(0, L10n.T("vaultTake1"), ButtonBlue, () => Take(t.G, t.R, t.S, 1, -1), count > 0);
            Action(1, L10n.T("vaultTake10"), ButtonBlue, () => Take(t.G, t.R, t.S, 10, -1), count > 0);
            return;
        }
        // Active gear has no slots; the card only explains it.
        if (GearCatalog.IsActive(t.G))
        {
            Line(Hud.Keys(L10n.T("vaultActiveNote")), 170f, 17f, Hud.Muted);
            return;
        }
        int slotKind = GearCatalog.SlotKind(t.G);
        var action = slotKind == 0 ? VaultAction.EquipFortress : VaultAction.EquipPersonal;
        // Tested on a throwaway copy with slot 0.
        bool can = Can(action, t.G, t.R, 0, t.S);
        var worn = slotKind == 0 ? v.Fortress : v.Personal.TryGetValue(me, out var l) ? l : new List<GearKey>();
        string label = slotKind == 0 ? L10n.T("vaultEquipFortress") : L10n.T("vaultEquipMine");
        // With a worn slot of this kind picked, the button replaces it and is enabled whenever a
        // copy is owned.
        if (_slotPick.Kind == Worn && _slotPick.Id == slotKind)
        {
            label = L10n.T("vaultReplaceBtn");
            can = count > 0;
        }
        else if (!can && count > 0 && worn.Count > 0)
        {
            // Full: the first slot's gear comes off to make room.
            label = L10n.T("vaultSwapBtn", GearCatalog.Label(worn[0].G, worn[0].R));
            // A full row still lets the player swap out the first slot's gear, which EquipInto
            // does.
            can = true;
            Line(L10n.T("vaultFullHint"), 170f, 16f, Hud.Muted);
        }
        else if (_slotPick.Kind == Free && _slotPick.Id == slotKind) label = L10n.T("vaultEquipBtn");
        // The pick is passed on only when it is of this gear's slot kind.
        var pick = _slotPick.Id == slotKind ? _slotPick : default;
        // Enabled only when owned and possible; with nothing owned and no room it reads "full".
        Action(0, count > 0 || can ? label : L10n.T("vaultFull"), ButtonGreen, () => { EquipInto(t, pick); _slotPick = default; }, can && count > 0);
    }

    void BenchButtons(VaultData v, Thing t, int count)
    {
        // The local player's key, as on the rest of the card.
        ulong me = Loot.MyKey;
        bool weapon = GearCatalog.IsWeapon(t.G);
        // What forging three of these gives.
        string next = t.S >= 3 && t.R >= Rarity.Legendary ? L10n.T("vaultMaxed")
            : t.S >= 3 ? L10n.T("vaultNextRarity", GearCatalog.Label(t.G, t.R + 1))
            : GearCatalog.Label(t.G, t.R) + Stars(t.S + 1);
        Line("→  " + next, 176f, 17f, Hud.Muted);
        // Legendary non-weapon gear shows its enhance level; weapons point to the mods.
        if (!weapon && t.R == Rarity.Legendary)
        {
            int at = v.EnhanceOf(t.G);
            Line(L10n.T("vaultEnhanceLevel", at, GearCatalog.MaxEnhance) + "  ·  " + L10n.T("smithEnhanceNote"), 206f, 16f, Hud.Gold, false, 44f);
        }
        else if (weapon)
        {
            Line(L10n.T("smithModsNote"), 206f, 16f, Hud.Muted);
        }
        int i = 0;
        // Four buttons per row; each is enabled only when the throwaway copy accepts it.
        Action(i++, L10n.T("smithMerge", count), ButtonGreen, () => Send(VaultAction.Merge, t.G, t.R, stars: t.S), Can(VaultAction.Merge, t.G, t.R, 0, t.S), 4);
        // The salvage value scales with stars: a table value of 10 at two stars gives 10 × 2 = 20.
        int salvage = Mathf.RoundToInt(GearCatalog.SalvageScales[(int)t.R] * (1 + 0.5f * t.S));
        Action(i++, L10n.T("vaultSalvage", salvage), ButtonRed, () => Send(VaultAction.Salvage, t.G, t.R, stars: t.S), Can(VaultAction.Salvage, t.G, t.R, 0, t.S), 4);
        // A negative cost means this colour can't be ranked up.
        int cost = GearCatalog.AscendCost(t.R);
        Action(i++, cost < 0 ? L10n.T("vaultNoAscend") : L10n.T("vaultAscend", cost), ButtonBlue,
            () => Send(VaultAction.Ascend, t.G, t.R), cost >= 0 && Can(VaultAction.Ascend, t.G, t.R, 0), 4);
        if (weapon)
        {
            Action(i++, L10n.T("smithTakeOne"), ButtonBlue, () => Take(t.G, t.R, t.S, 1, -1), count > 0, 4);
            // Jumps to the mods tab with this weapon kind selected.
            Action(i++, L10n.T("smithToMods"), TabOff, () => { _tab = 3; _selected = new Thing(ModGun, t.G); _scroll = 0; Refresh(); }, true, 4);
        }
        else if (t.R == Rarity.Legendary)
        {
            int at = v.EnhanceOf(t.G);
            bool max = at >= GearCatalog.MaxEnhance;
            // The cost index is clamped to the last entry, and the sent count is the enhance level
            // read when clicked.
            Action(i++, max ? L10n.T("vaultEnhanceMax") : L10n.T("vaultEnhance", at + 1, GearCatalog.EnhanceCosts[Mathf.Min(at, GearCatalog.EnhanceCosts.Length - 1)]), Hud.Accent * 0.8f,
                () => Send(VaultAction.Enhance, t.G, t.R, count: (byte)Vault.EnhanceOf(t.G)), !max && Can(VaultAction.Enhance, t.G, t.R, 0), 4);
        }
    }

    void WornCard(VaultData v, Thing t)
    {
        ulong me = Loot.MyKey;
        // The worn piece's label, with an in-use tag.
        Line(v.LabelOf(t.G, t.R, me) + Stars(t.S) + "  <size=70%><color=" + Hud.Hex(Hud.Accent) + ">" + L10n.T("vaultInUse") + "</color></size>", 0f, 26f, Hud.Ink, true);
        // Id 0 marks team gear, anything else personal gear.
        Line(Hud.Keys(L10n.T(t.Id == 0 ? "vaultKindFortress" : "vaultKindPersonal")), 40f, 16f, Hud.Muted, false, 44f);
        Line(v.EffectFor(me, t.G, t.R), 88f, 19f, Hud.Gold, false, 52f);
        Line(L10n.T("vaultUnequip") + "  ·  " + L10n.T("vaultPickForSlot"), 142f, 16f, Hud.Muted, false, 44f);
        // Taking gear off also drops any slot pick.
        Action(0, L10n.T("vaultUnequipBtn"), ButtonRed, () => { Unequip(t); _slotPick = default; });
    }

    void ItemCard(VaultData v, Thing t)
    {
        // Trophies get the legendary colour and their own kind text.
        bool trophy = IsTrophy(t.Id, out _);
        Line(ItemName(t.Id), 0f, 26f, trophy ? GearCatalog.Color(Rarity.Legendary) : Hud.Ink, true);
        Line(L10n.T(trophy ? "vaultTrophyKind" : "vaultItemKind"), 40f, 16f, Hud.Muted, false, 44f);
        Line(L10n.T("vaultItemTake"), 88f, 16f, Hud.Ink, false, 70f);
        // Count read from this vault copy.
        int count = v.CountItem(t.Id);
        Line(count > 0 ? L10n.T("vaultOwned", count) : L10n.T("vaultNoneLeft"), 166f, 17f, Hud.Ink);
        Action(0, L10n.T("vaultTake1"), ButtonBlue, () => TakeItem(t.Id, 1, -1), count > 0);
        Action(1, L10n.T("vaultTake10"), ButtonBlue, () => TakeItem(t.Id, 10, -1), count > 0);
    }

    void ExpandCard(Thing t)
    {
        var v = Vault;
        // Id holds the Expansion for these Things.
        var e = (Expansion)t.Id;
        var price = GearCatalog.NextPrice(e, v.BoughtOf(e));
        // Storage adds 15 slots per purchase, the rest one.
        int step = e == Expansion.Storage ? 15 : 1;
        Line(L10n.T("expand" + e), 0f, 26f, Hud.Ink, true);
        Line(L10n.T("expand" + e + "_d"), 44f, 17f, Hud.Muted, false, 90f);
        // Max, the Best still needed, or the price for the next step.
        Line(price == null ? L10n.T("vaultExpandMax") : v.Best < price.Value.Item2 ? L10n.T("vaultExpandNeeds", step, price.Value.Item2)
            : L10n.T("vaultExpand", step, price.Value.Item1), 140f, 18f, Hud.Gold);
        Line(L10n.T("vaultYouHave", v.Scales, v.Best), 172f, 16f, Hud.Muted);
    }

    void SellCard(VaultData v)
    {
        // The same sale the sell button uses.
        var sale = v.SaleOf(_tab, _sellColour);
        string what = _sellColour == null ? L10n.T("vaultSellEvery") : GearCatalog.RarityName(_sellColour.Value);
        Line(L10n.T("vaultSellCardTitle", what, sale.items), 0f, 24f, Hud.Ink, true);
        float y = 44f;
        if (sale.weapons > 0) { Line(L10n.T("vaultSellMoney", sale.weapons), y, 18f, Hud.Gold); y += 30f; }
        if (sale.scales > 0) { Line(L10n.T("vaultSellScales", sale.scales), y, 18f, Hud.Gold); y += 30f; }
        // Items count toward the sale only when selling every colour on the all or items tab.
        int items = _sellColour == null && (_tab == 0 || _tab == 3) ? v.ItemCount.Values.Sum() : 0;
        if (items > 0) { Line(L10n.T("vaultSellItems", items), y, 18f, Hud.Gold); y += 30f; }
        // Explains why selling isn't offered (not the host, or a filtered view), in red; otherwise
        // a muted note.
        string note = !InstanceFinder.IsServerStarted ? "vaultSellAllHostOnly" : _tab == 1 && _gearFilter != 0 ? "vaultSellAllOnly" : "vaultSellNote";
        Line(L10n.T(note), y + 8f, 17f, note == "vaultSellNote" ? Hud.Muted : Hud.Bad, false, 50f);
    }

    void ShopCard(VaultData v, Thing t)
    {
        // Read once so the reason and the button agree.
        int coins = Coins;
        if (t.Kind == Shop)
        {
            var g = t.G;
            bool weapon = GearCatalog.IsWeapon(g);
            int price = Loot.ShopPrice(g, v);
            Line(GearCatalog.Label(g, Rarity.Common), 0f, 26f, Hud.Ink, true);
            Line(Hud.Keys(L10n.T(weapon ? "vaultKindWeapon" : "vaultKindActive")), 40f, 16f, Hud.Muted, false, 44f);
            Line(v.EffectFor(Loot.MyKey, g, Rarity.Common), 88f, 19f, Hud.Gold, false, 52f);
            // The first reason that applies wins: locked, then not buyable, then too poor. No
            // reason enables the buy button.
            string why = weapon && !Loot.ForSale(g, v) ? L10n.T("smithShopLocked", Loot.UnlockBest(g))
                : !Loot.Buyable(g, v) ? L10n.T("smithShopFull")
                : coins < price ? L10n.T("smithShopPoor") : null;
            // For active gear, copies owned across every colour.
            if (!weapon) Line(L10n.T("vaultOwned", v.Owned.Where(kv => kv.Key.G == g).Sum(kv => kv.Value)), 146f, 17f, Hud.Ink);
            if (why != null) Line(why, 176f, 17f, Hud.Bad);
            Action(0, L10n.T("smithBuyOne", price), ButtonGreen, () => Buy(t), why == null);
        }
        else if (t.Kind == ShopItem)
        {
            int price = Loot.ItemPrice(t.Id);
            Line(ItemName(t.Id), 0f, 26f, Hud.Ink, true);
            Line(L10n.T("smithShopItemKind"), 40f, 16f, Hud.Muted);
            Line(L10n.T("smithShopExplosive"), 70f, 17f, Hud.Gold, false, 80f);
            if (coins < price) Line(L10n.T("smithShopPoor"), 176f, 17f, Hud.Bad);
            // Game items are checked only against money.
            Action(0, L10n.T("smithBuyOne", price), ButtonGreen, () => Buy(t), coins >= price);
        }
        else
        {
            Line(L10n.T("smithShopTitle"), 0f, 26f, Hud.Accent, true);
            Line(L10n.T("smithShopPick"), 44f, 18f, Hud.Muted, false, 60f);
        }
        // Placed 160 above the card's bottom, whatever was drawn above it.
        Line(L10n.T("smithShopNote"), _card.sizeDelta.y - 160f, 15f, Hud.Muted, false, 70f);
    }

    /// <summary>The player's mods on one weapon kind: a row for each track with its next level's price.</summary>
    void ModCard(VaultData v, Thing t)
    {
        // Without a weapon kind chosen the card only asks for one.
        if (t.Kind != ModGun)
        {
            Line(L10n.T("modPick"), 0f, 19f, Hud.Muted, false, 80f);
            return;
        }
        ulong me = Loot.MyKey;
        var g = t.G;
        string name = GearCatalog.Name(g);
        Line(L10n.T("modTitle", name), 0f, 26f, Hud.Ink, true);
        Line(L10n.T("modNote", name), 40f, 16f, Hud.Muted, false, 26f);
        Line(L10n.T("modAllRarities") + "   " + L10n.T("vaultScales", v.Scales), 68f, 15f, Hud.Muted, false, 44f);
        float y = 124f;
        // One row per shown track, starting 124 down and 122 apart.
        foreach (int track in WeaponMods.Shown)
        {
            var row = Hud.Box(_card, new Vector2(0f, 1f), new Vector2(20f, -y), new Vector2(_card.sizeDelta.x - 40f, 112f), new Color(0f, 0f, 0f, 0.16f), 12f);
            row.raycastTarget = false;
            int level = v.ModOf(me, g, track);
            Hud.Label(row.transform, WeaponMods.TrackName(g, track) + "  <color=" + Hud.Hex(Hud.Accent) + ">Lv" + level + "</color>", 21f,
                new Vector2(0f, 1f), new Vector2(16f, -10f), new Vector2(600f, 30f), TextAlignmentOptions.Left, Hud.Ink, true);
            Hud.Label(row.transform, WeaponMods.TrackWhat(g, track), 16f, new Vector2(0f, 1f), new Vector2(16f, -42f), new Vector2(620f, 24f), TextAlignmentOptions.Left, Hud.Muted);
            // Tracks the weapon lacks show a note instead of a price.
            if (WeaponMods.Has(g, track))
            {
                Hud.Label(row.transform, WeaponMods.TrackValue(g, track, level) + "  →  " + WeaponMods.TrackValue(g, track, level + 1), 17f,
                    new Vector2(0f, 1f), new Vector2(16f, -70f), new Vector2(620f, 26f), TextAlignmentOptions.Left, Hud.Gold);
                int cost = WeaponMods.Cost(level);
                // Only the row of the pending purchase says it is buying, but while any purchase
                // is pending every buy button is disabled.
                bool pending = Pending && _pendingMod.g == g && _pendingMod.track == track;
                // A copy of the track for the closure.
                int tr = track;
                var b = Btn(row.transform, new Vector2(1f, 0.5f), new Vector2(-16f, 0f), new Vector2(280f, 56f), ButtonBlue,
                    pending ? L10n.T("modBuying") : L10n.T("modBuy", level + 1, cost), () => BuyMod(g, tr), !Pending && v.Scales >= cost);
                // Added by hand, since these buttons aren't made through Action.
                _actions.Add(b);
            }
            else
                Hud.Label(row.transform, L10n.T("modNoMagazine"), 16f, new Vector2(0f, 1f), new Vector2(16f, -70f), new Vector2(900f, 26f), TextAlignmentOptions.Left, Hud.Muted);
            y += 122f;
        }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>A rounded button with an auto-sized caption; a click plays the click sound.</summary>
    static Button Btn(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color c, string text, Action onClick, bool on = true)
    {
        // Disabled buttons are drawn at 55% brightness and 0.8 alpha.
        var img = Hud.Box(parent, anchor, pos, size, on ? c : new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, 0.8f), 12f, "Ui", anchor);
        img.raycastTarget = true;
        var button = img.gameObject.AddComponent<Button>();
        var colors = button.colors;
        // Button tints multiply the base colour, so 1.2 brightens on hover.
        colors.highlightedColor = new Color(1.2f, 1.2f, 1.2f);
        colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.7f);
        button.colors = colors;
        button.interactable = on;
        // Wrapped in a lambda, so the Action given is called on each click.
        button.onClick.AddListener(() => onClick());
        var label = Hud.Label(img.transform, text, 20f, new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(12f, 6f), TextAlignmentOptions.Center, on ? Color.white : new Color(0.85f, 0.85f, 0.85f, 0.65f), true);
        label.enableAutoSizing = true;
        label.fontSizeMin = 11f;
        label.fontSizeMax = 20f;
        return button;
    }

    /// <summary>
    /// DefaultIfEmpty keeps Max from throwing when nothing matches, giving 0.
    /// </summary>
    static int StarsOwned(VaultData v, Gear g, Rarity r) =>
        v.Owned.Keys.Where(k => k.G == g && k.R == r).Select(k => k.S).DefaultIfEmpty(0).Max();

    static bool IsTrophy(byte id, out EnemyKind k)
    {
        // With no prefab for the id, k stays default and the answer is false.
        var prefab = GameInfo.GetSpawnable(id);
        k = default;
        return prefab && BossTrophies.Is(prefab, out k);
    }

    static string ItemName(byte id)
    {
        // Trophies use their boss name.
        if (IsTrophy(id, out var k)) return L10n.T("trophy" + k);
        var prefab = GameInfo.GetSpawnable(id);
        // An unknown id shows as "#" and its number.
        if (!prefab) return "#" + id;
        string key = "item_" + prefab.name;
        string t = L10n.T(key);
        // L10n.T gives back the key itself when there is no translation; then the prefab name is
        // used.
        return t != key ? t : prefab.name;
    }

    static int HotbarSize()
    {
        var me = Player.LocalPlayer;
        // No player or inventory means no slots.
        var slots = me && me.Inventory ? SlotsRef(me.Inventory) : null;
        return slots != null ? slots.Count : 0;
    }

    /// <summary>What is in a hotbar slot, or in the hand for a negative slot.</summary>
    static Item ItemAt(int slot)
    {
        var me = Player.LocalPlayer;
        // Negative slots read the hand, and only when something is held.
        return slot >= 0 ? HotbarItem(slot) : me && me.Holding && me.Holding.HeldItem ? me.Holding.HeldItem : null;
    }

    static Item HotbarItem(int slot)
    {
        var me = Player.LocalPlayer;
        // The slot is cast to a byte key; items being destroyed count as empty.
        return me && me.Inventory && me.Inventory._items.TryGetValue((byte)slot, out var it) && it && !it.IsDestroying ? it : null;
    }

    static string HotbarSignature()
    {
        // One instance id per slot (0 when empty), then the held item: item 5 in slot 0 of three,
        // nothing held, gives "5,0,0|0". Any change in either part triggers a rebuild.
        int n = HotbarSize();
        var held = Player.LocalPlayer && Player.LocalPlayer.Holding ? Player.LocalPlayer.Holding.HeldItem : null;
        return string.Join(",", Enumerable.Range(0, n).Select(s => HotbarItem(s) ? HotbarItem(s).GetInstanceID() : 0)) + "|" + (held ? held.GetInstanceID() : 0);
    }

    /// <summary>The fortress weapons the local player carries, with their hotbar slot (-1 for the one in hand).</summary>
    static List<(Gear g, Rarity r, int stars, int slot)> Carried()
    {
        // Fortress weapons in the hotbar, in slot order.
        var list = new List<(Gear, Rarity, int, int)>();
        var me = Player.LocalPlayer;
        if (!me || !me.Inventory) return list;
        foreach (var kv in me.Inventory._items.OrderBy(kv => kv.Key))
            if (kv.Value && !kv.Value.IsDestroying && WeaponItems.Is(kv.Value, out var g, out var r))
                list.Add((g, r, WeaponItems.StarsOf(kv.Value), kv.Key));
        var held = me.Holding ? me.Holding.HeldItem : null;
        // The held weapon is listed as -1 only when it isn't also in a hotbar slot, so it never
        // appears twice.
        if (held && !me.Inventory._items.ContainsValue(held) && WeaponItems.Is(held, out var hg, out var hr))
            list.Add((hg, hr, WeaponItems.StarsOf(held), -1));
        return list;
    }
}
