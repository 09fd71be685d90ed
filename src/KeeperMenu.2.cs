/*
 * The keeper panel is built lazily on the first Open, then shown or hidden by toggling its canvas,
 * and refreshed every quarter second of unscaled time while open. Refresh reads the local vault
 * (the server's own, or the client's copy), the current wave, and whether it is build time, and
 * from these sets every label, button state and the hint line. Upgrade and skip clicks go to
 * server-side calls in Loot and FortressPlugin; a client gets only a banner, since its buttons
 * stay disabled. Refresh does nothing until Build has created the panel.
 */
using System;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace BranoVo;

/// The keeper's panel: the souls in the vault, the soul upgrades and the
/// ten-wave skip. Opening it frees the mouse; Esc, or walking away from the
/// lighthouse, closes it.
public class KeeperMenu : MonoBehaviour
{
    public static KeeperMenu Instance;
    public static bool IsOpen { get; private set; }

    private Canvas _canvas;
    private RectTransform _panel;
    /// One row per soul upgrade.
    private readonly TextMeshProUGUI[] _upName = new TextMeshProUGUI[5];
    private readonly TextMeshProUGUI[] _upCost = new TextMeshProUGUI[5];
    /// <summary>
    /// All three arrays are indexed by upgrade kind 0 to 4, matching the five-step loops in Build
    /// and Refresh and the name list in Refresh.
    /// </summary>
    private readonly Button[] _upBtn = new Button[5];
    private TextMeshProUGUI _souls, _best, _now, _hint, _skipText;
    private Button _skip;
    /// <summary>
    /// Compared with unscaled time, so the panel keeps refreshing even when the time scale is zero.
    /// </summary>
    private float _nextRefresh;

    private void Awake() => Instance = this;

    public void Toggle() { if (IsOpen) Close(); else Open(); }

    public void Open() {
        // Without a font nothing can be built, so Open is refused and IsOpen stays false.
        if (!Hud.Font) return;
        if (!_panel) Build();
        // Checked again after Build, so a build that left no panel never marks the menu open.
        if (!_panel) return;
        IsOpen = true;
        Hud.Canvas("FortressKeeper", 612, ref _canvas).gameObject.SetActive(true);
        PlayerCamera.ToggleMouse(true);
        AutoTest.Count("keeper_opened", 1);
        Refresh();
    }

    public void Close() {
        IsOpen = false;
        if (_canvas) _canvas.gameObject.SetActive(false);
        PlayerCamera.ToggleMouse(false);
    }

    private void Update() {
        if (!IsOpen) return;
        // Keyboard.current is null when no keyboard is present, so Esc is only checked when one
        // exists.
        if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame) { Close(); return; }
        // 81 is 9 squared: the panel closes once the local player is more than 9 units from the
        // lighthouse. If the player, its transform or the island is missing, this check is
        // skipped.
        if (Player.LocalPlayer && FortressIsland.Instance && Player.LocalPlayer.Transform &&
            (Player.LocalPlayer.Transform.position - FortressIsland.Instance.LighthousePos).sqrMagnitude > 81f) { Close(); return; }
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.25f;
        Refresh();
    }

    private void Build() {
        // Buttons need an EventSystem to receive clicks; one is created only if none exists and
        // kept across scene loads.
        if (!EventSystem.current) UnityEngine.Object.DontDestroyOnLoad(new GameObject("FortressKeeperEventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)));
        GameObject root = Hud.Canvas("FortressKeeper", 612, ref _canvas).gameObject;
        UnityEngine.Object.DontDestroyOnLoad(root);
        // A large translucent box behind the panel dims the screen, and as a raycast target it
        // stops clicks from reaching UI beneath it.
        Hud.Box(root.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(4000, 3000), new Color(0f, 0f, 0f, .4f)).raycastTarget = true;
        _panel = Hud.Box(root.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(900, 800), Hud.PanelSolid, 24f).rectTransform;
        Vector2 top = new Vector2(.5f, 1f); RectTransform p = _panel;
        Hud.Label(p, L10n.T("keeperTitle"), 34, top, new Vector2(0, -26), new Vector2(760, 44), t: TextAlignmentOptions.Center, bold: true).color = Hud.Accent;
        Hud.Box(p, top, new Vector2(0, -72), new Vector2(80, 4), Hud.Accent, 2f);
        _souls = Hud.Label(p, "", 26, top, new Vector2(-200, -104), new Vector2(360, 36), t: TextAlignmentOptions.Left);
        _best = Hud.Label(p, "", 22, top, new Vector2(190, -108), new Vector2(360, 30), t: TextAlignmentOptions.Right);
        _now = Hud.Label(p, "", 20, top, new Vector2(0, -150), new Vector2(720, 30), t: TextAlignmentOptions.Center); _now.color = Hud.Muted;

        // Soul upgrades: five permanent ladders, each rung bought with souls.
        for (int i = 0; i < 5; i++) {
            // Copied per pass so each click handler keeps its own kind; capturing i would give
            // every handler the final value 5.
            int kind = i;
            // Rows sit 62 units apart from -176, so the fifth row lands at -424.
            float slotY = -176f - 62f * i;
            _upName[i] = Hud.Label(p, "", 22, new Vector2(0, 1), new Vector2(36, slotY), new Vector2(520, 40), t: TextAlignmentOptions.Left);
            _upCost[i] = Hud.Label(p, "", 20, new Vector2(1, 1), new Vector2(-210, slotY - 8), new Vector2(200, 32), t: TextAlignmentOptions.Right);
            _upCost[i].color = Hud.Muted;
            _upBtn[i] = Btn(p, new Vector2(1, 1), new Vector2(-90, slotY), new Vector2(140, 46), new Color(.26f, .42f, .78f),
                () => {
                    if (!InstanceFinder.IsServerStarted) { Hud.Banner(L10n.T("keeperHostOnly"), 2f, Hud.Bad); return; }
                    if (Loot.Instance && Loot.Instance.ServerBuySoulUpgrade(kind)) Refresh();
                }, out var b);
            b.text = L10n.T("soulUpBuy"); b.fontSize = 20;
        }

        // The panel closes only when the server call reports that the skip happened.
        _skip = Btn(p, new Vector2(.5f, 0), new Vector2(0, 128), new Vector2(420, 70), new Color(.26f, .42f, .78f),
            () => { if (FortressPlugin.Instance && FortressPlugin.Instance.ServerSkipTenWaves()) Close(); }, out _skipText);
        _hint = Hud.Label(p, "", 18, new Vector2(.5f, 0), new Vector2(0, 72), new Vector2(820, 30), t: TextAlignmentOptions.Center); _hint.color = Hud.Muted;
        Hud.Label(p, L10n.T("keeperClose"), 16, new Vector2(.5f, 0), new Vector2(0, 22), new Vector2(720, 24), t: TextAlignmentOptions.Center).color = Hud.Muted;
    }

    private void Refresh() {
        if (!_panel) return;
        bool server = InstanceFinder.IsServerStarted;
        VaultData mine = Loot.Instance ? (server ? Loot.Instance.Vault : Loot.Instance.ClientVault) : null;
        int wave = server ? (FortressPlugin.Instance ? FortressPlugin.Instance.WaveNow : 0)
                          : (Siege.Instance ? Siege.Instance.View.Wave : 0);
        int vaultBest = mine != null ? mine.Best : 0;
        int souls = mine != null ? mine.Souls : 0;
        // Next multiple of ten above the wave: wave 23 gives 30, and wave 30 gives 40.
        int nextBoss = (wave / 10 + 1) * 10;
        // Skipping only reaches waves already won: the skip stops at the
        // record, rounded down to a whole ten.
        int banked = vaultBest / 10 * 10;
        bool inBuild = FortressPlugin.Instance != null && FortressPlugin.Instance.InBuildTime;
        // Example: best 137 banks 130; at wave 125 the next boss is 130, which is allowed, but at
        // wave 130 it is 140, beyond the record, so skipping stops.
        bool canSkip = server && inBuild && mine != null && vaultBest >= 100 && souls >= 1 && nextBoss <= banked;
        _souls.text = "<color=#7fd0ff>◆</color> " + L10n.T("keeperSouls", souls);
        _best.text = L10n.T("keeperBest", vaultBest);
        _now.text = L10n.T("keeperNow", wave);
        for (int i = 0; i < 5; i++) {
            int level = mine != null ? Loot.SoulLevel(mine, i) : 0;
            int cost = Loot.SoulUpgradeCost(i, level);
            // The order of these names must match the kind indices used by SoulLevel,
            // SoulUpgradeCost and ServerBuySoulUpgrade.
            _upName[i].text = L10n.T("soulUp" + new[] { "Dmg", "Crit", "Coins", "Scales", "Core" }[i]);
            _upCost[i].text = L10n.T("soulUpLevel", level, cost);
            _upBtn[i].interactable = server && mine != null && souls >= cost;
        }
        _skipText.text = L10n.T("keeperSkipBtn", nextBoss);
        _skip.interactable = canSkip;
        // The hint names the first unmet condition, in the same order as canSkip, and shows the
        // cost text only when every check passes.
        _hint.text = !server ? L10n.T("keeperHostOnly")
            : mine == null ? ""
            : vaultBest < 100 ? L10n.T("keeperNeed100")
            : nextBoss > banked ? L10n.T("keeperAtRecord", banked)
            : souls < 1 ? L10n.T("keeperNoSouls")
            : !inBuild ? L10n.T("keeperInFight")
            : L10n.T("keeperSkipCost", souls);
    }

    /// <summary>
    /// Every button plays a click sound at the local player, or at the origin if there is none,
    /// before running its action.
    /// </summary>
    private static Button Btn(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color c, Action onClick, out TextMeshProUGUI label) {
        Image box = Hud.Box(parent, anchor, pos, size, c, 14f);
        box.raycastTarget = true;
        Button btn = box.gameObject.AddComponent<Button>();
        ColorBlock colors = btn.colors;
        // Tint values above 1 brighten the box on hover; the disabled colour greys it and makes it
        // partly transparent.
        colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
        colors.disabledColor = new Color(.45f, .45f, .45f, .55f);
        btn.colors = colors;
        btn.onClick.AddListener(() => {
            Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.6f, AudioDistance.Medium);
            onClick();
        });
        label = Hud.Label(box.transform, "", 24, new Vector2(.5f, .5f), Vector2.zero, size - new Vector2(12, 6), t: TextAlignmentOptions.Center, bold: true);
        // Auto-sizing between 15 and 24 lets long localized labels fit the button.
        label.enableAutoSizing = true;
        label.fontSizeMin = 15;
        label.fontSizeMax = 24;
        return btn;
    }
}
