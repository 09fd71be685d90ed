/*
 * Shows each gameplay tip once as a sliding card, keeps floating distance labels over fixed island
 * spots, and builds a tabbed help book on demand. Each frame, Update handles the reset option and
 * the help key, checks the tip rules in priority order every half second, then animates the card
 * and moves the markers. Seen tip ids live in `_seen` and are mirrored to a text file in the
 * config folder, so a tip stays hidden across sessions. The help book is built lazily on first
 * opening, kept hidden when closed, and rebuilt after item icons load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    // One-time tip cards, map markers and the help book.
    public class Tips : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake so that `HelpShown` can reach the live component; it stays null until then,
        /// and `HelpShown` reports false meanwhile.
        /// </summary>
        public static Tips Instance;
        /// <summary>
        /// `Show` gates the tip checks in Update. Setting `Reset` true makes the next Update switch
        /// it back off, clear the seen set and delete the file.
        /// </summary>
        public static ConfigEntry<bool> Show, Reset;

        // The key that opens and closes the help book.
        public const Key HelpKey = Key.I;

        // Live tip conditions, checked against the local player a couple
        // times a second. Order is priority; each id fires exactly once.
        private List<(string id, Func<bool> when)> _rules;

        /// <summary>
        /// Time.time of the next rule check. It only moves forward while checking is allowed, so
        /// checks resume at once when the blocking conditions clear.
        /// </summary>
        private float _nextCheck;

        private Image _card;
        private TextMeshProUGUI _cardTitle;
        private TextMeshProUGUI _cardBody;
        private TextMeshProUGUI _cardFoot;
        private CanvasGroup _cardGroup;
        /// <summary>
        /// `_cardStart` drives the fade-in and slide. `_cardUntil` is when the card vanishes, and
        /// no new tip is chosen before it passes.
        /// </summary>
        private float _cardStart;
        private float _cardUntil;

        private const float HelpW = 1440f;
        private const float HelpH = 880f;
        private const float Top = 136f;
        private const float Bottom = 58f;
        private const int WeaponsTab = 3;
        private const int SettingsTab = 4;

        /// <summary>
        /// Ids of tips already shown, loaded from and saved to SeenFile. A HashSet means a repeated
        /// id is ignored.
        /// </summary>
        private HashSet<string> _seen = new HashSet<string>();

        private string SeenFile => Path.Combine(Paths.ConfigPath, "dev.tortenex.fortress.tips.txt");

        /// <summary>
        /// Loads the seen ids first and then builds the rule list, so Update never sees rules
        /// without their history.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // One id per line, trimmed. A missing or unreadable file just leaves the set empty, so
            // every tip can show again.
            try { if (File.Exists(SeenFile)) foreach (string l in File.ReadAllLines(SeenFile)) _seen.Add(l.Trim()); } catch (Exception) { }

            _rules = new List<(string, Func<bool>)>
            {
                ("island", () => OnIsland() && !InFort()),
                ("start", () => InFort() && OnIsland()),
                ("build", () => BuildSystem.Building),
                ("loot", () => Loot.Instance.ClientHasDrops),
                ("chest", () => Loot.Instance.ClientChestPos.HasValue),
                ("scales", () => Loot.Instance.ClientHasScales),
                ("souls", () => Loot.Instance && Loot.Instance.ClientVault != null && Loot.Instance.ClientVault.Souls > 0),
                ("vault", () => FortressIsland.Instance && FortressIsland.Instance.ResultsShowing),
                ("active", () => InFort() && Actives.Instance.ClientHasActive),
                ("weapon", () => InFort() && Weapons.Instance.ClientHasWeapon),
                ("upkeep", () => InFort() && BuildSystem.AimingAtPiece),
                ("team", () => InFort() && Construction.Instance.ClientOthersBuilding)
            };
            // Adds one rule per listed kind after the fixed rules, so these have the lowest
            // priority. Each fires when that kind is within 40 units of the player during a raid
            // view.
            foreach (EnemyKind kind in new[]
                     {
                         EnemyKind.Spitter, EnemyKind.Bomber, EnemyKind.Tank, EnemyKind.Thief, EnemyKind.Shield,
                         EnemyKind.Digger, EnemyKind.Healer, EnemyKind.Splitter, EnemyKind.Warden, EnemyKind.Urchin,
                         EnemyKind.Angler, EnemyKind.Steed, EnemyKind.Stonefish, EnemyKind.Skyfish, EnemyKind.Kraken,
                         EnemyKind.Voxel, EnemyKind.Koi, EnemyKind.Eye
                     })
            {
                // Each lambda captures its own copy of the kind. The id, for example "foeSpitter",
                // comes from the enum name and also forms the text keys looked up in ShowCard.
                EnemyKind k = kind;
                _rules.Add(("foe" + k,
                    () => InFort() && Enemies.Instance.ClientKindsNear(PlayerPos(), 40f).Contains(k)));
            }
        }

        /// <summary>
        /// Returns the origin when there is no local player or transform, so callers never need a
        /// null check.
        /// </summary>
        internal static Vector3 PlayerPos()
        {
            if (!Player.LocalPlayer || !Player.LocalPlayer.Transform) return Vector3.zero;
            return Player.LocalPlayer.Transform.position;
        }

        internal static bool OnIsland()
        {
            // Uses a 42-unit radius for the tip rules. DrawMarkers uses its own wider 76-unit
            // radius.
            return FortressIsland.Instance && FortressIsland.Instance.Exists
                   && FortressIsland.Instance.OnIsland(PlayerPos(), 42f);
        }

        internal static bool InFort()
        {
            return Siege.Instance && Siege.Instance.ViewActive;
        }

        /// <summary>
        /// Adds the id and rewrites the whole file. A duplicate returns before any write. A failed
        /// write is swallowed, so the tip counts as seen only until the game restarts.
        /// </summary>
        private void MarkSeen(string id)
        {
            if (!_seen.Add(id)) return;
            try { File.WriteAllLines(SeenFile, _seen); }
            catch (Exception) { }
        }

        private void Update()
        {
            // The option acts as a one-shot button: it resets itself in the same frame, so the
            // seen set is wiped only once.
            if (Reset != null && Reset.Value) { Reset.Value = false; _seen.Clear(); try { File.Delete(SeenFile); } catch (Exception) { } }

            Keyboard kb = Keyboard.current;
            // Opening needs no modal and no pause, but closing is always allowed through
            // `HelpOpen`. Typing in chat blocks both.
            if (kb != null && kb[HelpKey].wasPressedThisFrame && !ChatManager.IsTyping
                && (HelpOpen || (!Hud.ModalOpen && !PauseManager.IsPaused))) ToggleHelp();
            if (HelpOpen && Hud.MenuOpen) CloseHelp(); // a real menu wins the screen

            // Tip checks need tips enabled, a local player, no modal, the previous card expired
            // and the HUD font ready, because ShowCard builds text.
            if (Time.time >= _nextCheck && Show != null && Show.Value && Player.LocalPlayer && !Hud.ModalOpen && Time.time > _cardUntil && Hud.Font)
            {
                _nextCheck = Time.time + 0.5f;
                // The list is walked in order and stops at the first unseen rule that holds, so at
                // most one card appears per check. Higher entries win when several hold at once.
                foreach ((string id, Func<bool> when) in _rules)
                {
                    if (_seen.Contains(id)) continue;
                    // A rule that throws counts as not met and is tried again on the next check.
                    bool hit; try { hit = when(); } catch (Exception) { hit = false; }
                    if (!hit) continue;
                    ShowCard(id);
                    break;
                }
            }

            AnimateCard();
            DrawMarkers();
        }

        /// <summary>
        /// Public, so other code can force a card; either way the id is marked seen first. The card
        /// objects are built once and reused, with only their texts and sizes changed.
        /// </summary>
        public void ShowCard(string id)
        {
            MarkSeen(id);
            if (!_card)
            {
                _card = Hud.Box(Hud.Root, new Vector2(0f, 0.6f), new Vector2(22f, 0f), new Vector2(470f, 160f),
                    Hud.Panel, 16f, "Ui", new Vector2(0f, 0.5f));
                _cardGroup = _card.gameObject.AddComponent<CanvasGroup>();
                // Without this the card would catch clicks meant for the UI under it.
                _cardGroup.blocksRaycasts = false;
                Hud.Box(_card.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(6f, 120f),
                    Hud.Accent, 3f, "Ui", new Vector2(0f, 0.5f));
                _cardTitle = Hud.Label(_card.transform, "", 24f, new Vector2(0f, 1f), new Vector2(22f, -12f),
                    new Vector2(430f, 32f), TextAlignmentOptions.TopLeft, Hud.Accent, true, false, new Vector2(0f, 1f));
                _cardBody = Hud.Label(_card.transform, "", 20f, new Vector2(0f, 1f), new Vector2(22f, -48f),
                    new Vector2(430f, 120f), TextAlignmentOptions.TopLeft, null, false, false, new Vector2(0f, 1f));
                _cardFoot = Hud.Label(_card.transform, "", 16f, new Vector2(0f, 0f), new Vector2(22f, 10f),
                    new Vector2(430f, 24f), TextAlignmentOptions.BottomLeft, Hud.Muted, false, false, new Vector2(0f, 0f));
            }
            // The title key is "tip_"+id+"_t" and the body key is "tip_"+id; both go through
            // L10n.T, and the body and footer also pass through Hud.Keys.
            _cardTitle.text = L10n.T("tip_" + id + "_t");
            string body = Hud.Keys(L10n.T("tip_" + id));
            _cardBody.text = body;
            _cardFoot.text = Hud.Keys(L10n.T("tipFoot"));
            // Measures the body at the fixed 430 width with free height. The card gets 96 extra
            // units for title and footer, and the accent strip 70.
            float bodyH = _cardBody.GetPreferredValues(body, 430f, 0f).y;
            _card.rectTransform.sizeDelta = new Vector2(470f, bodyH + 96f);
            // Relies on the accent strip built above being the card's first child.
            _card.transform.GetChild(0).GetComponent<Image>().rectTransform.sizeDelta = new Vector2(6f, bodyH + 70f);
            _cardStart = Time.time;
            // Shown time grows with text length and is clamped to 7–14 seconds. A 42-character
            // body gives 6+3=9 s; a 140-character body gives 16, clamped to 14.
            _cardUntil = Time.time + Mathf.Clamp(6f + body.Length / 14f, 7f, 14f);
            Fx.Sound("QuestReceived", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.35f, AudioDistance.Self);
            AutoTest.Count("tip_" + id, 1);
        }

        private void AnimateCard()
        {
            if (!_card) return;
            float now = Time.time;
            // The card hides under a modal or the help book but keeps its deadline, so the time
            // spent covered is lost.
            bool show = now < _cardUntil && !Hud.ModalOpen && !HelpOpen;
            _card.gameObject.SetActive(show);
            if (!show) return;
            const float slide = 30f;
            // `age` rises from 0 to 1 over the first 0.25 s and `left` falls to 0 over the last
            // 0.5 s. Their minimum is the alpha, giving a fade in and a fade out.
            float age = Mathf.Clamp01((now - _cardStart) / 0.25f);
            float left = Mathf.Clamp01((_cardUntil - now) / 0.5f);
            _cardGroup.alpha = Mathf.Min(age, left);
            // Slides from x=-8 (22-30) to 22 while fading in.
            _card.rectTransform.anchoredPosition = new Vector2(22f - slide * (1f - age), 0f);
        }

        /// <summary>
        /// Runs every frame. Each marker is re-placed or hidden, so there is no state to clear when
        /// conditions change.
        /// </summary>
        private void DrawMarkers()
        {
            FortressIsland fort = FortressIsland.Instance;
            Camera cam = GameInfo.CurCamera;
            // Markers show while the player is within 76 units of the island, wider than the 42
            // used for tips, and need a camera and font.
            bool live = fort && fort.Exists && cam && Hud.Font && Player.LocalPlayer
                        && Player.LocalPlayer.Transform && fort.OnIsland(Player.LocalPlayer.Transform.position, 76f);
            bool raid = Siege.Instance && Siege.Instance.ViewActive;
            bool quiet = false;
            Marker("crate", live, fort ? fort.MarketPos + Vector3.up * 3.3f : Vector3.zero, L10n.T("markCrate"), quiet, cam);
            // The vault label pulses outside a raid. The circle marker below shows only outside a
            // raid and always pulses.
            Marker("vault", live, fort ? fort.VaultPos + Vector3.up * 3.2f : Vector3.zero, L10n.T("markVault"), !raid, cam);
            Marker("smithy", live, fort ? fort.SmithyPos + Vector3.up * 4.6f : Vector3.zero, L10n.T("markSmithy"), false, cam);
            Marker("circle", live && !raid, fort ? fort.LighthousePos + new Vector3(0f, 2.9f, -1.2f) : Vector3.zero,
                L10n.T("markCircle"), true, cam);
            // The chest marker appears only while a chest position is known.
            Vector3? chest = Loot.Instance ? Loot.Instance.ClientChestPos : null;
            Marker("chest", live && chest.HasValue, (chest ?? Vector3.zero) + Vector3.up * 1.6f,
                L10n.T("markChest"), true, cam);
            // Four fixed slots named death0–death3 are reused. Slots past the length of
            // Fx.DeathMarks are hidden, and their default entry is never placed because Marker
            // returns early.
            for (int i = 0; i < 4; i++)
            {
                bool on = i < Fx.DeathMarks.Count;
                (Vector3 p, float t, string n) m = on ? Fx.DeathMarks[i] : default;
                Marker("death" + i, live && on, m.p + Vector3.up * 1.4f, L10n.T("markDeath", m.n), true, cam);
            }
        }

        /// <summary>
        /// Marker widgets keyed by id, created the first time each id is visible and then only
        /// toggled, never destroyed.
        /// </summary>
        private readonly Dictionary<string, (RectTransform    rect, Image box, TextMeshProUGUI text)> _markers
            = new Dictionary<string, (RectTransform, Image, TextMeshProUGUI)>();

        /// <summary>
        /// Projects a world point to the screen and places, sizes, tints and scales one label
        /// there, or hides it.
        /// </summary>
        private void Marker(string id, bool show, Vector3 world, string text, bool pulse, Camera cam)
        {
            _markers.TryGetValue(id, out var m);
            // Distance and projection are skipped when not shown, because `cam` may then be null.
            float dist = show ? Vector3.Distance(cam.transform.position, world) : 0f;
            Vector3 sp = show ? cam.WorldToScreenPoint(world) : Vector3.zero;
            // Hidden when nearer than 5 or farther than 90 units, behind the camera (z ≤ 0), or
            // outside the screen rectangle.
            show = show && dist > 5f && dist < 90f && sp.z > 0f && sp.x > 0f
                   && sp.x < Screen.width && sp.y > 0f && sp.y < Screen.height;
            if (!show) { if (m.rect) m.rect.gameObject.SetActive(false); return; }
            if (!m.rect)
            {
                Image box = Hud.Box(Hud.Root, Vector2.zero, Vector2.zero, new Vector2(200f, 36f),
                    Hud.Panel, 18f, "Ui", new Vector2(0.5f, 0f));
                TextMeshProUGUI lbl = Hud.Label(box.transform, "", 19f, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(600f, 36f), TextAlignmentOptions.Center, null, true);
                m = (box.rectTransform, box, lbl);
                _markers[id] = m;
            }
            m.rect.gameObject.SetActive(true);
            // Anchors are fixed fractions; the screen is what moves, so
            // every frame has to refresh both - but only this one pair.
            m.rect.anchorMin = m.rect.anchorMax = new Vector2(sp.x / Screen.width, sp.y / Screen.height);
            // Screen point (960,540) on a 1920×1080 screen gives anchors (0.5,0.5). The box pivot
            // is bottom-centre, so the label sits just above the point.
            m.rect.anchoredPosition = Vector2.zero;
            string line = text + "  <color=" + Hud.Hex(Hud.Muted) + "><size=85%>" + Mathf.RoundToInt(dist) + "m</size></color>";
            // Text and width are rebuilt only when the rounded distance changes, which avoids a
            // layout pass every frame. The width is the text's preferred width plus 34.
            if (m.text.text != line)
            {
                m.text.text = line;
                m.rect.sizeDelta = new Vector2(m.text.GetPreferredValues(line).x + 34f, 36f);
            }
            // The pulse swings between 0 and 1 at 5 rad/s; a non-pulsing marker stays at 0 and
            // keeps the panel colour.
            float beat = pulse ? 0.5f + 0.5f * Mathf.Sin(Time.time * 5f) : 0f;
            m.box.color = Color.Lerp(Hud.Panel, new Color(0.55f, 0.36f, 0.08f, 0.85f), beat);
            // Nearer labels grow, clamped: at 11 units 22/11=2 becomes 1.1, and at 44 units 0.5
            // becomes 0.75. A pulse adds up to 6% on top.
            m.rect.localScale = Vector3.one * (1f + 0.06f * beat) * Mathf.Clamp(22f / Mathf.Max(1f, dist), 0.75f, 1.1f);
        }

        // ---------------------------------------------------------------
        // The help book, opened and closed with HelpKey. Pure Hud text and
        // sprites, one page per tab.
        private GameObject _help;
        /// <summary>
        /// Tab, label and page triples. The position in the list is the index that ShowPage takes.
        /// </summary>
        private readonly List<(Image tab, TextMeshProUGUI text, GameObject page)> _tabs
            = new List<(Image, TextMeshProUGUI, GameObject)>();
        public bool HelpOpen => _help && _help.activeSelf;
        /// <summary>
        /// Static view for other code. It is false while no instance exists.
        /// </summary>
        public static bool HelpShown => Instance && Instance.HelpOpen;

        // Once item icons become ready, a closed help book is thrown away so
        // the next opening builds it again with the icons in place.
        private bool _iconsHooked;

        public void ToggleHelp() { if (HelpOpen) CloseHelp(); else OpenHelp(); }
        /// <summary>
        /// Does nothing while the font is not ready, because BuildHelp then fails. Otherwise it
        /// brings the book to the front, hides the banner and frees the mouse.
        /// </summary>
        public void OpenHelp()
        {
            if (!BuildHelp()) return;
            _help.transform.SetAsLastSibling();
            _help.SetActive(true);
            Hud.HideBanner();
            PlayerCamera.ToggleMouse(true);
            AutoTest.Count("help_opened", 1);
        }
        /// <summary>
        /// Safe to call when already closed; it only hides the book, keeping it for the next
        /// opening.
        /// </summary>
        public void CloseHelp()
        {
            if (!HelpOpen) return;
            _help.SetActive(false);
            PlayerCamera.ToggleMouse(false);
        }

        /// <summary>
        /// Opens the book if needed, then selects index 3, the weapons page in BuildHelp's order.
        /// It is skipped when the build failed and no tabs exist.
        /// </summary>
        public void DebugWeaponsPage()
        {
            if (!HelpOpen) OpenHelp();
            if (_tabs.Count > 3) ShowPage(3);
        }

        /// <summary>
        /// Returns true when a book exists or has just been built, and false only if the font is
        /// missing. The new book is left hidden for the caller to show.
        /// </summary>
        private bool BuildHelp()
        {
            if (_help) return true;
            if (!Hud.Font) return false;
            // The icon handler is subscribed once per component, however many times the book is
            // rebuilt.
            if (!_iconsHooked)
            {
                _iconsHooked = true;
                ItemIcons.Ready += () =>
                {
                    // An open book is left alone; it is replaced only after it closes and a later
                    // Ready fires.
                    if (_help && !_help.activeSelf) { Destroy(_help); _help = null; }
                };
            }
            Image panel = Hud.Box(Hud.Root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1440f, 880f),
                Hud.PanelSolid, 26f);
            _help = panel.gameObject;
            _help.name = "FortressHelp";
            Transform t = panel.transform;
            Hud.Label(t, L10n.T("helpTitle"), 36f, new Vector2(0.5f, 1f), new Vector2(0f, -18f),
                new Vector2(1200f, 46f), TextAlignmentOptions.Center, null, true);

            var play = Page(t);
            Cards(play, PlayCards, 626f);
            Hud.Label(play, Hud.Keys(L10n.T("helpKeys")), 22f, new Vector2(0.5f, 0f), new Vector2(0f, 66f),
                new Vector2(1360f, 40f), TextAlignmentOptions.Center, Hud.Muted);

            var village = Page(t);
            Cards(village, VillageCards, 686f);

            var foes = Page(t);
            FoePage(foes);
            var weapons = Page(t);
            WeaponPage(weapons);
            var settings = Page(t);
            SettingsPage(settings);
            var support = Page(t);
            SupportPage(support);
            // Cleared before Tab runs, because Tab takes its index from the list's count. Without
            // this, a rebuilt book's tabs would point past the old entries.
            _tabs.Clear();
            RectTransform[] pages = { play, village, foes, weapons, settings, support };
            string[] names = { L10n.T("helpTabPlay"), L10n.T("helpTabVillage"),
                               L10n.T("helpTabFoes"), L10n.T("helpTabWeapons"), L10n.T("helpTabSettings"),
                               L10n.T("helpTabSupport") };
            // `pages` and `names` must stay in the same order; the index fixes which page each tab
            // opens.
            for (int i = 0; i < pages.Length; i++) Tab(t, i, pages.Length, names[i], pages[i].gameObject);
            ShowPage(0);

            Hud.Label(t, Hud.Keys(L10n.T("helpClose")) + "　·　" + VersionCheck.Build, 18f,
                new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(1200f, 28f),
                TextAlignmentOptions.Center, Hud.Muted);
            _help.SetActive(false);
            return true;
        }

        /// <summary>
        /// An empty, full-stretch child of the panel. All pages overlap and ShowPage toggles which
        /// one is active.
        /// </summary>
        private static RectTransform Page(Transform p)
        {
            RectTransform page = new GameObject("Page", typeof(RectTransform)).GetComponent<RectTransform>();
            page.SetParent(p, false);
            page.anchorMin = Vector2.zero; page.anchorMax = Vector2.one;
            page.offsetMin = page.offsetMax = Vector2.zero;
            return page;
        }

        private void Tab(Transform p, int i, int n, string text, GameObject page)
        {
            const float w = 210f, gap = 14f;
            // Centres the row of tabs. With n=6, tab 0 sits at (0-2.5)×224 = -560 and tab 5 at
            // +560.
            Image tab = Hud.Box(p, new Vector2(0.5f, 1f), new Vector2((i - (n - 1) / 2f) * (w + gap), -74f),
                new Vector2(w, 46f), Hud.Raised, 23f, "Ui", new Vector2(0.5f, 1f));
            tab.gameObject.name = "Tab" + i;
            tab.raycastTarget = true;
            // Captured by value, so each button opens its own page.
            int index = _tabs.Count;
            tab.gameObject.AddComponent<Button>().onClick.AddListener(() => ShowPage(index));
            TextMeshProUGUI label = Hud.Label(tab.transform, text, 23f, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(w - 8f, 42f), TextAlignmentOptions.Center, null, true);
            _tabs.Add((tab, label, page));
        }

        /// <summary>
        /// Activates one page and swaps the tab colours. An index with no tab hides every page.
        /// </summary>
        private void ShowPage(int index)
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                bool on = i == index;
                _tabs[i].page.SetActive(on);
                _tabs[i].tab.color = on ? Hud.Accent : Hud.Raised;
                _tabs[i].text.color = on ? Hud.PanelSolid : Hud.Ink;
            }
            if (index == 3) AutoTest.Count("help_weapons", 1);
            // Repaints the settings pills from their current values each time that tab is shown.
            if (index == 4) foreach (var f in _settingsShown) f();
        }

        /// <summary>
        /// A centred frame with a title, text, a picture and a button that opens a web page through
        /// Application.OpenURL.
        /// </summary>
        private void SupportPage(RectTransform page)
        {
            var frame = Hud.Box(page, new Vector2(0.5f, 0.5f), new Vector2(0f, -6f),
                new Vector2(900f, 620f), Hud.Raised, 22f);
            Transform t = frame.transform;
            Hud.Label(t, L10n.T("supportTitle"), 34f, new Vector2(0.5f, 1f), new Vector2(0f, -20f),
                new Vector2(840f, 44f), TextAlignmentOptions.Center, Hud.Accent, true);
            var body = Hud.Label(t, Hud.Keys(L10n.T("supportText")), 19f, new Vector2(0.5f, 1f), new Vector2(0f, -70f),
                new Vector2(800f, 46f), TextAlignmentOptions.Center, Hud.Ink);
            body.enableAutoSizing = true;
            body.fontSizeMin = 15f;
            body.fontSizeMax = 19f;
            Hud.Picture(t, "DonateQR", new Vector2(0.5f, 1f), new Vector2(0f, -126f),
                new Vector2(240f, 240f), new Vector2(0.5f, 1f));
            Hud.Label(t, L10n.T("supportScan"), 18f, new Vector2(0.5f, 1f), new Vector2(0f, -374f),
                new Vector2(820f, 24f), TextAlignmentOptions.Center, Hud.Muted);
            Hud.Label(t, "buymeacoffee.com/sampledev", 19f, new Vector2(0.5f, 1f), new Vector2(0f, -402f),
                new Vector2(820f, 26f), TextAlignmentOptions.Center, Hud.Gold, true);
            var link = Hud.Box(t, new Vector2(0.5f, 1f), new Vector2(0f, -442f), new Vector2(330f, 46f),
                new Color(0.24f, 0.48f, 0.32f), 14f);
            link.raycastTarget = true;
            link.gameObject.AddComponent<Button>().onClick.AddListener(() => Application.OpenURL("https://buymeacoffee.com/sampledev"));
            Hud.Label(link.transform, L10n.T("supportOpen"), 20f, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(320f, 42f), TextAlignmentOptions.Center, Color.white, true);
            Hud.Label(t, L10n.T("supportContact"), 14f, new Vector2(0.5f, 0f), new Vector2(0f, 10f),
                new Vector2(860f, 20f), TextAlignmentOptions.Center, Hud.Muted);
        }

        // Run by ShowPage() the moment the settings tab is shown, so a change
        // made while the book is open is already in the pills.
        private readonly List<Action> _settingsShown = new List<Action>();

        /// <summary>
        /// One card per ClientSettings row, stacked 120 units apart from y=-136. The title key is
        /// row.Key and the detail key is row.Key+"D".
        /// </summary>
        private void SettingsPage(RectTransform page)
        {
            // Cleared because a rebuilt book must not keep repaint actions for destroyed pills.
            _settingsShown.Clear();
            const float slot = 120f;
            for (int i = 0; i < ClientSettings.Rows.Count; i++)
            {
                ClientSettings.Row row = ClientSettings.Rows[i];
                var card = Hud.Box(page, new Vector2(0.5f, 1f), new Vector2(0f, -136f - i * slot),
                    new Vector2(980f, 104f), Hud.Raised, 18f, "Ui", new Vector2(0.5f, 1f));
                Transform t = card.transform;
                Hud.Label(t, L10n.T(row.Key), 27f, new Vector2(0f, 1f), new Vector2(28f, -14f),
                    new Vector2(740f, 36f), TextAlignmentOptions.TopLeft, null, true, false, new Vector2(0f, 1f));
                var detail = Hud.Label(t, L10n.T(row.Key + "D"), 19f,
                                       new Vector2(0f, 1f), new Vector2(28f, -54f), new Vector2(740f, 44f),
                                       TextAlignmentOptions.TopLeft, Hud.Muted, false, false, new Vector2(0f, 1f));
                detail.enableAutoSizing = true;
                detail.fontSizeMin = 14f;
                detail.fontSizeMax = 19f;
                Image pill = Hud.Box(t, new Vector2(1f, 0.5f), new Vector2(-28f, 0f),
                    new Vector2(150f, 52f), Hud.Accent, 26f, "Ui", new Vector2(1f, 0.5f));
                pill.raycastTarget = true;
                TextMeshProUGUI text = Hud.Label(pill.transform, "", 24f, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(146f, 48f), TextAlignmentOptions.Center, null, true);
                // A local copy for the closures. `show` also captures this row's pill and text.
                ClientSettings.Row r = row;
                Action show = () =>
                {
                    bool on = r.On();
                    pill.color = on ? Hud.Accent : Hud.PanelSolid;
                    text.text = L10n.T(on ? "setOn" : "setOff");
                    text.color = on ? Hud.PanelSolid : Hud.Muted;
                };
                // Paints once now and is stored for ShowPage to repeat later.
                show();
                _settingsShown.Add(show);
                pill.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Flips the setting through the row's own getter and setter, then repaints at
                    // once.
                    r.Set(!r.On());
                    show();
                    AutoTest.Count("setting_" + r.Key, 1);
                });
            }
            Hud.Label(page, L10n.T("setNote"), 20f, new Vector2(0.5f, 0f), new Vector2(0f, 66f),
                new Vector2(1360f, 32f), TextAlignmentOptions.Center, Hud.Muted);
        }

        /// <summary>
        /// Each entry is a sprite name, a title key and a body key for Cards.
        /// </summary>
        private static readonly (string sprite, string title, string body)[] PlayCards =
        {
            ("HelpPearl", "helpPearlT", "helpPearl"),
            ("HelpLighthouse", "helpStartT", "helpStart"),
            ("HelpRevive", "helpReviveT", "helpRevive"),
            ("PieceGun", "helpBuildT", "helpBuild"),
            ("HelpLoot", "helpLootT", "helpLoot"),
            ("SoulCurrency", "helpSoulT", "helpSoul")
        };

        private static readonly (string sprite, string title, string body)[] VillageCards =
        {
            ("HelpStall", "helpStallT", "helpStall"),
            ("StallHelper", "helpHelperT", "helpHelper"),
            ("HelpSmithy", "helpSmithyT", "helpSmithy"),
            ("HelpVault", "helpVaultT", "helpVault"),
            ("HelpChest", "helpChestT", "helpChest"),
            ("HelpLadder", "helpLadderT", "helpLadder")
        };

        // One responsive card grid for every simple page. The weapon table keeps
        // its own denser layout below; this keeps Play and Village from having
        // two unrelated geometry systems.
        private static void Cards(RectTransform page, (string sprite, string title, string body)[] cards, float height)
        {
            // Two rows: six cards give three columns. With the 1360 width, w = (1360-40)/3 = 440.
            int columns = (cards.Length + 1) / 2;
            const float gap = 20f, width = 1360f, top = 136f;
            float w = (width - (columns - 1) * gap) / columns;
            // For Play (626) h = (626-20)/2 = 303 and pic = min(400,175) = 175. For Village (686)
            // h = 333 and pic = 205.
            float h = (height - gap) / 2f;
            float pic = Mathf.Min(w - 40f, h - 128f);
            for (int i = 0; i < cards.Length; i++)
            {
                var (sprite, title, body) = cards[i];
                int column = i % columns, row = i / columns;
                var card = Hud.Box(page, new Vector2(0f, 1f),
                    new Vector2(40f + column * (w + gap), -top - row * (h + gap)), new Vector2(w, h),
                    Hud.Raised, 18f, "Ui", new Vector2(0f, 1f));
                Transform t = card.transform;
                Hud.Picture(t, sprite, new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(pic, pic),
                    new Vector2(0.5f, 1f));
                Hud.Label(t, L10n.T(title), 28f, new Vector2(0.5f, 1f), new Vector2(0f, -pic - 20f),
                    new Vector2(w - 24f, 36f), TextAlignmentOptions.Center, Hud.Accent, true);
                // The body fills the space under the title, so its font shrinks to 15 when the
                // text is long.
                var text = Hud.Label(t, Hud.Keys(L10n.T(body)), 21f, new Vector2(0.5f, 1f),
                    new Vector2(0f, -pic - 62f), new Vector2(w - 36f, h - pic - 68f), TextAlignmentOptions.Top);
                text.enableAutoSizing = true;
                text.fontSizeMin = 15f; text.fontSizeMax = 21f;
            }
        }

        /// <summary>
        /// The list that defines the foe cards; the boss card is added after it.
        /// </summary>
        private static readonly EnemyKind[] Foes =
            { EnemyKind.Charger, EnemyKind.Tank, EnemyKind.Spitter, EnemyKind.Bomber, EnemyKind.Thief,
              EnemyKind.Shield, EnemyKind.Digger, EnemyKind.Healer, EnemyKind.Splitter };

        // One sprite and one line of words per threat, plus the boss.
        private static void FoePage(RectTransform page)
        {
            // For nine foes plus the boss, cells=10 and `columns`=5. That value splits the height,
            // while placement uses i%2, so the grid has two columns and five rows.
            int cells = Foes.Length + 1, columns = (cells + 1) / 2;
            const float w = 672f, gap = 16f, top = 136f;
            // h = (686-4×10)/5 = 129.2. The square picture is h-12 and the text starts after it.
            float h = (686f - (columns - 1) * 10f) / columns;
            for (int i = 0; i < cells; i++)
            {
                bool boss = i == Foes.Length;
                int column = i % 2, row = i / 2;
                var card = Hud.Box(page, new Vector2(0f, 1f),
                    new Vector2(40f + column * (w + gap), -top - row * (h + 10f)),
                    new Vector2(w, h), Hud.Raised, 16f, "Ui", new Vector2(0f, 1f));
                Transform t = card.transform;
                Hud.Picture(t, boss ? "HelpBoss" : "HelpFoe" + Foes[i], new Vector2(0f, 0.5f),
                    new Vector2(10f, 0f), new Vector2(h - 12f, h - 12f), new Vector2(0f, 0.5f));
                string name = boss ? L10n.T("helpBossT") : L10n.T("enemy" + Foes[i]);
                // Foe names are tinted 80% towards Enemies.DyeOf for that kind; the boss uses
                // gold.
                Color dy = boss ? Hud.Gold : Color.Lerp(Color.white, Enemies.DyeOf(Foes[i]), 0.8f);
                Hud.Label(t, name, 27f, new Vector2(0f, 0.5f), new Vector2(h + 8f, 22f),
                    new Vector2(w - h - 20f, 36f), TextAlignmentOptions.Left, dy, true, false, new Vector2(0f, 0.5f));
                var body = Hud.Label(t, L10n.T(boss ? "helpBoss" : "helpFoe" + Foes[i]), 21f, new Vector2(0f, 0.5f),
                    new Vector2(h + 8f, -20f), new Vector2(w - h - 20f, 48f),
                    TextAlignmentOptions.TopLeft, null, false, false, new Vector2(0f, 0.5f));
                body.enableAutoSizing = true;
                body.fontSizeMin = 15f; body.fontSizeMax = 21f;
            }
        }

        // Every weapon with its base effect and its legendary value.
        private static void WeaponPage(RectTransform page)
        {
            // Lists weapons in catalogue order, four per row, with rows = ceil(count/4).
            var weapons = GearCatalog.All.Where(GearCatalog.IsWeapon).ToList();
            int columns = 4, rows = (weapons.Count + columns - 1) / columns;
            const float w = 328.75f, gap = 15f, top = 136f;
            // Height per row is capped at 130. With 20 weapons (5 rows) it is (686-24)/5 = 132.4,
            // so 130; with 24 weapons (6 rows) it is about 109.3.
            float h = Mathf.Min(130f, (686f - (rows - 1) * 6f) / rows);
            for (int i = 0; i < weapons.Count; i++)
            {
                Gear gear = weapons[i];
                var card = Hud.Box(page, new Vector2(0f, 1f),
                    new Vector2(40f + (i % columns) * (w + gap), -136f - (i / columns) * (h + 6f)),
                    new Vector2(w, h), Hud.Raised, 12f, "Ui", new Vector2(0f, 1f));
                Transform t = card.transform;
                Hud.Picture(t, "Gear" + gear, new Vector2(0f, 0.5f), new Vector2(7f, 0f),
                    new Vector2(h - 14f, h - 14f), new Vector2(0f, 0.5f));
                // The base effect uses Common rarity. The second line, in the Legendary colour,
                // shows the Legendary value and the gearLegend text for that weapon.
                string effect = GearCatalog.Effect(gear, Rarity.Common) + "\n<color=#"
                    + GearCatalog.Hex(Rarity.Legendary) + ">" + L10n.T("helpLegendValue",
                        GearCatalog.FormatValue(gear, Rarity.Legendary)) + "　★ " + L10n.T("gearLegend" + gear) + "</color>";
                var body = Hud.Label(t, "<b>" + GearCatalog.Name(gear) + "</b>\n<size=82%>" + effect
                    + "</size>", 15f,
                    new Vector2(0f, 0.5f), new Vector2(h + 2f, 0f), new Vector2(w - h - 10f, h - 6f),
                    TextAlignmentOptions.Left, null, false, false, new Vector2(0f, 0.5f));
                body.enableAutoSizing = true;
                body.fontSizeMin = 9f; body.fontSizeMax = 15f;
            }
        }
    }
}
