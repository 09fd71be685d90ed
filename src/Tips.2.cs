/*
 * Shows one-time tip cards, pins distance labels over island landmarks, and runs a tabbed help
 * screen. Each frame, Update handles the reset flag and the help key, then checks the ordered tip
 * rules every half second while no card is up. The first unseen rule that holds is shown, and its
 * id is saved so it never fires again. AnimateCard fades and slides the current card, and
 * DrawMarkers places or hides each world label. The help panel is built lazily on first open, and
 * it is rebuilt when item pictures become ready while the panel is closed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    // One short card the first time each situation comes up, remembered in a
    // file so it is never shown twice. The help key opens the field guide pages.
    public class Tips : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake so HelpShown and other code can reach the live component; the newest
        /// instance replaces any earlier one.
        /// </summary>
        public static Tips Instance;

        public const Key HelpKey = Key.I;

        /// <summary>
        /// Show gates whether tips are checked at all. Reset is a one-shot trigger that Update
        /// turns back off, and both may be null until bound.
        /// </summary>
        public static ConfigEntry<bool> Show, Reset;

        /// <summary>
        /// Ids of tips already shown, loaded from and saved to SeenFile so they persist between
        /// sessions.
        /// </summary>
        readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>
        /// One tip id per line in the BepInEx config folder.
        /// </summary>
        string SeenFile => System.IO.Path.Combine(Paths.ConfigPath, "jalmenex.tortenex.fortress.tips.txt");

        /// <summary>
        /// Checked in list order, so an earlier rule wins when several hold in the same check.
        /// </summary>
        List<(string id, System.Func<bool> on)> _rules;
        float _nextCheck;

        UnityEngine.UI.Image _card;
        TextMeshProUGUI _cardTitle, _cardBody, _cardFoot;
        CanvasGroup _cardGroup;
        /// <summary>
        /// _cardStart drives the fade-in and slide, and _cardUntil ends the card and also blocks
        /// new tips until it passes.
        /// </summary>
        float _cardStart, _cardUntil;

        void Awake()
        {
            // Errors while reading are swallowed, so an unreadable file just leaves some or all
            // tips unseen.
            Instance = this;
            try
            {
                if (System.IO.File.Exists(SeenFile))
                    foreach (string line in System.IO.File.ReadAllLines(SeenFile)) _seen.Add(line.Trim());
            }
            catch (System.Exception) { }
            // "island" holds on the island outside the siege view, and "start" holds on the island
            // inside it, so the two never fire in the same check.
            _rules = new List<(string, System.Func<bool>)>
            {
                ("island", () => AtTown() && !Playing()),
                ("start", () => Playing() && AtTown()),
                ("build", () => BuildSystem.Building),
                ("net", () => Playing() && Enemies.Instance.ClientCorpseNear(Here(), 25f)),
                ("netFull", () => Playing() && FortressNet.Instance.ClientNetFull),
                ("loot", () => Loot.Instance.ClientHasDrops),
                ("chest", () => Loot.Instance.ClientChestPos.HasValue),
                ("scales", () => Loot.Instance.ClientHasScales),
                ("vault", () => FortressIsland.Instance && FortressIsland.Instance.ResultsShowing),
                ("active", () => Playing() && Actives.Instance.ClientHasActive),
                ("weapon", () => Playing() && Weapons.Instance.ClientHasWeapon),
                ("upkeep", () => Playing() && BuildSystem.AimingAtPiece),
                ("team", () => Playing() && Construction.Instance.ClientOthersBuilding),
            };
            // Every foe that arrives nearby gets a card, once each.
            foreach (EnemyKind kind in new[]
                {
                    EnemyKind.Spitter, EnemyKind.Bomber, EnemyKind.Tank, EnemyKind.Thief, EnemyKind.Shield,
                    EnemyKind.Digger, EnemyKind.Healer, EnemyKind.Splitter, EnemyKind.Warden, EnemyKind.Urchin,
                    EnemyKind.Angler, EnemyKind.Steed, EnemyKind.Stonefish, EnemyKind.Skyfish, EnemyKind.Kraken,
                    EnemyKind.Voxel, EnemyKind.Koi, EnemyKind.Eye,
                })
            {
                // Each rule keeps its own kind, so every closure tests the foe it was made for.
                EnemyKind k = kind;
                // Ids are "foe" plus the kind's name, which keeps each foe's card separate in the
                // seen set.
                _rules.Add(("foe" + k, () => Playing() && Enemies.Instance.ClientKindsNear(Here(), 40f).Contains(k)));
            }
        }

        void MarkSeen(string id)
        {
            // HashSet.Add returns false for an id already present, so repeat calls never rewrite
            // the file.
            if (!_seen.Add(id)) return;
            // The whole set is rewritten each time. If the write fails, the id still counts as
            // seen for this session.
            try { System.IO.File.WriteAllLines(SeenFile, _seen); }
            catch (System.Exception) { }
        }

        void Update()
        {
            // Turning Reset on forgets every tip, in memory and on disk. It is switched back off
            // at once so this runs a single time.
            if (Reset != null && Reset.Value)
            {
                Reset.Value = false;
                _seen.Clear();
                try { System.IO.File.Delete(SeenFile); }
                catch (System.Exception) { }
            }

            // Toggle, not held.
            Keyboard kb = Keyboard.current;
            // HelpOpen is checked first, so an open help screen can still be closed while a modal
            // or the pause menu is up. Opening needs neither of them, and typing in chat never
            // toggles it.
            if (kb != null && kb[UnityEngine.InputSystem.Key.I].wasPressedThisFrame && !ChatManager.IsTyping
                && (HelpOpen || (!Hud.ModalOpen && !PauseManager.IsPaused)))
                ToggleHelp();
            // Another menu taking over forces the help closed.
            if (HelpOpen && Hud.MenuOpen) CloseHelp();

            // The scan runs at most twice a second, and only while no card is on screen, no modal
            // is open and the font is loaded. _nextCheck advances only when all of these pass, so
            // a blocked scan is retried the next frame.
            if (Time.time >= _nextCheck && Show != null && Show.Value && Player.LocalPlayer != null
                && !Hud.ModalOpen && Time.time > _cardUntil && Hud.Font)
            {
                // For example, a scan at 10.0 s that passes its gate means the next can run no
                // earlier than 10.5 s.
                _nextCheck = Time.time + 0.5f;
                foreach (var rule in _rules)
                {
                    if (_seen.Contains(rule.id)) continue;
                    bool on;
                    // A rule that throws counts as false, so a missing subsystem only silences
                    // that one tip.
                    try { on = rule.on(); } catch (System.Exception) { on = false; }
                    if (!on) continue;
                    ShowCard(rule.id);
                    // Only one card is shown per scan. The new card's _cardUntil then blocks
                    // further scans until it ends.
                    break;
                }
            }
            AnimateCard();
            DrawMarkers();
        }

        public void ShowCard(string id)
        {
            // The tip is marked seen before any UI is built, so a failure below cannot make it
            // repeat.
            MarkSeen(id);
            // The card is built once and reused. Its first child is the accent stripe, which the
            // resize below depends on.
            if (!_card)
            {
                _card = Hud.Box(Hud.Root, new Vector2(0, 0.6f), new Vector2(22, 0), new Vector2(470, 160),
                    Hud.Panel, 16, "Ui", new Vector2(0, 0.5f));
                _cardGroup = _card.gameObject.AddComponent<CanvasGroup>();
                // The card never blocks mouse clicks meant for anything beneath it.
                _cardGroup.blocksRaycasts = false;
                Hud.Box(_card.transform, new Vector2(0, 0.5f), new Vector2(0, 0), new Vector2(6, 120),
                    Hud.Accent, 3, "Ui", new Vector2(0, 0.5f));
                _cardTitle = Hud.Label(_card.transform, "", 24, new Vector2(0, 1), new Vector2(22, -12),
                    new Vector2(430, 32), TextAlignmentOptions.TopLeft, Hud.Accent, true, false, new Vector2(0, 1));
                _cardBody = Hud.Label(_card.transform, "", 20, new Vector2(0, 1), new Vector2(22, -48),
                    new Vector2(430, 120), TextAlignmentOptions.TopLeft, null, false, false, new Vector2(0, 1));
                _cardFoot = Hud.Label(_card.transform, "", 16, new Vector2(0, 0), new Vector2(22, 10),
                    new Vector2(430, 24), TextAlignmentOptions.BottomLeft, Hud.Muted, false, false, new Vector2(0, 0));
            }
            _cardTitle.text = L10n.T("tip_" + id + "_t");
            string body = Hud.Keys(L10n.T("tip_" + id));
            _cardBody.text = body;
            _cardFoot.text = Hud.Keys(L10n.T("tipFoot"));
            // The card grows with its text.
            float bodyH = _cardBody.GetPreferredValues(body, 430, 0).y;
            // Height is the body height plus 96 for the title and footer. The stripe at child 0 is
            // 26 shorter, so it stays inside the card.
            _card.rectTransform.sizeDelta = new Vector2(470, bodyH + 96);
            _card.transform.GetChild(0).GetComponent<Image>().rectTransform.sizeDelta = new Vector2(6, bodyH + 70);
            _cardStart = Time.time;
            // Time on screen is 6 s plus one second per 14 body characters, held between 7 and 14
            // s. A 42-character body gives 9 s, and 140 characters gives 16 s, clamped to 14 s.
            _cardUntil = Time.time + Mathf.Clamp(6f + body.Length / 14f, 7f, 14f);
            // Falls back to the world origin when there is no local player.
            Fx.Sound("QuestReceived", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.35f);
            AutoTest.Count("tip_" + id);
        }

        void AnimateCard()
        {
            if (!_card) return;
            float t = Time.time;
            // Hidden during modals and while the help is open. Its timer keeps running, so a card
            // can expire while hidden.
            bool show = t < _cardUntil && !Hud.ModalOpen && !HelpOpen;
            _card.gameObject.SetActive(show);
            if (!show) return;
            // Fades in over 0.25 s and out over the last 0.5 s. Alpha is the smaller of the two.
            float fadeIn = Mathf.Clamp01((t - _cardStart) / 0.25f);
            float fadeOut = Mathf.Clamp01((_cardUntil - t) / 0.5f);
            _cardGroup.alpha = Mathf.Min(fadeIn, fadeOut);
            // Slides in from x = -8 at the start to x = 22 once fully faded in.
            _card.rectTransform.anchoredPosition = new Vector2(22 - 30 * (1 - fadeIn), 0);
        }

        // --- World markers --------------------------------------------------
        // Labels pinned over world positions on the island, created once per id
        // and reused.
        readonly Dictionary<string, (RectTransform rt, Image bg, TextMeshProUGUI label)> _markers =
            new Dictionary<string, (RectTransform, Image, TextMeshProUGUI)>();

        /// <summary>
        /// Called every frame. Markers are shown only while the local player is within 76 of the
        /// island and the camera and font exist.
        /// </summary>
        void DrawMarkers()
        {
            FortressIsland isl = FortressIsland.Instance;
            Camera cam = GameInfo.CurCamera;
            // isl, cam and the player are checked before use, so Marker only touches cam when this
            // is true.
            bool onIsland = isl && isl.Exists && cam && Hud.Font && Player.LocalPlayer && Player.LocalPlayer.Transform
                && isl.OnIsland(Player.LocalPlayer.Transform.position, 76f);
            bool siege = Siege.Instance && Siege.Instance.ViewActive;
            bool netFull = FortressNet.Instance && FortressNet.Instance.ClientNetFull;
            // The crate pulses whenever the net is full.
            Marker("crate", onIsland, isl ? isl.MarketPos + Vector3.up * 3.3f : Vector3.zero,
                L10n.T("markCrate"), pulse: netFull, cam: cam);
            // The vault pulses except while the siege view is up.
            Marker("vault", onIsland, isl ? isl.VaultPos + Vector3.up * 3.2f : Vector3.zero,
                L10n.T("markVault"), pulse: !siege, cam: cam);
            // The smithy label never pulses.
            Marker("smithy", onIsland, isl ? isl.SmithyPos + Vector3.up * 4.6f : Vector3.zero,
                L10n.T("markSmithy"), pulse: false, cam: cam);
            // The beacon is marked only outside the siege.
            Marker("circle", onIsland && !siege, isl ? isl.LighthousePos + new Vector3(0, 2.9f, -1.2f) : Vector3.zero,
                L10n.T("markCircle"), pulse: true, cam: cam);
            // A missing Loot instance counts as no chest.
            Vector3? chest = Loot.Instance ? Loot.Instance.ClientChestPos : null;
            // With no chest the position is a dummy, but show is false so it is never projected.
            Marker("chest", onIsland && chest.HasValue, (chest ?? Vector3.zero) + Vector3.up * 1.6f,
                L10n.T("markChest"), pulse: true, cam: cam);
            // Up to four death marks from Fx.DeathMarks.
            for (int i = 0; i < 4; i++)
            {
                bool any = i < Fx.DeathMarks.Count;
                // Unused slots get a default tuple. Their marker stays hidden, and any label built
                // earlier is deactivated.
                var dm = any ? Fx.DeathMarks[i] : default;
                Marker("death" + i, onIsland && any, dm.Item1 + Vector3.up * 1.4f,
                    L10n.T("markDeath", dm.Item3), pulse: true, cam: cam);
            }
        }

        // --- Help screen ----------------------------------------------------
        GameObject _help;
        /// <summary>
        /// Indexed in tab order. Entries are cleared and re-added whenever the panel is rebuilt.
        /// </summary>
        readonly List<(Image tab, TextMeshProUGUI label, GameObject page)> _tabs =
            new List<(Image, TextMeshProUGUI, GameObject)>();
        /// <summary>
        /// Ensures the ItemIcons.Ready handler is added only once, however often the panel is
        /// rebuilt.
        /// </summary>
        bool _iconsHooked;

        /// <summary>
        /// Creates the label on first visible use and only hides it afterward. Labels are never
        /// destroyed and stay keyed by id.
        /// </summary>
        void Marker(string id, bool show, Vector3 world, string text, bool pulse, Camera cam)
        {
            // A missing id leaves m as the default tuple, whose null rt reads as false below.
            _markers.TryGetValue(id, out var m);
            float dist = show ? Vector3.Distance(cam.transform.position, world) : 0;
            Vector3 s = show ? cam.WorldToScreenPoint(world) : Vector3.zero;
            // Visible only when the point is between 5 and 90 from the camera, in front of it (z >
            // 0) and strictly inside the screen bounds.
            show = show && dist > 5 && dist < 90 && s.z > 0 && s.x > 0 && s.x < Screen.width
                && s.y > 0 && s.y < Screen.height;
            if (!show)
            {
                if (m.rt) m.rt.gameObject.SetActive(false);
                return;
            }
            if (!m.rt)
            {
                Image bg = Hud.Box(Hud.Root, Vector2.zero, Vector2.zero, new Vector2(200, 36),
                    Hud.Panel, 18, "Ui", new Vector2(0.5f, 0));
                TextMeshProUGUI label = Hud.Label(bg.transform, "", 19, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(600, 36), TextAlignmentOptions.Center, null, true, false);
                m = (bg.rectTransform, bg, label);
                _markers[id] = m;
            }
            m.rt.gameObject.SetActive(true);
            // Anchoring both corners at the normalized screen point pins the label there. The
            // pivot set at creation puts its bottom edge on the point.
            m.rt.anchorMin = m.rt.anchorMax = new Vector2(s.x / Screen.width, s.y / Screen.height);
            m.rt.anchoredPosition = Vector2.zero;
            // The text includes the distance rounded to whole metres, so it changes as the camera
            // moves.
            string full = $"{text}  <color={Hud.Hex(Hud.Muted)}><size=85%>{Mathf.RoundToInt(dist)}m</size></color>";
            // Text and size are only reset when the string changes, which skips a re-layout on
            // frames where nothing moved.
            if (m.label.text != full)
            {
                m.label.text = full;
                // Width is the text's preferred width plus 34 of padding, and height stays 36.
                m.rt.sizeDelta = new Vector2(m.label.GetPreferredValues(full).x + 34, 36);
            }
            // Pulse strength swings from 0 to 1 about every 1.26 s (2π/5). Non-pulsing labels stay
            // at 0.
            float p = pulse ? 0.5f + 0.5f * Mathf.Sin(Time.time * 5f) : 0;
            // At full pulse the background becomes a warm translucent tint.
            m.bg.color = Color.Lerp(Hud.Panel, new Color(0.55f, 0.36f, 0.08f, 0.85f), p);
            // Nearer labels are larger: 22 / distance, held between 0.75 and 1.1. At 10 m that
            // gives 2.2, clamped to 1.1. At 25 m it is 0.88, and at 40 m it is 0.55, clamped to
            // 0.75. Pulsing adds up to 6%.
            m.rt.localScale = Vector3.one * (1 + 0.06f * p)
                * Mathf.Clamp(22f / Mathf.Max(1f, dist), 0.75f, 1.1f);
        }

        // --- Help -----------------------------------------------------------

        const float HelpW = 1440, HelpH = 880, Top = 136, Bottom = 58;
        /// <summary>
        /// These must match the order of the pages array in BuildHelp.
        /// </summary>
        const int WeaponsTab = 3, SettingsTab = 4;

        /// <summary>
        /// False before the panel is built and after it is destroyed.
        /// </summary>
        public bool HelpOpen => _help && _help.activeSelf;
        /// <summary>
        /// Safe to read even when no Tips instance exists yet.
        /// </summary>
        public static bool HelpShown => Instance && Instance.HelpOpen;

        // Repaints each settings pill whenever the settings page is shown.
        readonly List<System.Action> _settingsShown = new List<System.Action>();

        /// <summary>
        /// Each entry holds a picture id, a title key and a body key that goes through Hud.Keys.
        /// </summary>
        static readonly (string id, string title, string keys)[] PlayCards = new[]
        {
            ("HelpPearl", "helpPearlT", "helpPearl"),
            ("HelpLighthouse", "helpStartT", "helpStart"),
            ("HelpRevive", "helpReviveT", "helpRevive"),
            ("PieceGun", "helpBuildT", "helpBuild"),
            ("GearBigNet", "helpNetT", "helpNet"),
            ("HelpLoot", "helpLootT", "helpLoot"),
        };

        static readonly (string id, string title, string keys)[] VillageCards = new[]
        {
            ("HelpStall", "helpStallT", "helpStall"),
            ("StallHelper", "helpHelperT", "helpHelper"),
            ("HelpSmithy", "helpSmithyT", "helpSmithy"),
            ("HelpVault", "helpVaultT", "helpVault"),
            ("GearWarChest", "helpChestT", "helpChest"),
            ("HelpLadder", "helpLadderT", "helpLadder"),
        };

        /// <summary>
        /// The foe page draws one card per kind here, then one extra boss card.
        /// </summary>
        static readonly EnemyKind[] Foes =
        {
            EnemyKind.Charger, EnemyKind.Tank, EnemyKind.Spitter, EnemyKind.Bomber, EnemyKind.Thief,
            EnemyKind.Shield, EnemyKind.Digger, EnemyKind.Healer, EnemyKind.Splitter,
        };

        public void ToggleHelp()
        {
            if (HelpOpen) CloseHelp();
            else OpenHelp();
        }

        public void OpenHelp()
        {
            // If the font is not ready, nothing is built and the help stays closed.
            if (!BuildHelp()) return;
            // Moving the panel to the last sibling draws it over everything else under the same
            // parent.
            _help.transform.SetAsLastSibling();
            _help.SetActive(true);
            Hud.HideBanner();
            // Free the mouse for the tabs.
            PlayerCamera.ToggleMouse(true);
            AutoTest.Count("help_opened");
        }

        public void CloseHelp()
        {
            // The mouse is only handed back if the help was actually open.
            if (!HelpOpen) return;
            _help.SetActive(false);
            PlayerCamera.ToggleMouse(false);
        }

        // Opens the help straight on the weapons page.
        public void DebugWeaponsPage()
        {
            // Opens first if needed. The count check guards against a panel that failed to build.
            if (!HelpOpen) OpenHelp();
            if (_tabs.Count > WeaponsTab) ShowPage(WeaponsTab);
        }

        bool BuildHelp()
        {
            // Built only once. It is dropped and rebuilt only through the Ready handler below.
            if (_help) return true;
            if (!Hud.Font) return false;
            // Pictures that become ready after the panel was built would be
            // missing, so a closed panel is dropped and rebuilt on the next open.
            if (!_iconsHooked)
            {
                _iconsHooked = true;
                ItemIcons.Ready += () =>
                {
                    // A panel that is open when pictures arrive is kept, so it is only refreshed
                    // on a later rebuild.
                    if (_help && !_help.activeSelf) { Destroy(_help); _help = null; }
                };
            }
            Image panel = Hud.Box(Hud.Root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(HelpW, HelpH),
                Hud.PanelSolid, 26, "Ui");
            _help = panel.gameObject;
            _help.name = "FortressHelp";
            Transform p = panel.transform;
            Hud.Label(p, L10n.T("helpTitle"), 36, new Vector2(0.5f, 1), new Vector2(0, -18),
                new Vector2(HelpW - 240, 46), TextAlignmentOptions.Center, null, true, false);
            // --- Tabs: play, village, foes, weapons and settings, one page each. ---
            RectTransform play = Page(p);
            // 626 leaves room for the key hint label below the cards on this page.
            Cards(play, PlayCards, 626);
            Hud.Label(play, Hud.Keys(L10n.T("helpKeys")), 22, new Vector2(0.5f, 0), new Vector2(0, 66),
                new Vector2(HelpW - 80, 40), TextAlignmentOptions.Center, Hud.Muted, false, false);
            RectTransform village = Page(p);
            // The village cards use the full height between the tab row and the footer: 880 - 136
            // - 58 = 686.
            Cards(village, VillageCards, HelpH - Top - Bottom);
            RectTransform foes = Page(p);
            FoePage(foes);
            RectTransform weps = Page(p);
            WeaponPage(weps);
            RectTransform settings = Page(p);
            SettingsPage(settings);
            // A rebuild after the panel was dropped would otherwise keep the old, destroyed tabs.
            _tabs.Clear();
            RectTransform[] pages = { play, village, foes, weps, settings };
            string[] names = { L10n.T("helpTabPlay"), L10n.T("helpTabVillage"), L10n.T("helpTabFoes"),
                L10n.T("helpTabWeapons"), L10n.T("helpTabSettings") };
            // Tab indices start at 0 after the clear, so tab i opens page i.
            for (int i = 0; i < pages.Length; i++) Tab(p, i, pages.Length, names[i], pages[i].gameObject);
            ShowPage(0);
            Hud.Label(p, Hud.Keys(L10n.T("helpClose")) + "\u3000·\u3000" + VersionCheck.Build, 18,
                new Vector2(0.5f, 0), new Vector2(0, 16), new Vector2(HelpW - 240, 28),
                TextAlignmentOptions.Center, Hud.Muted, false, false);
            // Built hidden; OpenHelp shows it.
            _help.SetActive(false);
            return true;
        }

        /// <summary>
        /// An empty page that stretches to fill the panel, so child layouts can use the panel's
        /// size.
        /// </summary>
        static RectTransform Page(Transform p)
        {
            RectTransform rt = new GameObject("Page", typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(p, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        void Tab(Transform p, int i, int n, string text, GameObject page)
        {
            const float w = 210, gap = 14;
            // Tabs are centered on the panel. With five tabs 224 apart, their centers run from
            // -448 to +448.
            Image tab = Hud.Box(p, new Vector2(0.5f, 1), new Vector2((i - (n - 1) / 2f) * (w + gap), -74),
                new Vector2(w, 46), Hud.Raised, 23, "Ui", new Vector2(0.5f, 1));
            tab.gameObject.name = "Tab" + i;
            tab.raycastTarget = true;
            // Read before the Add, so each button opens its own entry's page.
            int idx = _tabs.Count;
            tab.gameObject.AddComponent<Button>().onClick.AddListener(() => ShowPage(idx));
            TextMeshProUGUI label = Hud.Label(tab.transform, text, 23, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(w - 8, 42), TextAlignmentOptions.Center, null, true, false);
            _tabs.Add((tab, label, page));
        }

        void ShowPage(int index)
        {
            // Exactly one page is active at a time. The active tab is drawn in the accent colour
            // with dark text.
            for (int i = 0; i < _tabs.Count; i++)
            {
                bool on = i == index;
                _tabs[i].page.SetActive(on);
                _tabs[i].tab.color = on ? Hud.Accent : Hud.Raised;
                _tabs[i].label.color = on ? Hud.PanelSolid : Hud.Ink;
            }
            if (index == WeaponsTab) AutoTest.Count("help_weapons");
            // Repaints every pill so settings changed elsewhere show correctly.
            if (index == SettingsTab) foreach (System.Action a in _settingsShown) a();
        }

        // One row per ClientSettings setting: its name, the description beneath
        // it, and an on/off pill that flips the setting.
        void SettingsPage(RectTransform page)
        {
            // Paint callbacks from an earlier build would point at destroyed pills.
            _settingsShown.Clear();
            const float top = Top, rowH = 120;
            // Rows stack 120 apart from the top of the page, and each row card is 104 tall.
            for (int i = 0; i < ClientSettings.Rows.Count; i++)
            {
                ClientSettings.Row row = ClientSettings.Rows[i];
                Transform card = Hud.Box(page, new Vector2(0.5f, 1), new Vector2(0, -top - i * rowH),
                    new Vector2(980, rowH - 16), Hud.Raised, 18, "Ui", new Vector2(0.5f, 1)).transform;
                Hud.Label(card, L10n.T(row.Key), 27, new Vector2(0, 1), new Vector2(28, -14),
                    new Vector2(740, 36), TextAlignmentOptions.TopLeft, null, true, false, new Vector2(0, 1));
                TextMeshProUGUI desc = Hud.Label(card, L10n.T(row.Key + "D"), 19, new Vector2(0, 1), new Vector2(28, -54),
                    new Vector2(740, 44), TextAlignmentOptions.TopLeft, Hud.Muted, false, false, new Vector2(0, 1));
                // Long descriptions shrink from 19 down to 14 to fit two lines.
                desc.enableAutoSizing = true;
                desc.fontSizeMin = 14;
                desc.fontSizeMax = 19;
                Image pill = Hud.Box(card, new Vector2(1, 0.5f), new Vector2(-28, 0),
                    new Vector2(150, 52), Hud.Accent, 26, "Ui", new Vector2(1, 0.5f));
                pill.raycastTarget = true;
                TextMeshProUGUI text = Hud.Label(pill.transform, "", 24, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(146, 48), TextAlignmentOptions.Center, null, true, false);
                // Reads the live value each time, so it is correct both after a click and on every
                // page show.
                void Paint()
                {
                    bool on = row.On();
                    pill.color = on ? Hud.Accent : Hud.PanelSolid;
                    text.text = L10n.T(on ? "setOn" : "setOff");
                    text.color = on ? Hud.PanelSolid : Hud.Muted;
                }
                Paint();
                _settingsShown.Add(Paint);
                pill.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Flips the setting, then repaints this pill straight away.
                    row.Set(!row.On());
                    Paint();
                    AutoTest.Count("setting_" + row.Key);
                });
            }
            Hud.Label(page, L10n.T("setNote"), 20, new Vector2(0.5f, 0),
                new Vector2(0, 66), new Vector2(HelpW - 80, 32),
                TextAlignmentOptions.Center, Hud.Muted, false, false);
        }

        /// <summary>
        /// Two rows whose card size comes from the page width and the given height.
        /// </summary>
        static void Cards(RectTransform page, (string icon, string title, string keys)[] cards, float height)
        {
            const float gap = 20, top = Top;
            // Two rows, with as many columns as the cards need.
            int cols = (cards.Length + 1) / 2;
            // With 3 columns each card is (1440 - 80 - 40) / 3 = 440 wide.
            float w = (HelpW - 80 - gap * (cols - 1)) / cols;
            float h = (height - gap) / 2;
            // The picture is square and limited by the card height, leaving 128 for the title and
            // text. The play page's 626 gives h = 303 and icon = 175.
            float icon = Mathf.Min(w - 40, h - 128);
            for (int i = 0; i < cards.Length; i++)
            {
                var (picture, title, keys) = cards[i];
                // Cards fill each row left to right from a 40 margin.
                Transform card = Hud.Box(page, new Vector2(0, 1),
                    new Vector2(40 + (i % cols) * (w + gap), -top - (i / cols) * (h + gap)),
                    new Vector2(w, h), Hud.Raised, 18, "Ui", new Vector2(0, 1)).transform;
                Hud.Picture(card, picture, new Vector2(0.5f, 1), new Vector2(0, -12),
                    new Vector2(icon, icon), new Vector2(0.5f, 1));
                Hud.Label(card, L10n.T(title), 28, new Vector2(0.5f, 1), new Vector2(0, -icon - 20),
                    new Vector2(w - 24, 36), TextAlignmentOptions.Center, Hud.Accent, true, false);
                // The body fills whatever height is left under the picture and title.
                TextMeshProUGUI body = Hud.Label(card, Hud.Keys(L10n.T(keys)), 21, new Vector2(0.5f, 1),
                    new Vector2(0, -icon - 62), new Vector2(w - 36, h - icon - 68),
                    TextAlignmentOptions.Top, null, false, false);
                body.enableAutoSizing = true;
                body.fontSizeMin = 15;
                body.fontSizeMax = 21;
            }
        }

        static void FoePage(RectTransform page)
        {
            const float gap = 10, colGap = 16, top = Top;
            // One extra cell for the boss card, which is always last.
            int n = Foes.Length + 1;
            // Ten cards in 2 columns give 5 rows.
            int cols = 2, rows = (n + cols - 1) / cols;
            // With 5 rows, h = (686 - 40) / 5 = 129.2, and art is 117.2.
            float h = (HelpH - Top - Bottom - gap * (rows - 1)) / rows;
            float w = (HelpW - 80 - colGap) / cols;
            float art = h - 12;
            for (int i = 0; i < n; i++)
            {
                // The boss cell has no Foes entry, so Foes[i] is only read when this is false.
                bool boss = i == Foes.Length;
                string icon = boss ? "HelpBoss" : "HelpFoe" + Foes[i];
                Transform card = Hud.Box(page, new Vector2(0, 1),
                    new Vector2(40 + (i % cols) * (w + colGap), -top - (i / cols) * (h + gap)),
                    new Vector2(w, h), Hud.Raised, 16, "Ui", new Vector2(0, 1)).transform;
                Hud.Picture(card, icon, new Vector2(0, 0.5f), new Vector2(10, 0),
                    new Vector2(art, art), new Vector2(0, 0.5f));
                string name = boss ? L10n.T("helpBossT") : L10n.T("enemy" + Foes[i]);
                // Foe names are tinted 80% toward their kind's dye. The boss name uses gold.
                Color tint = boss ? Hud.Gold : Color.Lerp(Color.white, Enemies.DyeOf(Foes[i]), 0.8f);
                Hud.Label(card, name, 27, new Vector2(0, 0.5f), new Vector2(art + 8, 22),
                    new Vector2(w - art - 20, 36), TextAlignmentOptions.Left, tint, true, false, new Vector2(0, 0.5f));
                TextMeshProUGUI desc = Hud.Label(card, L10n.T(boss ? "helpBoss" : "helpFoe" + Foes[i]), 21,
                    new Vector2(0, 0.5f), new Vector2(art + 8, -20),
                    new Vector2(w - art - 20, 48), TextAlignmentOptions.TopLeft, null, false, false, new Vector2(0, 0.5f));
                desc.enableAutoSizing = true;
                desc.fontSizeMin = 15;
                desc.fontSizeMax = 21;
            }
        }

        // The weapon roster in three columns, each card with its common effect
        // and its legendary value and passive.
        static void WeaponPage(RectTransform page)
        {
            // Keeps GearCatalog.All's order for the roster.
            var weapons = GearCatalog.All.Where(GearCatalog.IsWeapon).ToList();
            // Rows round up, so 31 weapons would need 11 rows.
            int cols = 3, rows = (weapons.Count + cols - 1) / cols;
            const float gap = 6, colGap = 15, top = Top;
            // Rows shrink to fit the page but never grow past 96. With 30 weapons in 10 rows, h =
            // (686 - 54) / 10 = 63.2.
            float h = Mathf.Min(96, (HelpH - Top - Bottom - gap * (rows - 1)) / rows);
            float w = (HelpW - 80 - colGap * (cols - 1)) / cols;
            for (int i = 0; i < weapons.Count; i++)
            {
                Gear gear = weapons[i];
                Transform card = Hud.Box(page, new Vector2(0, 1),
                    new Vector2(40 + (i % cols) * (w + colGap), -top - (i / cols) * (h + gap)),
                    new Vector2(w, h), Hud.Raised, 12, "Ui", new Vector2(0, 1)).transform;
                Hud.Picture(card, "Gear" + gear, new Vector2(0, 0.5f), new Vector2(8, 0),
                    new Vector2(h - 14, h - 14), new Vector2(0, 0.5f));
                // Three lines: the bold name, the common effect, then the legendary value and
                // passive in the legendary colour.
                string body = $"<b>{GearCatalog.Name(gear)}</b>\n<size=82%>{GearCatalog.Effect(gear, Rarity.Common)}"
                    + $"\n<color=#{GearCatalog.Hex(Rarity.Legendary)}>{L10n.T("helpLegendValue", GearCatalog.FormatValue(gear, Rarity.Legendary))}"
                    + $"\u3000★ {L10n.T("gearLegend" + gear)}</color></size>";
                TextMeshProUGUI label = Hud.Label(card.transform, body, 16, new Vector2(0, 0.5f),
                    new Vector2(h, 0), new Vector2(w - h - 8, h - 6), TextAlignmentOptions.Left,
                    null, false, false, new Vector2(0, 0.5f));
                // Long entries shrink down to 11 to fit the card.
                label.enableAutoSizing = true;
                label.fontSizeMin = 11;
                label.fontSizeMax = 16;
            }
        }

        internal static Vector3 Here()
        {
            // With no local player this falls back to the world origin.
            if (!Player.LocalPlayer || !Player.LocalPlayer.Transform) return Vector3.zero;
            return Player.LocalPlayer.Transform.position;
        }

        internal static bool AtTown()
        {
            return FortressIsland.Instance && FortressIsland.Instance.Exists
                && FortressIsland.Instance.OnIsland(Here(), 42f);
        }

        internal static bool Playing()
        {
            // True while the siege view is active, which the tip rules treat as being in play.
            return Siege.Instance && Siege.Instance.ViewActive;
        }
    }
}
