/*
 * Builds, on first open, a panel where the host spends banked souls on nine upgrades split across
 * three tabs, refunds the whole tree, or skips ahead ten waves. Open closes the other menus, shows
 * the canvas and frees the mouse. Update then calls Refresh every quarter second, and each button
 * handler calls it again after acting. Refresh reads the vault and the wave, shows only the
 * current tab's rows, restacks them with the reset block beneath, and recomputes every label and
 * which buttons can be clicked. Purchases, refunds and skips are handed to the server methods on
 * Loot and FortressPlugin.
 */
using System.Collections.Generic;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace BranoVo;

// Vault keeper's office: trade banked souls for permanent, account-bound fortress investments.
public class KeeperMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it points at the last KeeperMenu to wake.
    /// </summary>
    public static KeeperMenu Instance;
    /// <summary>
    /// Static, so it can be read without a reference; only Open and Close set it.
    /// </summary>
    public static bool IsOpen { get; private set; }

    Canvas _canvas;
    RectTransform _panel;

    /// <summary>
    /// Indexed by upgrade kind 0 to 8, the same index passed to Loot's soul methods, not by
    /// on-screen position.
    /// </summary>
    readonly TextMeshProUGUI[] _upName = new TextMeshProUGUI[9];
    readonly TextMeshProUGUI[] _upCost = new TextMeshProUGUI[9];
    readonly TextMeshProUGUI[] _upEffect = new TextMeshProUGUI[9];
    readonly Button[] _upBtn = new Button[9];
    readonly Image[] _upRow = new Image[9];

    readonly Button[] _tabBtn = new Button[3];      // what kind of thing the rows buy
    readonly TextMeshProUGUI[] _tabText = new TextMeshProUGUI[3];
    /// <summary>
    /// Compared against Loot.SoulCategory(kind) to pick which kinds are drawn; it starts at 0, the
    /// first tab.
    /// </summary>
    int _soulTab;                                   // which tab is showing
    static readonly Color ResetColour = new Color(0.5f, 0.24f, 0.22f);
    TextMeshProUGUI _souls, _best, _now, _hint, _skipText;

    Image _soulIcon;
    Button _skip;
    /// <summary>
    /// Both hold Time.unscaledTime deadlines: when the next periodic refresh is due, and when the
    /// short lockout between purchases ends.
    /// </summary>
    float _nextRefresh, _buyLockUntil;
    float _resetArmedUntil;                         // first press asks, second actually resets
    Button _reset;
    TextMeshProUGUI _resetText, _resetInfo;
    Image _resetLine;

    void Awake() => Instance = this;

    public void Toggle() { if (IsOpen) Close(); else Open(); }

    public void Open()
    {
        // Nothing opens until the HUD font is available.
        if (!Hud.Font) return;
        // The panel is built lazily on first open; if Build left no panel, opening stops here.
        if (!_panel) Build();
        if (!_panel) return;
        // The other menus are closed so only this one is showing.
        if (VaultUI.IsOpen && VaultUI.Instance) VaultUI.Instance.Close();
        if (StallMenu.IsOpen && StallMenu.Instance) StallMenu.Instance.Close();
        if (PieceMenu.IsOpen && PieceMenu.Instance) PieceMenu.Instance.Close();

        IsOpen = true;
        Hud.Canvas("FortressKeeper", 612, ref _canvas).gameObject.SetActive(true);
        PlayerCamera.ToggleMouse(true);
        AutoTest.Count("keeper_opened", 1);
        // Refreshing at once keeps the panel from showing stale values for the first quarter
        // second.
        Refresh();
    }

    public void Close()
    {
        IsOpen = false;
        if (_canvas) _canvas.gameObject.SetActive(false);
        PlayerCamera.ToggleMouse(false);
    }

    void Update()
    {
        if (!IsOpen) return;
        // If something re-locks the cursor while the menu is open, it is released again on every
        // frame.
        if (Cursor.lockState != CursorLockMode.None) PlayerCamera.ToggleMouse(true);
        // Unscaled time keeps the refresh running even when the timescale is zero or slowed.
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.25f;
        Refresh();
    }

    void Build()
    {
        // Buttons need an EventSystem with the Input System UI module. One is created, and kept
        // across scene loads, only when none exists.
        if (!EventSystem.current)
            Object.DontDestroyOnLoad(new GameObject("FortressKeeperEventSystem",
                typeof(EventSystem), typeof(InputSystemUIInputModule)));

        var root = Hud.Canvas("FortressKeeper", 612, ref _canvas).gameObject;
        Object.DontDestroyOnLoad(root);
        // An oversized dim backdrop covers the screen; as a raycast target it swallows clicks
        // meant for anything behind the panel.
        Hud.Box(root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000, 3000),
            new Color(0, 0, 0, 0.40f)).raycastTarget = true;

        _panel = Hud.Box(root.transform, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(840, 980), Hud.PanelSolid, 26).rectTransform;
        var top = new Vector2(0.5f, 1.0f);
        Hud.Label(_panel, L10n.T("keeperTitle"), 34, top, new Vector2(0, -24),
            new Vector2(760, 44), TextAlignmentOptions.Center, null, true).color = Hud.Accent;
        Hud.Box(_panel, top, new Vector2(0, -66), new Vector2(84, 4), Hud.Accent, 2);

        // Souls with the currency icon beside them.
        _souls = Hud.Label(_panel, "", 25, new Vector2(0, 1), new Vector2(54, -92),
            new Vector2(300, 34), TextAlignmentOptions.Left, null, true);
        _soulIcon = Hud.Picture(_panel, "SoulCurrency", new Vector2(0, 1), new Vector2(16, -92),
            new Vector2(30, 30), new Vector2(0, 1));
        _best = Hud.Label(_panel, "", 21, new Vector2(1, 1), new Vector2(-42, -94),
            new Vector2(300, 30), TextAlignmentOptions.Right);
        _best.color = Hud.Muted;
        _now = Hud.Label(_panel, "", 20, top, new Vector2(0, -132),
            new Vector2(760, 28), TextAlignmentOptions.Center);
        _now.color = Hud.Muted;

        Hud.Box(_panel, top, new Vector2(0, -170), new Vector2(760, 2), new Color(1, 1, 1, 0.08f));

        for (var row = 0; row < 3; ++row)
        {
            // A copy of the loop variable, so each tab's click handler keeps its own index.
            var tab = row;
            _tabBtn[row] = Btn(_panel, top, new Vector2((row - 1) * 210, -182),
                new Vector2(190, 38), new Color(0.2f, 0.25f, 0.34f),
                () => { _soulTab = tab; Refresh(); }, out var tabText);
            _tabText[row] = tabText;
            tabText.text = L10n.T(new[] { "soulTabCharacter", "soulTabTowers", "soulTabResources" }[row]);
            tabText.fontSize = 19;
        }


        // All nine rows are created once at the same y of -238. Refresh hides those outside the
        // current tab and restacks the rest 70 units apart.
        for (var i = 0; i < 9; ++i)
        {
            var kind = i;
            var y = -238.0f;

            _upRow[i] = Hud.Box(_panel, new Vector2(0, 1), new Vector2(34, y), new Vector2(772, 60),
                i % 2 == 0 ? new Color(1, 1, 1, 0.035f) : new Color(0, 0, 0, 0.10f), 10);
            _upName[i] = Hud.Label(_panel, "", 22, new Vector2(0, 1), new Vector2(52, y - 7), new Vector2(420, 28),
                TextAlignmentOptions.Left);
            _upEffect[i] = Hud.Label(_panel, "", 15, new Vector2(0, 1), new Vector2(52, y - 33),
                new Vector2(420, 20), TextAlignmentOptions.Left, Hud.Gold);
            _upCost[i] = Hud.Label(_panel, "", 19, new Vector2(1, 1), new Vector2(-224, y - 15),
                new Vector2(190, 30), TextAlignmentOptions.Right); _upCost[i].color = Hud.Muted;
            _upBtn[i] = Btn(_panel, new Vector2(1, 1), new Vector2(-34, y - 7),
                new Vector2(150, 46), new Color(0.26f, 0.42f, 0.78f), () =>
                {
                    // A 0.08 second lockout drops a second click that arrives right after the
                    // first, so a doubled click cannot buy twice.
                    if (Time.unscaledTime < _buyLockUntil) return;
                    _buyLockUntil = Time.unscaledTime + 0.08f;
                    // Only the host's vault is changed; a client gets a banner, and nothing is
                    // bought.
                    if (!InstanceFinder.IsServerStarted)
                    {
                        Hud.Banner(L10n.T("keeperHostOnly"), 2.0f, Hud.Bad);
                        return;
                    }
                    // The panel refreshes only when the server reports that the purchase went
                    // through.
                    if (Loot.Instance && Loot.Instance.ServerBuySoulUpgrade(kind)) Refresh();
                }, out var buyText);
            buyText.text = L10n.T("soulUpBuy");
            buyText.fontSize = 20;
        }

        // Reset sits under the rows the current tab actually has, so it can never fall over a row.
        _resetLine = Hud.Box(_panel, top, Vector2.zero, new Vector2(760, 2), new Color(1, 1, 1, 0.08f));
        _resetInfo = Hud.Label(_panel, "", 18, new Vector2(0, 1), Vector2.zero, new Vector2(480, 28),
            TextAlignmentOptions.Left, Hud.Muted);
        // Placed by every Refresh(); this default just keeps it off the corner if it is never.
        _reset = Btn(_panel, new Vector2(1, 1), Vector2.zero, new Vector2(240, 42),
            ResetColour, () =>
            {
                // The first press, or a press after the three-second window has lapsed, only arms
                // the button; Refresh then turns it red and shows the confirm text.
                if (Time.unscaledTime > _resetArmedUntil)
                {
                    _resetArmedUntil = Time.unscaledTime + 3;
                    Refresh();
                    return;
                }
                // The button is disarmed before resetting, so the next press starts a new two-step
                // confirm.
                _resetArmedUntil = 0f;
                // ServerResetTree returns the number of souls refunded; the banner and sound play
                // only when that number is above zero.
                var back = Loot.Instance ? Loot.Instance.ServerResetTree() : 0;
                if (back > 0)
                {
                    Hud.Banner(L10n.T("soulResetDone", back), 2.5f, Hud.Gold);
                    Fx.Sound("QuestReceived", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, .7f);
                }
                Refresh();
            }, out _resetText);
        _resetText.fontSizeMax = 19;



        // Anchored to the panel's bottom edge, so it stays put while the rows above change with
        // the tab.
        _skip = Btn(_panel, new Vector2(0.5f, 0), new Vector2(0, 118),
            new Vector2(420, 64), new Color(0.26f, 0.42f, 0.78f), () =>
            {
                // The menu closes only when the skip succeeds; otherwise the hint line shows which
                // condition is unmet.
                if (FortressPlugin.Instance && FortressPlugin.Instance.ServerSkipTenWaves()) Close();
            }, out _skipText);
        _hint = Hud.Label(_panel, "", 18, new Vector2(0.5f, 0), new Vector2(0, 66),
            new Vector2(780, 30), TextAlignmentOptions.Center); _hint.color = Hud.Muted;

        Hud.Label(_panel, L10n.T("keeperClose"), 16, new Vector2(0.5f, 0), new Vector2(0, 20),
            new Vector2(720, 24), TextAlignmentOptions.Center, Hud.Muted);
    }

    void Refresh()
    {
        if (!_panel) return;
        // The host reads Loot.Vault and the plugin's wave; a client reads Loot.ClientVault and the
        // Siege view's wave instead.
        var strongholdHere = InstanceFinder.IsServerStarted;
        var vault = Loot.Instance ? (strongholdHere ? Loot.Instance.Vault : Loot.Instance.ClientVault) : null;
        var wave = strongholdHere
            ? (FortressPlugin.Instance ? FortressPlugin.Instance.WaveNow : 0)
            : (Siege.Instance ? Siege.Instance.View.Wave : 0);
        var best = vault?.Best ?? 0;
        var souls = vault?.Souls ?? 0;
        // This is the next multiple of ten strictly above the current wave: wave 23 gives 30, and
        // wave 30 gives 40.
        var upNext = wave / 10 * 10 + 10;
        // This is the best wave rounded down to a multiple of ten: best 137 gives 130, so a skip
        // is allowed while upNext is at most 130.
        var record = best / 10 * 10;
        // Holds FortressPlugin's InBuildTime flag, and is false when there is no plugin instance.
        var inFight = FortressPlugin.Instance != null && FortressPlugin.Instance.InBuildTime;

        // The waves option needs a vault, hosting, build time, a soul and a target wave within your record.
        var canSkip = strongholdHere && inFight && vault != null && best >= 100 && souls >= 1 && upNext <= record;

        _souls.text = L10n.T("keeperSouls", souls);
        _best.text = L10n.T("keeperBest", best);
        _now.text = L10n.T("keeperNow", wave);

        // The kinds in the current tab, in ascending order; a kind's index in this list sets its
        // row position.
        var inTab = new List<int>();
        for (var kind = 0; kind < 9; ++kind)
            if (Loot.SoulCategory(kind) == _soulTab) inTab.Add(kind);

        // Only this tab's options are drawn.
        for (var i = 0; i < 9; ++i)
        {
            var showing = inTab.Contains(i);
            _upRow[i].gameObject.SetActive(showing);
            _upName[i].gameObject.SetActive(showing);
            _upEffect[i].gameObject.SetActive(showing);
            _upCost[i].gameObject.SetActive(showing);
            _upBtn[i].gameObject.SetActive(showing);
            if (!showing) continue;

            // Rows stack downward: the third kind in a tab sits at -238 - 140 = -378.
            var y = -238.0f - 70 * inTab.IndexOf(i);
            _upRow[i].rectTransform.anchoredPosition = new Vector2(34, y);
            _upName[i].rectTransform.anchoredPosition = new Vector2(52, y - 7);
            _upEffect[i].rectTransform.anchoredPosition = new Vector2(52, y - 33);
            _upCost[i].rectTransform.anchoredPosition = new Vector2(-224, y - 15);
            _upBtn[i].GetComponent<RectTransform>().anchoredPosition = new Vector2(-34, y - 7);

            // Without a vault, every upgrade shows level 0 and its starting price.
            var level = vault != null ? Loot.SoulLevel(vault, i) : 0;
            var price = Loot.SoulUpgradeCost(i, level);
            _upName[i].text = L10n.T("soulUp" + new[]
                { "Dmg", "Crit", "Coins", "Scales", "Core", "Discount", "TurretDmg", "Knock", "Health" }[i]);
            _upEffect[i].text = L10n.T("soulNow", Loot.SoulNow(i, level));

            var maxed = level >= Loot.SoulMaxLevel(i);
            _upCost[i].text = maxed ? "Lv" + level + " · MAX" : L10n.T("soulUpLevel", level, price);
            // Buying needs hosting, a vault, enough souls for the next level and a level below the
            // maximum.
            _upBtn[i].interactable = strongholdHere && vault != null && souls >= price && !maxed;
        }

        // Sit just under whichever rows this tab has.
        var resetY = -238.0f - 70 * inTab.Count;
        var canReset = Loot.CanResetTree;
        // The button stays armed for three seconds after the first reset press; each refresh
        // re-reads this, so the button reverts on its own.
        var armed = Time.unscaledTime < _resetArmedUntil;
        var onTree = vault != null ? vault.SoulsSpent : 0;

        _resetLine.rectTransform.anchoredPosition = new Vector2(0, resetY - 12);
        _resetInfo.rectTransform.anchoredPosition = new Vector2(52, resetY - 37);
        _reset.GetComponent<RectTransform>().anchoredPosition = new Vector2(-34, resetY - 30);

        // When Loot disallows a reset, the info line says so instead of showing the souls spent.
        _resetInfo.text = canReset ? L10n.T("soulResetSpent", onTree) : L10n.T("soulResetBetween");
        _resetText.text = armed ? L10n.T("soulResetConfirm", onTree) : L10n.T("soulResetBtn");
        _reset.GetComponent<Image>().color = armed ? Hud.Bad : ResetColour;
        // Resetting needs hosting, a vault, souls already spent and Loot.CanResetTree.
        _reset.interactable = strongholdHere && vault != null && onTree > 0 && canReset;

        // Current tab lit, the rest flat, so it reads as three switches rather than labels.
        for (var t = 0; t < 3; ++t)
        {
            var lit = t == _soulTab;
            _tabBtn[t].GetComponent<Image>().color = lit ? Hud.Accent : new Color(0.2f, 0.25f, 0.34f);
            _tabText[t].color = lit ? Hud.PanelSolid : Hud.Ink;
        }

        _skipText.text = L10n.T("keeperSkipBtn", upNext); _skip.interactable = canSkip;
        // The conditions are checked in a fixed order, and the first one that fails picks the
        // hint. A missing vault shows an empty hint, and when every check passes the line shows
        // the skip cost with the current soul count.
        _hint.text =
            !strongholdHere ? L10n.T("keeperHostOnly") :
            vault == null ? "" :
            best < 100 ? L10n.T("keeperNeed100") :
            upNext > record ? L10n.T("keeperAtRecord", record) :
            souls < 1 ? L10n.T("keeperNoSouls") :
            !inFight ? L10n.T("keeperInFight") : L10n.T("keeperSkipCost", souls);
    }

    /// <summary>
    /// Turns a rounded box into a button. A click plays a sound at the local player, or at the
    /// origin if there is none, and then runs onClick. The auto-sized caption is returned through
    /// label.
    /// </summary>
    static Button Btn(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color c,
        System.Action onClick, out TextMeshProUGUI label)
    {
        var img = Hud.Box(parent, anchor, pos, size, c, 14);
        img.raycastTarget = true;
        var button = img.gameObject.AddComponent<Button>();
        var colors = button.colors;
        // A highlight tint above 1 brightens the button's colour on hover; the disabled tint greys
        // it out and fades it.
        colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
        colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.55f);
        button.colors = colors;
        button.onClick.AddListener(() =>
        {
            Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, .6f);
            onClick();
        });

        label = Hud.Label(img.transform, "", 24, new Vector2(0.5f, 0.5f), Vector2.zero,
            size - new Vector2(12, 6), TextAlignmentOptions.Center, null, true);
        label.enableAutoSizing = true; label.fontSizeMin = 15; label.fontSizeMax = 24;
        return button;
    }
}
