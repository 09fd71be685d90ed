/*
 * Polls the keyboard every frame to open and close a screen-space test panel on the plugin's menu
 * key, and closes it on Escape, or whenever test keys stop being available. The panel is built
 * only once, on its first open. Each button is a Hud box with a Button whose click plays a sound
 * and then runs a delegate; most delegates call FortressPlugin.TestKey, so each button does the
 * same as a keyboard shortcut. While the panel is open, Refresh runs at most every quarter second
 * to relabel the toggle buttons and apply MenuScale. Reward and reset actions go through HostOnly,
 * and the reset needs a second click within three seconds.
 */
using BepInEx;
using FishNet;
using FishNet.Managing;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace BranoVo
{
    public class CheatMenu : MonoBehaviour
    {
        public static CheatMenu Instance;
        public static bool IsOpen { get; private set; }

        private Canvas _canvas;
        private RectTransform _panel;
        private TextMeshProUGUI _godText, _freezeText, _roundText, _scaleText, _resetText;
        private Image _resetBox;
        /// <summary>
        /// Unscaled time before which Update skips Refresh; unscaled time keeps advancing even when
        /// Time.timeScale is zero.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// The reset button is armed while Time.unscaledTime is below this value; zero means
        /// disarmed.
        /// </summary>
        private float _resetArmedUntil;
        /// <summary>
        /// Resting colour of the reset button; Refresh swaps it to Hud.Bad while the button is
        /// armed.
        /// </summary>
        private static readonly Color Danger = new Color(0.45f, 0.17f, 0.16f, 1f);

        private void Awake()
        {
            Instance = this;
        }

        private static FortressPlugin P => FortressPlugin.Instance;

        /// <summary>
        /// True when the plugin has TestKeysOn, or when no server is started here and
        /// Siege.Instance's View reports TestKeys.
        /// </summary>
        private static bool KeysOn => FortressPlugin.Instance != null
            && (FortressPlugin.Instance.TestKeysOn || (!InstanceFinder.IsServerStarted && Siege.Instance && Siege.Instance.View.TestKeys));

        private void Update()
        {
            // An open panel is closed as soon as test keys become unavailable.
            if (!KeysOn) { if (IsOpen) Close(); return; }
            // While chat is being typed, no keys are handled, so the menu key does not fire.
            if (ChatManager.IsTyping) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            // Checked before IsOpen, so the same key both opens and closes; the return skips the
            // refresh because Open already refreshed.
            if (kb[P.MenuKey].wasPressedThisFrame) { Toggle(); return; }
            if (!IsOpen) return;
            // Throttle: a refresh at t=10.0 sets the next one for 10.25, and frames before that do
            // nothing.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        public void Toggle() { if (IsOpen) Close(); else Open(); }

        public void Open()
        {
            // Without a font or the plugin nothing can be built; the second panel check covers a
            // Build that produced no panel.
            if (!Hud.Font || P == null) return;
            if (!_panel) Build();
            if (!_panel) return;
            IsOpen = true;
            // Uses the same canvas name and field as Build, then refreshes at once instead of
            // waiting for the throttle.
            Hud.Canvas("FortressCheat", 620, ref _canvas).gameObject.SetActive(true);
            Refresh();
        }

        public void Close()
        {
            IsOpen = false;
            // Only hides the canvas; the panel stays, so the next Open skips Build.
            if (_canvas) _canvas.gameObject.SetActive(false);
        }

        private void Build()
        {
            // Buttons need an EventSystem to get clicks; if none exists, one with the Input System
            // UI module is created and kept across scene loads.
            if (!EventSystem.current)
            {
                var es = new GameObject("FortressCheatEventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                DontDestroyOnLoad(es);
            }
            var canvasObj = Hud.Canvas("FortressCheat", 620, ref _canvas).gameObject;
            DontDestroyOnLoad(canvasObj);

            var box = Hud.Box(canvasObj.transform, new Vector2(1, 1), new Vector2(-16, -16), new Vector2(600, 1010), Hud.PanelSolid, 18f, "Ui", new Vector2(1, 1));
            box.raycastTarget = true;
            _panel = box.rectTransform;
            Hud.Label(_panel, L10n.T("cheatTitle"), 28f, new Vector2(0.5f, 1), new Vector2(0, -18), new Vector2(560, 36), TextAlignmentOptions.Center, null, true, false)
                .color = Hud.Accent;
            Hud.Box(_panel, new Vector2(0.5f, 1), new Vector2(0, -46), new Vector2(70, 3), Hud.Accent, 1.5f);

            // Two columns at x 16 and 300, with rows 52 apart; row++ appears only on the right
            // column, so each pair shares a row: row 0 is at -84, row 1 at -136.
            float y = -84f;
            int row = 0;

            Wide(16, y - 52f * row, L10n.T("cheatStart"), () => P.TestKey(P.ToggleKey), out _roundText);
            Wide(300, y - 52f * row++, L10n.T("cheatCoins"), () => P.TestKey(Key.F5), out _);
            Wide(16, y - 52f * row, L10n.T("cheatCoinsBig"), () => P.TestKey(Key.F5, shift: true), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatCoinsHuge"), () => P.TestKey(Key.F5, ctrl: true), out _);
            Wide(16, y - 52f * row, L10n.T("cheatGodOn"), () => P.TestKey(Key.F6), out _godText);
            Wide(300, y - 52f * row++, L10n.T("cheatKill"), () => P.TestKey(Key.F7), out _);
            Wide(16, y - 52f * row, L10n.T("cheatHorde50"), () => P.DebugSpawnHorde(50), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatHorde200"), () => P.DebugSpawnHorde(200), out _);
            Wide(16, y - 52f * row, L10n.T("cheatRepair"), () => P.TestKey(Key.F3), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatBoss"), () => P.TestKey(Key.F1), out _);
            Wide(16, y - 52f * row, L10n.T("cheatBossHurt"), () => P.TestKey(Key.F2), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatFreezeOn"), () => P.TestKey(Key.F11, true), out _freezeText);
            Wide(16, y - 52f * row, L10n.T("cheatNextWave"), () => P.TestKey(Key.F8), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatJump5"), () => P.TestKey(Key.F8, true), out _);
            Wide(16, y - 52f * row, L10n.T("cheatTeleport"), () => P.TestKey(Key.F4), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatIntro"), () => P.TestKey(Key.F10), out _);
            Wide(16, y - 52f * row, L10n.T("cheatSouls"), () => HostOnly(() => P.DebugSouls(100)), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatScales"), () => HostOnly(() => P.DebugScales(1000)), out _);
            Wide(16, y - 52f * row, L10n.T("cheatGear"), () => HostOnly(() => P.DebugGear(5)), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatUnlock"), () => HostOnly(P.DebugUnlockAll), out _);
            Wide(16, y - 52f * row, L10n.T("cheatClearGround"), () => P.TestKey(Key.F7, shift: true), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatBreakMove"), () => P.TestKey(Key.F2, shift: true), out _);
            Wide(16, y - 52f * row, L10n.T("cheatTrophies"), () => P.TestKey(Key.F3, shift: true), out _);
            Wide(300, y - 52f * row++, L10n.T("cheatJumpTen"), () => P.TestKey(Key.F8, ctrl: true), out _);
            // After twelve pairs row is 12, so this full-width button sits at -84 - 624 - 10 =
            // -718; row then becomes 13.
            _resetBox = Wide(16, y - 52f * row++ - 10f, L10n.T("cheatResetProgress"), () => HostOnly(ResetProgress), out _resetText, 548);
            _resetBox.color = Danger;

            // With row at 13 this is -84 - 676 - 18 = -778.
            var scales = y - 52f * row - 18f;
            // Each click changes MenuScale by 0.1, and Refresh applies it to the panel at once;
            // nothing here clamps it.
            Wide(16, scales, L10n.T("cheatScaleMinus"), () => { P.MenuScale -= 0.1f; Refresh(); }, out _, 120);
            Wide(444, scales, L10n.T("cheatScalePlus"), () => { P.MenuScale += 0.1f; Refresh(); }, out _, 120);
            // Stays empty until Refresh fills in the percentage.
            _scaleText = Hud.Label(_panel, "", 20f, new Vector2(0, 1), new Vector2(146, scales - 8), new Vector2(144, 30), TextAlignmentOptions.Center, null, false, false);

            Hud.Label(_panel, L10n.T("cheatClose"), 16f, new Vector2(0.5f, 0), new Vector2(0, 14), new Vector2(560, 22), TextAlignmentOptions.Center, null, false, false)
                .color = Hud.Muted;
        }

        private void ResetProgress()
        {
            // A running round blocks the reset and does not arm it.
            if (P.Running) { Hud.Banner(L10n.T("cheatResetRunning"), 2f, Hud.Bad); return; }
            // Two-click confirm.
            if (Time.unscaledTime > _resetArmedUntil)
            {
                // The first click arms the button for three seconds. A click at t=20 arms it until
                // 23: a second click at 21.5 resets, but one at 23.5 just arms it again.
                _resetArmedUntil = Time.unscaledTime + 3f;
                Refresh();
                return;
            }
            // Disarmed before the attempt, so both success and failure leave the button in its
            // normal state.
            _resetArmedUntil = 0f;
            if (P.DebugResetProgress()) { Hud.Banner(L10n.T("cheatResetDone"), 4f, Hud.Gold); }
            else Hud.Banner(L10n.T("cheatResetFailed"), 3f, Hud.Bad);
            Refresh();
        }

        private void HostOnly(System.Action act)
        {
            // Clients get a banner; only a process with a started server runs the action.
            if (!InstanceFinder.IsServerStarted) { Hud.Banner(L10n.T("cheatHostOnly"), 2f, Hud.Bad); return; }
            act();
        }

        private void Refresh()
        {
            if (!_panel || P == null) return;
            if (_roundText) _roundText.text = L10n.T(P.Running ? "cheatStop" : "cheatStart");
            if (_godText) _godText.text = L10n.T(PlayerManager.InGodMode ? "cheatGodOff" : "cheatGodOn");
            if (_freezeText) _freezeText.text = L10n.T(FortressPlugin.Frozen ? "cheatFreezeOff" : "cheatFreezeOn");
            // MenuScale 1.1 shows as 110.
            if (_scaleText) _scaleText.text = L10n.T("cheatScale", Mathf.RoundToInt(P.MenuScale * 100f));
            var armed = Time.unscaledTime < _resetArmedUntil;
            if (_resetText) _resetText.text = L10n.T(armed ? "cheatResetConfirm" : "cheatResetProgress");
            // Arming expires on time alone, so the throttled Refresh returns the label and colour
            // to normal within about a quarter second of expiry.
            if (_resetBox) _resetBox.color = armed ? Hud.Bad : Danger;
            // The panel's scale is applied on every refresh, so changes to MenuScale show up while
            // the panel is open.
            _panel.localScale = Vector3.one * P.MenuScale;
        }

        /// <summary>
        /// Positions a button from the panel's top-left corner and returns its box, so the caller
        /// can recolour it.
        /// </summary>
        private Image Wide(float x, float yy, string text, System.Action act, out TextMeshProUGUI label, float width = 264)
        {
            var box = Hud.Box(_panel, new Vector2(0, 1), new Vector2(x, yy), new Vector2(width, 44), new Color(0.13f, 0.16f, 0.22f), 10f);
            box.raycastTarget = true;
            var btn = box.gameObject.AddComponent<Button>();
            var colors = btn.colors;
            // Tint values above 1 make the button brighter than its base colour on hover.
            colors.highlightedColor = new Color(1.3f, 1.3f, 1.3f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            btn.colors = colors;
            btn.onClick.AddListener(() =>
            {
                // Plays the click at the local player's position, or at the origin when there is
                // no local player.
                Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.5f);
                act();
            });
            label = Hud.Label(box.transform, text, 20f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width - 12, 38), TextAlignmentOptions.Center, null, true, false);
            // Long localized labels shrink down to 12 points instead of overflowing the button.
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f; label.fontSizeMax = 20f;
            return box;
        }
    }
}
