/*
 * Shows gear pickups as notification cards stacked at the upper right of the HUD, and keeps a bar
 * of fortress and personal gear at the lower right. ShowGear and ShowChest turn items into Line
 * rows and hand them to Push, which lays out one card, measures its text and puts it at the front
 * of _cards. Proc records a highlight time in _lit and spawns a floating label. Each LateUpdate
 * fades and stacks the cards, moves and expires the floating labels, then calls DrawLoadout.
 * DrawLoadout rebuilds the bar only when its key string changes, and pulses tiles whose gear was
 * recently recorded.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>取った瞬間の通知と、いま持っている道具の常設表示</summary>
    public class GearCards : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so callers need this component to have awoken first; a later instance
        /// replaces an earlier one.
        /// </summary>
        public static GearCards Instance;
        /// <summary>
        /// Cards hang from this fraction of the canvas height, and LateUpdate also uses it to work
        /// out how much vertical room the stack may take.
        /// </summary>
        private const float CardsTop = 0.80f;   // Canvas 高さとの比
        /// <summary>
        /// Pixels kept free below the stack: on a 1080-high canvas the limit is 1080 × 0.80 − 450 =
        /// 414.
        /// </summary>
        private const float CardsFloor = 450f;
        /// <summary>
        /// Newest card first, because Push inserts at index 0 and trims the list to three.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>();
        /// <summary>
        /// Start drives the fade-in and slide, and Until (Start + 7 s) drives the fade-out and
        /// removal.
        /// </summary>
        private sealed class Card { public Image Box; public CanvasGroup Group; public float Start, Until; }
        /// <summary>
        /// Last Proc time for each gear, which DrawLoadout turns into a 0.8 s pulse on the matching
        /// tile.
        /// </summary>
        private readonly Dictionary<Gear, float> _lit = new Dictionary<Gear, float>();
        /// <summary>
        /// Each entry is a label, its world anchor 1.5 units above the proc point, and its spawn
        /// time; it lives 1.2 s.
        /// </summary>
        private readonly List<(TextMeshProUGUI, Vector3, float)> _floats = new List<(TextMeshProUGUI, Vector3, float)>();

        private void Awake() { Instance = this; }

        /// <summary>
        /// Picture is a sprite name that GlyphTile tries first; Glyph is the text fallback.
        /// </summary>
        private struct Line { public string Glyph, Picture, Name, Detail; public Color Color; }

        // ---------------- 通知（右中段） ----------------

        public void ShowGear(Gear g, Rarity r)
        {
            var v = Loot.Instance.ClientVault;
            var detail = v.EffectFor(Loot.MyKey, g, r);
            // Legendary gear that is not active gear gets an extra starred line, coloured with the
            // rarity's hex.
            if (r == Rarity.Legendary && !GearCatalog.IsActive(g)) detail += "\n<color=#" + GearCatalog.Hex(r) + ">★ " + L10n.T("gearLegend" + g) + "</color>";
            // A single row with a 64-wide tile makes Push use its larger gearOnly fonts.
            Push(L10n.T("cardPicked"), new List<Line>
            {
                new Line { Glyph = L10n.T("glyph" + g), Picture = "Gear" + g, Name = v.LabelOf(g, r, Loot.MyKey), Detail = detail, Color = GearCatalog.Color(r) }
            }, 64f);
        }

        public void ShowChest(List<(Gear, Rarity)> items, string gameItem)
        {
            var v = Loot.Instance.ClientVault;
            // Rows are ordered by the Rarity enum's value, highest first; weapons get a drop note
            // above their effect.
            var lines = items.OrderByDescending(i => i.Item2).Select(i => new Line
            {
                Glyph = L10n.T("glyph" + i.Item1),
                Picture = "Gear" + i.Item1,
                Name = v.LabelOf(i.Item1, i.Item2, Loot.MyKey),
                Color = GearCatalog.Color(i.Item2),
                Detail = (GearCatalog.IsWeapon(i.Item1) ? L10n.T("cardWeaponDrop") + "\n" : "") + v.EffectFor(Loot.MyKey, i.Item1, i.Item2)
            }).ToList();
            // Expects "name|number". Null input, any other count of bars, or a non-numeric second
            // part adds no row.
            var gi = gameItem?.Split('|');
            if (gi != null && gi.Length == 2 && int.TryParse(gi[1], out var gr))
                lines.Add(new Line { Glyph = "◆", Name = "[" + GearCatalog.RarityName((Rarity)gr) + "] " + gi[0], Detail = L10n.T("cardGameItem"), Color = GearCatalog.Color((Rarity)gr) });
            // The 44-wide tile is never gearOnly; the vault hint appears only if at least one item
            // is not a weapon.
            Push(L10n.T("cardChest"), lines, 44f, items.Any(i => !GearCatalog.IsWeapon(i.Item1)));
        }

        private void Push(string title, List<Line> lines, float tile, bool toVault = true)
        {
            // Without a font, or with no rows, nothing is shown and no card is kept.
            if (!Hud.Font || lines.Count == 0) return;
            // 道具はグリフだけだと「何が付いたか」を考えないと読めなかった。名前と効果を出す
            var gearOnly = lines.Count == 1 && tile >= 60f;
            // The height of 100 is temporary; it is replaced once all rows are measured.
            var box = Hud.Box(Hud.Root, new Vector2(1f, CardsTop), Vector2.zero, new Vector2(480, 100), Hud.Panel, 16, "Ui", new Vector2(1f, 1f));
            // The CanvasGroup carries the fade alpha, and the card lets clicks pass through.
            var grp = box.gameObject.AddComponent<CanvasGroup>(); grp.blocksRaycasts = false;
            var p = box.transform;
            var AL = new Vector2(0f, 1f);
            Hud.Label(p, title, 15, AL, new Vector2(16, -10), new Vector2(448, 20), TextAlignmentOptions.TopLeft, Hud.Muted, false, false, AL);
            float y = -36;
            // Text starts right of the tile: a 64 tile gives left 94 and width 370.
            float left = 16 + tile + 14f, w = 480 - left - 16;
            foreach (var l in lines)
            {
                GlyphTile(p, AL, new Vector2(16, y), tile, l.Glyph, l.Color, l.Picture);
                var nm = "<b>" + l.Name + "</b>";
                var nameL = Hud.Label(p, nm, gearOnly ? 22f : 18f, AL, new Vector2(left, y), new Vector2(w, 30), TextAlignmentOptions.TopLeft, l.Color, false, false, AL);
                // The name label is shrunk to its measured height so the detail sits directly
                // beneath it.
                float h0 = nameL.GetPreferredValues(nm, w, 0).y; nameL.rectTransform.sizeDelta = new Vector2(w, h0);
                var dt = Hud.Keys(l.Detail);
                var det = Hud.Label(p, dt, gearOnly ? 17f : 15f, AL, new Vector2(left, y - h0 - 2f), new Vector2(w, 200), TextAlignmentOptions.TopLeft, gearOnly ? Hud.Ink : Hud.Muted, false, false, AL);
                float h1 = det.GetPreferredValues(dt, w, 0).y; det.rectTransform.sizeDelta = new Vector2(w, h1);
                // Each row advances by the taller of tile and text, plus 10: a 44 tile with 24 + 2
                // + 40 of text moves 76.
                y -= Mathf.Max(tile, h0 + 2 + h1) + 10;
            }
            if (toVault) { Hud.Label(p, Hud.Keys(L10n.T("cardWhere")), 14, AL, new Vector2(16, y - 2), new Vector2(448, 20), TextAlignmentOptions.TopLeft, Hud.Muted, false, false, AL); y -= 20; }
            // The card height is the distance y has travelled, plus 10 padding.
            box.rectTransform.sizeDelta = new Vector2(480, -y + 10);
            _cards.Insert(0, new Card { Box = box, Group = grp, Start = Time.time, Until = Time.time + 7f });
            // Cards beyond the newest three are destroyed at once rather than faded.
            while (_cards.Count > 3) { Destroy(_cards[_cards.Count - 1].Box.gameObject); _cards.RemoveAt(_cards.Count - 1); }
        }

        // グリフは道具の種類、枠の色はレアリティを運ぶ
        private static Image GlyphTile(Transform parent, Vector2 anchor, Vector2 pos, float size, string glyph, Color c, string picture = null)
        {
            float corner = size * 0.22f;
            // The fill is the rarity colour darkened to 30%, with a full-colour outline on top.
            var bg = Hud.Box(parent, anchor, pos, new Vector2(size, size),
                new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 0.95f), corner, "Ui", anchor);
            Hud.Box(bg.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size),
                c, corner, "Ui_outline");
            // 画像があれば絵、無ければグリフ。名前（Gear8 等）でそのまま引く
            if (!Hud.Picture(bg.transform, picture, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 0.84f, size * 0.84f)))
                Hud.Label(bg.transform, glyph, size * 0.48f, new Vector2(0.5f, 0.5f), new Vector2(0, 1), new Vector2(size, size),
                    TextAlignmentOptions.Center, c, true);
            // Callers attach their own overlays to the returned background.
            return bg;
        }

        // ---------------- ★ 演出（中央フローティング） ----------------

        public void Proc(Gear g, Vector3 at)
        {
            // Recorded before the font check, so the bar tile still pulses when no label can be
            // made.
            _lit[g] = Time.time;
            if (!Hud.Font) return;
            var tm = Hud.Label(Hud.Root, "★ " + L10n.T("legendShort" + g), 24, Vector2.zero, Vector2.zero, new Vector2(300, 34),
                TextAlignmentOptions.Center, Hud.Gold, true, true);
            // LateUpdate lifts this point by up to one more unit over the label's life.
            _floats.Add((tm, at + Vector3.up * 1.5f, Time.time));
            AutoTest.Count("proc_" + g);
        }

        // ---------------- 常設：道具の一覧 ----------------

        private string _barKey = "";
        private readonly Dictionary<Gear, (RectTransform, Image)> _tiles = new Dictionary<Gear, (RectTransform, Image)>();
        private const float BarTile = 46f;
        private RectTransform _bar;
        private void LateUpdate()
        {
            float now = Time.time;
            // Runs backwards so RemoveAt does not skip entries, and also drops cards whose box was
            // destroyed elsewhere.
            for (int i = _cards.Count - 1; i >= 0; i--)
            {
                var c = _cards[i];
                if (!c.Box || now > c.Until) { if (c.Box) Destroy(c.Box.gameObject); _cards.RemoveAt(i); continue; }
            }
            float y = 0;
            float limit = ((RectTransform)Hud.Root).rect.height * CardsTop - CardsFloor;
            foreach (var c in _cards)
            {
                // Fades in over 0.25 s and out over the last 0.5 s; at 6.8 s out_ is 0.4, so alpha
                // is 0.4.
                float t = Mathf.Clamp01((now - c.Start) / 0.25f), out_ = Mathf.Clamp01((c.Until - now) / 0.5f);
                c.Group.alpha = Mathf.Min(t, out_);
                // 収まらないカードは画面外に描かず隠す
                bool fits = !Hud.ModalOpen && y + c.Box.rectTransform.sizeDelta.y <= limit;
                c.Box.gameObject.SetActive(fits);
                // Slides in from 40 px to the right while fading in, and settles at −22.
                c.Box.rectTransform.anchoredPosition = new Vector2(-22 + 40 * (1 - t), -y);
                y += c.Box.rectTransform.sizeDelta.y + 10;
            }
            var cam = GameInfo.CurCamera;
            for (int i = _floats.Count - 1; i >= 0; i--)
            {
                var (tm, at, born) = _floats[i];
                float u = (now - born) / 1.2f;
                // Labels go when expired, already destroyed, or when there is no camera.
                if (!tm || u >= 1 || !cam) { if (tm) Destroy(tm.gameObject); _floats.RemoveAt(i); continue; }
                var sp = cam.WorldToScreenPoint(at + Vector3.up * u);
                // Points behind the camera give z ≤ 0 and are hidden.
                tm.gameObject.SetActive(sp.z > 0);
                // Screen pixels become a normalised anchor, so the label follows the world point
                // at any canvas scale.
                tm.rectTransform.anchorMin = tm.rectTransform.anchorMax = new Vector2(sp.x / Screen.width, sp.y / Screen.height);
                tm.rectTransform.anchoredPosition = Vector2.zero;
                // Stays bright early and drops fast near the end: u = 0.5 gives 0.75.
                tm.alpha = 1 - u * u;
            }

            DrawLoadout();
        }

        private void DrawLoadout()
        {
            var v = Loot.Instance ? Loot.Instance.ClientVault : null;
            // With no local player the key is 0.
            ulong me = Player.LocalPlayer ? Loot.KeyOf(Player.LocalPlayer) : 0UL;
            // Active gear is left out of the personal row.
            var mine = v != null && v.Personal.TryGetValue(me, out var l) ? l.Where(x => !GearCatalog.IsActive(x.Item1)).ToList() : new List<(Gear, Rarity)>();
            if (v == null || !Siege.Instance || !Siege.Instance.ViewActive || !Hud.Font || (v.Fortress.Count == 0 && mine.Count == 0) || Hud.ModalOpen)
            {
                if (_bar) _bar.gameObject.SetActive(false);
                return;
            }
            // Encodes gear, rarity and enhancement of every entry, so any change rebuilds the bar.
            string key = string.Join(",", v.Fortress.Select(x => x.Item1 + "" + x.Item2 + v.EnhanceOf(x.Item1))) + "|" + string.Join(",", mine.Select(x => x.Item1 + "" + x.Item2 + v.EnhanceOf(x.Item1)));
            if (!_bar || key != _barKey)
            {
                if (_bar) Destroy(_bar.gameObject);
                _tiles.Clear();
                _barKey = key;
                _bar = Hud.Node(Hud.Root, "Loadout", new Vector2(1f, 0f), Vector2.zero, new Vector2(320, 120), new Vector2(1f, 0f));
                // The fortress row sits 54 above the personal row.
                Row(L10n.T("loadoutTeam"), v.Fortress.ToList(), 54f);
                Row(L10n.T("loadoutMine"), mine, 0f);
            }
            _bar.gameObject.SetActive(true);
            // 発動できる道具があるときはその釦の上へずらす
            _bar.anchoredPosition = new Vector2(-24, Actives.Instance && Actives.Instance.ClientHasActive ? 336 : 264);
            foreach (var kv in _tiles)
            {
                // Pulses decay linearly over 0.8 s: at 0.4 s lit is 0.5, giving scale 1.125 and
                // overlay alpha 0.3.
                float lit = _lit.TryGetValue(kv.Key, out var t) ? Mathf.Clamp01(1 - (Time.time - t) / 0.8f) : 0f;
                kv.Value.Item1.localScale = Vector3.one * (1 + 0.25f * lit);
                kv.Value.Item2.color = new Color(1, 1, 1, 0.6f * lit);
            }
        }

        private void Row(string label, List<(Gear, Rarity)> items, float y)
        {
            // An empty row adds nothing, and the other row keeps its offset.
            if (items.Count == 0) return;
            // The label sits left of the tiles, count × 52 + 8 from the right edge.
            Hud.Label(_bar, label, 15, new Vector2(1f, 0f), new Vector2(-items.Count * 52f - 8, y + BarTile / 2), new Vector2(60, 20),
                TextAlignmentOptions.Right, Hud.Muted, false, false, new Vector2(1f, 0.5f));
            var v = Loot.Instance.ClientVault;
            for (int i = 0; i < items.Count; i++)
            {
                var g = items[i].Item1;
                var c = GearCatalog.Color(items[i].Item2);
                // Tiles are right-aligned 52 apart (46 tile, 6 gap), with the last item at x 0.
                var tile = GlyphTile(_bar, new Vector2(1f, 0f), new Vector2(-(items.Count - 1 - i) * 52f, y), BarTile,
                    L10n.T("glyph" + g), c, "Gear" + g);
                // 強化値は絵の上に重ねる
                if (items[i].Item2 == Rarity.Legendary && v.EnhanceOf(g) > 0)
                    Hud.Label(tile.transform, "+" + v.EnhanceOf(g), 12, new Vector2(1f, 1f), new Vector2(-3f, -2f), new Vector2(30, 14),
                        TextAlignmentOptions.TopRight, c, true, false, new Vector2(1f, 1f));
                // A transparent overlay that DrawLoadout tints white during a pulse.
                var high = Hud.Box(tile.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(BarTile, BarTile), new Color(1, 1, 1, 0), 10, "Ui");
                high.raycastTarget = false;
                // Gear in both rows keeps the personal tile, because that row is built second and
                // overwrites the entry.
                _tiles[g] = (tile.rectTransform, high);
            }
        }
    }
}
