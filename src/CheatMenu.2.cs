/*
 * A test panel drawn on its own canvas, driven from Update. Each frame it closes itself if test
 * keys go off, toggles on the plugin's menu key, closes on Escape and refreshes its labels at most
 * four times a second. The panel is built lazily on the first Open and only hidden on Close. Most
 * buttons forward to FortressPlugin.TestKey with a key and two flags. Reward buttons go through
 * HostOnly and call plugin debug methods directly. Refresh rewrites the toggle labels from live
 * state and applies the plugin's MenuScale.
 */
using FishNet;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>The built-in test panel, available while test keys are on. Most controls press the matching plugin test key; the reward buttons work on the host only.</summary>
    public class CheatMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a later instance replaces it.
        /// </summary>
        public static CheatMenu Instance;
        public static bool IsOpen { get; private set; }

        private Canvas _canvas;
        private RectTransform _panel;
        private TMPro.TextMeshProUGUI _godText;
        private TMPro.TextMeshProUGUI _freezeText;
        private TMPro.TextMeshProUGUI _roundText;
        private TMPro.TextMeshProUGUI _scaleText;
        private float _nextRefresh;

        private void Awake() { Instance = this; }

        private static FortressPlugin P { get { return FortressPlugin.Instance; } }
        private static bool KeysOn
        {
            // True when the plugin has test keys on, or, when this machine is not running the
            // server, when the siege view reports test keys.
            get { return P && (P.TestKeysOn || (!InstanceFinder.IsServerStarted && Siege.Instance && Siege.Instance.View.TestKeys)); }
        }

        private void Update()
        {
            // Turning keys off closes an open panel and stops all input handling.
            if (!KeysOn) { if (IsOpen) Close(); return; }
            Keyboard kb = Keyboard.current;
            // Ignores the keyboard while chat has focus, so typed letters do not toggle the menu.
            if (kb == null || ChatManager.IsTyping) return;
            if (kb[P.MenuKey].wasPressedThisFrame) { Toggle(); return; }
            if (!IsOpen) return;
            if (kb.escapeKey.wasPressedThisFrame) { Close(); return; }
            // Runs on unscaled time, so labels keep updating when the game's time scale changes.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        public void Toggle() { if (IsOpen) Close(); else Open(); }

        public void Open()
        {
            // Needs the HUD font and the plugin. The panel is built once and reused on later
            // opens.
            if (!Hud.Font || !P) return;
            if (!_panel) Build();
            if (!_panel) return;
            IsOpen = true;
            // Fetches the same named canvas through the cached field and shows it.
            Hud.Canvas("FortressCheat", 620, ref _canvas).gameObject.SetActive(true);
            Refresh();
        }
        public void Close()
        {
            // Only hides the canvas; the built panel and its buttons stay for the next Open.
            IsOpen = false;
            if (_canvas) _canvas.gameObject.SetActive(false);
        }

        private void Build()
        {
            // Buttons need an EventSystem to receive clicks. If the scene has none, one with the
            // Input System UI module is created and kept across scene loads.
            if (!EventSystem.current)
            {
                GameObject es = new GameObject("FortressCheatEventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                DontDestroyOnLoad(es);
            }
            GameObject go = Hud.Canvas("FortressCheat", 620, ref _canvas).gameObject;
            DontDestroyOnLoad(go);
            Image panel = Hud.Box(go.transform, new Vector2(1f, 1f), new Vector2(-16f, -16f), new Vector2(600f, 780f), Hud.PanelSolid, 18f, "Ui", new Vector2(1f, 1f));
            // Lets the panel catch pointer events.
            panel.raycastTarget = true;
            _panel = panel.rectTransform;
            Hud.Label(_panel, L10n.T("cheatTitle"), 28f, new Vector2(0.5f, 1f), new Vector2(0f, -18f),
                new Vector2(560f, 36f), TMPro.TextAlignmentOptions.Center, null, true).color = Hud.Accent;
            Hud.Box(_panel, new Vector2(0.5f, 1f), new Vector2(0f, -46f), new Vector2(70f, 3f), Hud.Accent, 1.5f, "Ui");

            // Two columns at x 16 and 300, with rows 52 px apart. row++ runs only on the
            // right-hand button, so each pair shares a row. The ten rows end at sy = −84 − 520 − 8
            // = −612.
            const float x1 = 16f, x2 = 300f, rowH = 52f;
            float top = -84f; int row = 0;
            // The three toggle buttons keep their labels so Refresh can rename them.
            ael(x1, top - rowH * row, L10n.T("cheatStart"), () => P.TestKey(P.ToggleKey, false, false), out _roundText);
            ael(x2, top - rowH * row++, L10n.T("cheatCoins"), () => P.TestKey(Key.F5, false, false), out _);
            ael(x1, top - rowH * row, L10n.T("cheatGodOn"), () => P.TestKey(Key.F6, false, false), out _godText);
            ael(x2, top - rowH * row++, L10n.T("cheatKill"), () => P.TestKey(Key.F7, false, false), out _);
            ael(x1, top - rowH * row, L10n.T("cheatRepair"), () => P.TestKey(Key.F3, false, false), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatBoss"), () => P.TestKey(Key.F1, false, false), out _);
            ael(x1, top - rowH * row, L10n.T("cheatBossHurt"), () => P.TestKey(Key.F2, false, false), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatFreezeOn"), () => P.TestKey(Key.F11, false, false), out _freezeText);
            ael(x1, top - rowH * row, L10n.T("cheatNextWave"), () => P.TestKey(Key.F8, false, false), out _);
            // Several buttons reuse one key with different flag combinations passed to TestKey.
            ael(x2, top - rowH * row++, L10n.T("cheatJump5"), () => P.TestKey(Key.F8, true, false), out _);
            ael(x1, top - rowH * row, L10n.T("cheatTeleport"), () => P.TestKey(Key.F4, false, false), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatIntro"), () => P.TestKey(Key.F10, false, false), out _);
            // Reward buttons call the plugin directly instead of a test key, so they go through
            // HostOnly.
            ael(x1, top - rowH * row, L10n.T("cheatSouls"), () => HostOnly(() => P.DebugSouls(100)), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatScales"), () => HostOnly(() => P.DebugScales(1000)), out _);
            ael(x1, top - rowH * row, L10n.T("cheatGear"), () => HostOnly(() => P.DebugGear(5)), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatUnlock"), () => HostOnly(() => P.DebugUnlockAll()), out _);
            ael(x1, top - rowH * row, L10n.T("cheatClearGround"), () => P.TestKey(Key.F7, true, false), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatBreakMove"), () => P.TestKey(Key.F2, true, false), out _);
            ael(x1, top - rowH * row, L10n.T("cheatTrophies"), () => P.TestKey(Key.F3, true, false), out _);
            ael(x2, top - rowH * row++, L10n.T("cheatJumpTen"), () => P.TestKey(Key.F8, false, true), out _);

            // Size slider
            float sy = top - rowH * row - 8f;
            // Steps MenuScale by 0.1 and refreshes at once rather than waiting for the throttled
            // update.
            ael(x1, sy, L10n.T("cheatScaleMinus"), () => { P.MenuScale -= 0.1f; Refresh(); }, out _, 120f);
            ael(x2 + 144f, sy, L10n.T("cheatScalePlus"), () => { P.MenuScale += 0.1f; Refresh(); }, out _, 120f);
            _scaleText = Hud.Label(_panel, "", 20f, new Vector2(0f, 1f), new Vector2(146f, sy - 8f),
                new Vector2(144f, 30f), TMPro.TextAlignmentOptions.Center, null, false);

            Hud.Label(_panel, L10n.T("cheatClose"), 16f, new Vector2(0.5f, 0f), new Vector2(0f, 14f),
                new Vector2(560f, 22f), TMPro.TextAlignmentOptions.Center, null, false).color = Hud.Muted;
        }

        private void HostOnly(System.Action act)
        {
            // When this machine is not running the server, shows a two-second banner and runs
            // nothing.
            if (!InstanceFinder.IsServerStarted)
            {
                Hud.Banner(L10n.T("cheatHostOnly"), 2f, Hud.Bad);
                return;
            }
            act();
        }

        private void Refresh()
        {
            if (!_panel || !P) return;
            // Toggle labels name the action a press will take: stop while running, god mode off
            // while in god mode, unfreeze while frozen.
            if (_roundText) _roundText.text = L10n.T(P.Running ? "cheatStop" : "cheatStart");
            if (_godText) _godText.text = L10n.T(PlayerManager.InGodMode ? "cheatGodOff" : "cheatGodOn");
            if (_freezeText) _freezeText.text = L10n.T(FortressPlugin.Frozen ? "cheatFreezeOff" : "cheatFreezeOn");
            // Scale shown as a percent: 1.1 becomes 110.
            if (_scaleText) _scaleText.text = L10n.T("cheatScale", Mathf.RoundToInt(P.MenuScale * 100f));
            // Scale applies to the whole panel.
            _panel.localScale = Vector3.one * P.MenuScale;
        }

        /// <summary>One menu button: a click sound and a plugin action behind it.</summary>
        private void ael(float x, float yy, string text, System.Action act, out TMPro.TextMeshProUGUI label, float width = 264f)
        {
            Image bg = Hud.Box(_panel, new Vector2(0f, 1f), new Vector2(x, yy), new Vector2(width, 44f), new Color(0.13f, 0.16f, 0.22f, 1f), 10f, "Ui");
            bg.raycastTarget = true;
            Button btn = bg.gameObject.AddComponent<Button>();
            ColorBlock c = btn.colors;
            // The tint multiplies the button graphic's color, so 1.3 brightens on hover and 0.8
            // darkens on press.
            c.highlightedColor = new Color(1.3f, 1.3f, 1.3f);
            c.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            btn.colors = c;
            // The click sound plays at the local player, or at the world origin when there is
            // none, before the action runs.
            btn.onClick.AddListener(() => { Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.5f, AudioDistance.Near); act(); });
            label = Hud.Label(bg.transform, text, 20f, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(width - 12f, 38f), TMPro.TextAlignmentOptions.Center, null, true);
            // Auto-sizing between 12 and 20 pt lets longer translations fit in the button width
            // minus 12 px.
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = 20f;
        }
    }
}
