using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>Click one of your pieces: name, hull, level stars, current stats, upgrade or branch choice, repair, move, remove, close. In-game, no scene change.</summary>
    public class PieceMenu : MonoBehaviour
    {
        public static PieceMenu Instance;

        /// <summary>The frame the menu last closed: a backdrop click still fires for that same click,
        /// so the placement fallback checks this and holds its fire to the next click.</summary>
        public static int ClosedFrame = -10;

        public static bool IsOpen { get; private set; }

        private Canvas _canvas;
        private RectTransform _panel;
        private int _id;
        private string _drawn;
        private bool _confirmRemove;
        private bool _walkUp;

        // How far you may walk from a piece whose menu opened by walking up to it.
        private const float WalkOff = 6f;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Opens the menu for a piece; a walked-up menu stays open only while you stay near the piece.</summary>
        public void Open(int id, bool walkUp = false)
        {
            _walkUp = walkUp;
            PieceState piece;
            if (!BuildSystem.Instance.TryGetState(id, out piece) || !Hud.Font) return;

            _id = id;
            _drawn = null;
            _confirmRemove = false;
            IsOpen = true;
            Hud.Canvas("FortressPieceMenu", 610, ref _canvas).gameObject.SetActive(true);
            PlayerCamera.ToggleMouse(true);
            Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.6f);
        }

        public void Close()
        {
            if (IsOpen) ClosedFrame = Time.frameCount;
            IsOpen = false;
            if (_canvas) _canvas.gameObject.SetActive(false);
            PlayerCamera.ToggleMouse(false);
        }

        // The menu closes when the piece is gone, building ends, the siege view is gone or right-click is pressed;
        // otherwise it redraws whenever the piece or your coins change.
        private void Update()
        {
            if (!IsOpen) return;
            Mouse mouse = Mouse.current;

            PieceState s;
            bool gone = !BuildSystem.Instance.TryGetState(_id, out s);
            // Walked away from the piece: a walked-up menu closes beyond the walk off.
            Player player = Player.LocalPlayer;
            bool left = _walkUp && (!player || !player.Transform || (player.Transform.position - s.Pos).sqrMagnitude > WalkOff * WalkOff);
            bool closed = gone || (!BuildSystem.Building && !_walkUp) || left || !Siege.Instance || !Siege.Instance.ViewActive
                       || (mouse != null && mouse.rightButton.wasPressedThisFrame);
            if (closed)
            {
                Close();
                return;
            }

            string key = s.Level + "|" + s.Branch + "|" + s.Hp + "|" + s.MaxHp + "|" + Siege.Instance.ViewCoins + "|" + _confirmRemove;
            if (key != _drawn) { _drawn = key; Redraw(s); }
        }

        private void Redraw(PieceState s)
        {
            if (_panel) Destroy(_panel.gameObject);
            Vector2 middle = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            bool choosing = Catalog.HasBranches(s.Type) && s.Level == 2;
            // The second split comes with the upgrade to its level, or free for a piece already past it without one.
            int first = Catalog.FirstOf(s.Branch);
            bool splitting = Catalog.HasSecondBranch(s.Type) && first > 0 && Catalog.SecondOf(s.Branch) == 0 && s.Level >= Catalog.SplitLevel - 1;
            bool free = splitting && s.Level >= Catalog.SplitLevel;
            float height = 150f + (choosing || splitting ? 410f : 210f) + 90f;

            // Backdrop: dims the world behind the panel.
            Image back = Hud.Box(_canvas.transform, middle, Vector2.zero, new Vector2(4000f, 3000f), new Color(0f, 0f, 0f, 0.35f), 0f);
            back.raycastTarget = true;
            _panel = back.rectTransform;
            Transform panel = Hud.Box(_panel, middle, new Vector2(0f, 30f), new Vector2(760f, height), Hud.PanelSolid, 24f).transform;
            int coins = Siege.Instance.ViewCoins;

            Hud.Picture(panel, PictureOf(s), new Vector2(0f, 1f), new Vector2(26f, -18f), new Vector2(80f, 80f), new Vector2(0f, 1f));
            string branch = s.Branch > 0 ? "  <color=" + Hud.Hex(Hud.Accent) + ">" + L10n.T(Catalog.BranchKey(s.Type, s.Branch)) + "</color>" : "";
            string stars = Catalog.Stars(s.Level, "#FFFFFF40");
            Hud.Label(panel, BuildSystem.PieceName(s.Type, s.Level) + branch + "   <color=" + Hud.Hex(Hud.Gold) + ">" + stars + "</color>",
                      32f, top, new Vector2(0f, -22f), new Vector2(720f, 44f), TextAlignmentOptions.Center, null, true);

            float fraction = s.MaxHp > 0 ? (float)s.Hp / s.MaxHp : 1f;
            Hud.Bar.Make(panel, top, new Vector2(-40f, -86f), new Vector2(460f, 16f), Hud.HealthColor(fraction)).Set(fraction);
            Hud.Label(panel, s.Hp + " / " + s.MaxHp, 22f, top, new Vector2(204f, -77f), new Vector2(160f, 34f),
                      TextAlignmentOptions.Left, Hud.Muted, false, false, new Vector2(0f, 1f));

            // The upgrade, one card per line, with what it buys underneath each.
            float y = -130f;
            int perk;

            // The tier-2 fork and the second split: two cards, a pick each, each with the line it turns into.
            int cost = Perks.MyTowerUpgradeCost(Catalog.UpgradeCost(s.Type, s.Level));
            if (choosing || splitting)
            {
                int toLevel = choosing ? Catalog.BranchLevel : Mathf.Max(s.Level, Catalog.SplitLevel);
                string note = choosing && Catalog.HasSecondBranch(s.Type) ? "   " + Paint(L10n.T("menuChooseNote", Catalog.SplitLevel), Hud.Muted) : "";
                Hud.Label(panel, L10n.T(choosing ? "menuChooseFirst" : "menuChooseSecond") + note, 22f, top, new Vector2(0f, y),
                          new Vector2(720f, 32f), TextAlignmentOptions.Center, Hud.Ink, true);
                y -= 40f;
                for (int b = 1; b <= 2; b++)
                {
                    int pick = choosing ? b : Catalog.BranchCode(first, b);
                    string name = Catalog.BranchName(s.Type, pick);
                    Transform card = Hud.Box(panel, top, new Vector2((b == 1 ? -1 : 1) * 182f, y), new Vector2(350f, 352f),
                                             Hud.Raised, 18f, "Ui", top).transform;
                    Hud.Label(card, name, 28f, top, new Vector2(0f, -14f), new Vector2(330f, 38f),
                              TextAlignmentOptions.Center, Hud.Accent, true);
                    Hud.Label(card, L10n.T(Catalog.BranchKey(s.Type, pick) + "_d"), 20f, top, new Vector2(0f, -54f), new Vector2(320f, 52f),
                              TextAlignmentOptions.Center, Hud.Muted);
                    string later = choosing && Catalog.HasSecondBranch(s.Type)
                        ? "\n" + Paint(L10n.T("menuLater", Catalog.SplitLevel, Catalog.BranchName(s.Type, Catalog.BranchCode(b, 1)),
                                               Catalog.BranchName(s.Type, Catalog.BranchCode(b, 2))), Hud.Muted)
                        : "";
                    Hud.Label(card, string.Join("\n", Deltas(s, toLevel, pick)) + later, 21f, top, new Vector2(0f, -110f), new Vector2(310f, 160f),
                              TextAlignmentOptions.Top);

                    // A free pick sets only the split (BranchOnly); the others buy the level with it.
                    PieceUpgradeRequest request = new PieceUpgradeRequest { Id = _id, Branch = pick, FromLevel = s.Level, BranchOnly = free };
                    Btn(card, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(300f, 50f), new Color(0.26f, 0.42f, 0.78f),
                        free ? L10n.T("menuPickFree") : L10n.T("menuPickNamed", name) + "  " + Price(cost, coins), free || coins >= cost, () => Send(request));
                }
                y -= 370f;
            }
            else
            {
                // One full-width card for the line it already walks, and a single Upgrade button.
                Transform card = Hud.Box(panel, top, new Vector2(0f, y), new Vector2(716f, 192f), Hud.Raised, 18f, "Ui", top).transform;
                string perkAt = PerkAt(s.Type, s.Level + 1, s.Branch);
                string milestone = perkAt != null ? "   " + Paint("★ " + L10n.T("lookPerk", perkAt), Hud.Gold) : "";
                Hud.Label(card, L10n.T("menuUpgradeTo", Lv(s.Level + 1)) + milestone, 26f, top, new Vector2(0f, -14f),
                          new Vector2(690f, 36f), TextAlignmentOptions.Center, Hud.Accent, true);
                Hud.Label(card, Paint(L10n.T("menuNow"), Hud.Muted) + "\u3000 " + string.Join("\u3000 ", Deltas(s, s.Level + 1, s.Branch)), 21f, top, new Vector2(0f, -62f),
                          new Vector2(700f, 60f), TextAlignmentOptions.Center).enableWordWrapping = false;

                Btn(card, new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(320f, 54f), new Color(0.26f, 0.42f, 0.78f),
                    Price(cost, coins), coins >= cost, () => Send(new PieceUpgradeRequest { Id = _id, Branch = 1, FromLevel = s.Level }));
                y -= 210f;
            }

            perk = s.Hp < s.MaxHp ? Perks.MyCost(Perks.Repair(Catalog.RepairCost(s.Hp, s.MaxHp))) : 0;
            Btn(panel, new Vector2(0.5f, 0f), new Vector2(-270f, 24f), new Vector2(170f, 54f), new Color(0.22f, 0.55f, 0.36f),
                perk > 0 ? L10n.T("menuRepair", Price(perk, coins)) : L10n.T("menuRepair", "").Trim(), perk > 0 && coins >= perk, () => Send(new PieceUpgradeRequest { Id = _id, Repair = true }));
            Btn(panel, new Vector2(0.5f, 0f), new Vector2(-90f, 24f), new Vector2(170f, 54f), new Color(0.26f, 0.42f, 0.78f),
                L10n.T("menuMove"), true, () => { int id = _id; Close(); BuildSystem.Instance.StartMove(id); });
            Btn(panel, new Vector2(0.5f, 0f), new Vector2(90f, 24f), new Vector2(170f, 54f), new Color(0.62f, 0.20f, 0.16f),
                _confirmRemove ? L10n.T("menuRemoveSure") : L10n.T("menuRemove", BuildSystem.RefundEstimate(s)), true, () =>
                {
                    if (!_confirmRemove) { _confirmRemove = true; return; }
                    InstanceFinder.ClientManager.Broadcast(new PieceRemoveRequest { Id = _id });
                    Close();
                });
            Btn(panel, new Vector2(0.5f, 0f), new Vector2(270f, 24f), new Vector2(170f, 54f), new Color(0.30f, 0.33f, 0.38f),
                Hud.Keys(L10n.T("menuCloseHint")), true, Close);
        }

        /// <summary>The art a piece's menu leads with: walls turn to stone, then steel as they level; every other piece shows its own.</summary>
        public static string PictureOf(PieceState s)
        {
            if (s.Type == PieceType.Wall) return s.Level >= 3 ? "PieceWallMetal" : s.Level == 2 ? "PieceWallStone" : "PieceWall";
            return "Piece" + s.Type;
        }

        private void Send(PieceUpgradeRequest r)
        {
            if (InstanceFinder.IsClientStarted) InstanceFinder.ClientManager.Broadcast(r);
            Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.6f);
        }

        /// <summary>The stat lines for upgrading to <paramref name="toLevel"/> along <paramref name="branch"/>, with the
        /// value that changes highlighted and the rest left where they stand.</summary>
        internal static List<string> Deltas(PieceState s, int toLevel, int branch)
        {
            string Arrow(string label, string a, string b) => a == b ? label + " " + a : label + " " + a + " → <color=" + Hud.Hex(Hud.Good) + "><b>" + b + "</b></color>";
            return Rows(s, toLevel, branch).Select(r => Arrow(r.label, r.from, r.to)).ToList();
        }

        /// <summary>Each stat of the piece as it stands and at <paramref name="toLevel"/> along <paramref name="branch"/>.</summary>
        public static List<(string label, string from, string to)> Rows(PieceState s, int toLevel, int branch)
        {
            string Dmg(Catalog.TurretStats t) => t.Shots * t.Targets > 1 ? t.Damage + "×" + (t.Shots * t.Targets) : t.Damage.ToString();
            string Heal(Catalog.TurretStats t) => (t.Heal / t.Interval * 100f).ToString("0.#") + "%/s";

            List<(string label, string from, string to)> lines = new List<(string label, string from, string to)>();
            void Add(string key, string from, string to) => lines.Add((L10n.T(key), from, to));
            if (s.Type == PieceType.Bubble)
            {
                Catalog.TurretStats now = Catalog.Turret(s.Type, s.Level, s.Branch);
                Catalog.TurretStats next = Catalog.Turret(s.Type, toLevel, branch);
                Add("statShield", Mathf.RoundToInt(now.Shield * 100f) + "%", Mathf.RoundToInt(next.Shield * 100f) + "%");
                Add("statRadius", now.Range.ToString("0"), next.Range.ToString("0"));
            }
            else if (s.Type == PieceType.Mender)
            {
                Catalog.TurretStats now = Catalog.Turret(s.Type, s.Level, s.Branch);
                Catalog.TurretStats next = Catalog.Turret(s.Type, toLevel, branch);
                Add("statHeal", Heal(now), Heal(next));
                Add("statRadius", now.Range.ToString("0"), next.Range.ToString("0"));
            }
            else if (Catalog.IsTurret(s.Type))
            {
                Catalog.TurretStats now = Catalog.Turret(s.Type, s.Level, s.Branch);
                Catalog.TurretStats next = Catalog.Turret(s.Type, toLevel, branch);
                if (s.Type == PieceType.Flame) Add("statBurn", now.Burn.ToString("0") + "/s", next.Burn.ToString("0") + "/s");
                Add("statDamage", Dmg(now), Dmg(next));
                if (s.Type == PieceType.Tesla) Add("statChain", now.Chain.ToString(), next.Chain.ToString());
                Add("statRate", (1f / now.Interval).ToString("0.#") + "/s", (1f / next.Interval).ToString("0.#") + "/s");
                Add("statRange", now.Range.ToString("0"), next.Range.ToString("0"));
            }

            // Max HP keeps its current ratio to the catalog value at the next level.
            float fraction = Catalog.MaxHp(s.Type, s.Level) > 0 ? (float)s.MaxHp / Catalog.MaxHp(s.Type, s.Level) : 1f;
            Add("statHp", s.MaxHp.ToString(), Mathf.RoundToInt(Catalog.MaxHp(s.Type, toLevel) * fraction).ToString());

            if (s.Type == PieceType.Spikes) Add("statDamage", Catalog.SpikeDamage(s.Level).ToString(), Catalog.SpikeDamage(toLevel).ToString());
            return lines;
        }

        /// <summary>Rich text in a colour.</summary>
        public static string Paint(string text, Color c) => "<color=" + Hud.Hex(c) + ">" + text + "</color>";

        public static string Lv(int level) => L10n.T("lv", level);

        /// <summary>A badge: the text in its colour at <paramref name="n"/>% size, on a faint wash of that colour.</summary>
        public static string Chip(string text, Color c, int n) =>
            "<size=" + n + "%><mark=" + Hud.Hex(new Color(c.r, c.g, c.b, 0.22f)) + "> " + Paint(text, c) + " </mark></size>";

        /// <summary>A branch's short tag: A or B, then 1 or 2 after the second split.</summary>
        public static string Tag(int branch)
        {
            if (branch <= 0) return "";
            int second = Catalog.SecondOf(branch);
            return (Catalog.FirstOf(branch) == 1 ? "A" : "B") + (second > 0 ? second.ToString() : "");
        }

        /// <summary>
        /// The perk a turret gains on reaching <paramref name="level"/>: a milestone every fifth level up to 15,
        /// and the overdrive blast at 20 for turrets that shoot; null for none.
        /// </summary>
        public static string PerkAt(PieceType type, int level, int branch)
        {
            if (!Catalog.IsTurret(type)) return null;
            if (level == 20 && Catalog.Shoots(type))
                return L10n.T("perkOverdrive", Catalog.NovaRadius(Catalog.Turret(type, level, branch).Range).ToString("0.#"));
            return Catalog.Milestones(level) > Catalog.Milestones(level - 1) ? L10n.T("milestone" + type) : null;
        }

        /// <summary>A price in gold, or the shortfall in red when the coins don't reach it.</summary>
        private static string Price(int cost, int coins) =>
            coins >= cost ? Paint("$" + cost, Hud.Gold) : Paint(L10n.T("menuShort", cost - coins), Hud.Bad);

        private static void Btn(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color c, string text, bool enabled, Action onClick)
        {
            Image image = Hud.Box(parent, anchor, pos, size, c, 14f, "Ui", new Vector2(0.5f, anchor.y));
            image.raycastTarget = true;
            Button b = image.gameObject.AddComponent<Button>();
            ColorBlock colors = b.colors;
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.55f);
            b.colors = colors;
            b.interactable = enabled;
            b.onClick.AddListener(() => onClick());
            Hud.Label(image.transform, text, 22f, new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(12f, 6f),
                      TextAlignmentOptions.Center, null, true);
        }

        /// <summary>Debug: sends an upgrade along a branch for the open piece without the card.</summary>
        public void DebugUpgrade(int branch)
        {
            Send(new PieceUpgradeRequest { Id = _id, Branch = branch, FromLevel = BuildSystem.Instance.LevelOf(_id) });
        }
    }
}
