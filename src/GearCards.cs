/*
 * Builds and animates three pieces of screen UI from the client vault. ShowGear and ShowChest turn
 * pickups into line lists for Push, which lays out a card, puts it at the front of _cards and
 * keeps at most three. Proc records when a gear fired and spawns a floating banner over a world
 * point. LateUpdate then fades, slides and stacks the cards, lifts and fades the banners, and
 * calls DrawLoadout, which rebuilds the bottom-right strip only when its contents change and
 * pulses tiles whose gear fired recently.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet;
using FishNet.Object;

namespace BranoVo;

/// <summary>Cards for gear drops and chests on the right, banners for procs, and the loadout strip.</summary>
public class GearCards : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the last GearCards to wake is the one other code reaches.
    /// </summary>
    public static GearCards Instance;
    /// <summary>
    /// CardsTop is the stack's anchor as a fraction of the root's height, CardsFloor a pixel margin
    /// kept free below the stack.
    /// </summary>
    const float CardsTop = 0.80f, CardsFloor = 450f;   // top of the stack; below this they wait
    private RectTransform _bar;
    private const float BarTile = 46f;
    private readonly List<Card> _cards = new List<Card>();
    // When each gear last fired, for the glow on its loadout tile.
    private readonly Dictionary<Gear, float> _lit = new Dictionary<Gear, float>();
    /// <summary>
    /// Banner label, the world point it rises from, and its spawn time.
    /// </summary>
    private readonly List<(TextMeshProUGUI t, Vector3 at, float start)> _floats = new List<(TextMeshProUGUI, Vector3, float)>();
    /// <summary>
    /// Signature of the loadout last built; the strip is rebuilt only when a new signature differs.
    /// </summary>
    string _barKey = "";
    private readonly Dictionary<Gear, (RectTransform tile, Image glow)> _tiles = new Dictionary<Gear, (RectTransform, Image)>();

    class Card
    {
        /// <summary>
        /// Start drives the fade-in and slide, Until both the fade-out and removal.
        /// </summary>
        public Image Box; public CanvasGroup Group; public float Start, Until;
    }

    void Awake() => Instance = this;

    /// <summary>One piece of gear, picked up right now.</summary>
    public void ShowGear(Gear g, Rarity r)
    {
        var v = Loot.Instance.ClientVault;
        var line = v.EffectFor(Loot.MyKey, g, r);
        // Legendary gear that is not active gets an extra star line in its rarity colour, with
        // text looked up per gear.
        if (r == Rarity.Legendary && !GearCatalog.IsActive(g))
            line += "\n<color=#" + GearCatalog.Hex(r) + ">★ " + L10n.T("gearLegend" + g) + "</color>";
        // One line with a 64-pixel tile counts as big in Push, so a single pickup gets the larger
        // text.
        Push(L10n.T("cardPicked"), new List<Line> { new Line {
            Glyph = L10n.T("glyph" + g), Picture = "Gear" + g,
            Name = v.LabelOf(g, r, Loot.MyKey), Detail = line, Color = GearCatalog.Color(r) } }, 64f, true);
    }

    /// <summary>A chest: strongest first, because that is the one worth reading.</summary>
    public void ShowChest(List<(Gear, Rarity)> items, string gameItem)
    {
        var v = Loot.Instance.ClientVault;
        // Sorted by the Rarity enum value, descending; OrderByDescending is stable, so ties keep
        // their incoming order.
        var lines = items.OrderByDescending(i => i.Item2).Select(i => new Line {
            Glyph = L10n.T("glyph" + i.Item1), Picture = "Gear" + i.Item1,
            Name = v.LabelOf(i.Item1, i.Item2, Loot.MyKey), Color = GearCatalog.Color(i.Item2),
            Detail = (GearCatalog.IsWeapon(i.Item1) ? L10n.T("cardWeaponDrop") + "\n" : "") + v.EffectFor(Loot.MyKey, i.Item1, i.Item2) }).ToList();
        // gameItem must be exactly name|number: "Lamp|2" adds a line named Lamp with rarity 2,
        // while null, a missing or extra bar, or a non-number adds nothing.
        var parts = gameItem?.Split('|');
        if (parts != null && parts.Length == 2 && int.TryParse(parts[1], out var gi))
            lines.Add(new Line { Glyph = "◆", Name = "[" + GearCatalog.RarityName((Rarity)gi) + "] " + parts[0],
                Detail = L10n.T("cardGameItem"), Color = GearCatalog.Color((Rarity)gi) });
        // The where-to-find footer only shows when at least one item is not a weapon.
        Push(L10n.T("cardChest"), lines, 44f, items.Any(i => !GearCatalog.IsWeapon(i.Item1)));
    }

    struct Line { public string Glyph, Picture, Name, Detail; public Color Color; }

    /// <summary>A card with a title and one line per item; a single line with a big tile gets larger text.</summary>
    private void Push(string title, List<Line> lines, float tile, bool toVault = true)
    {
        // Without a font or any line, no card is made at all.
        if (!Hud.Font || lines.Count == 0) return;
        bool big = lines.Count == 1 && tile >= 60f;
        var box = Hud.Box(Hud.Root, new Vector2(1f, CardsTop), Vector2.zero, new Vector2(480, 100), Hud.Panel, 16, "Ui", new Vector2(1f,1f));
        var group = box.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;   // a card shows a chest's contents and takes nothing
        var t = box.transform;
        var pv = new Vector2(0f, 1f);
        Hud.Label(t, title, 15, pv, new Vector2(16, -10), new Vector2(448, 20), TextAlignmentOptions.TopLeft, Hud.Muted, false, false, pv);
        float y = -36;
        // With a 44 tile, text starts at x = 74 and wraps at 390 pixels; with 64, at 94 and 370.
        const float pad = 16f; float gap = pad + tile + 14f, txt = 480f - gap - pad;
        foreach (var line in lines)
        {
            GlyphTile(t, pv, new Vector2(pad, y), tile, line.Glyph, line.Color, line.Picture);
            string rich = "<b>" + line.Name + "</b>";
            var n = Hud.Label(t, rich, big ? 22f : 18, pv, new Vector2(gap, y), new Vector2(txt, 30), TextAlignmentOptions.TopLeft, line.Color, false, false, pv);
            // Each label is measured at the wrap width and shrunk to that height, so the detail
            // sits just under the name.
            float nh = n.GetPreferredValues(rich, txt, 0).y; n.rectTransform.sizeDelta = new Vector2(txt, nh);
            string d = Hud.Keys(line.Detail);
            var dl = Hud.Label(t, d, big ? 17f : 15, pv, new Vector2(gap, y - nh - 2), new Vector2(txt, 200), TextAlignmentOptions.TopLeft, big ? Hud.Ink : Hud.Muted, false, false, pv);
            float dh = dl.GetPreferredValues(d, txt, 0).y; dl.rectTransform.sizeDelta = new Vector2(txt, dh);
            y -= Mathf.Max(tile, nh + 2 + dh) + 10f;
        }
        if (toVault) { Hud.Label(t, Hud.Keys(L10n.T("cardWhere")), 14, pv, new Vector2(16, y - 2), new Vector2(448, 20), TextAlignmentOptions.TopLeft, Hud.Muted, false, false, pv); y -= 20; }
        box.rectTransform.sizeDelta = new Vector2(480, -y + 10);
        _cards.Insert(0, new Card { Box = box, Group = group,
                                    Start = Time.time, Until = Time.time + 7f });
        // A fourth card destroys the oldest, which is at the end of the list.
        while (_cards.Count > 3) { Destroy(_cards[_cards.Count - 1].Box.gameObject); _cards.RemoveAt(_cards.Count - 1); }
    }

    static Image GlyphTile(Transform parent, Vector2 anchor, Vector2 pos, float size, string glyph, Color c, string picture = null)
    {
        // Corner radius scales with size; the fill is the colour at 30 percent brightness under a
        // full-colour outline.
        float cor = size * 0.22f;
        var box = Hud.Box(parent, anchor, pos, new Vector2(size, size), new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 0.95f), cor, "Ui", anchor);
        Hud.Box(box.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size), c, cor, "Ui_outline");
        // The glyph is drawn only when no picture could be placed.
        if (!Hud.Picture(box.transform, picture, new Vector2(.5f, .5f), Vector2.zero, new Vector2(size * .84f, size * .84f)))
            Hud.Label(box.transform, glyph, size * 0.48f, new Vector2(.5f, .5f), new Vector2(0, 1), new Vector2(size, size),
                      TextAlignmentOptions.Center, c, true, false);
        return box;
    }

    // Gear icons grow in the Fortress strip when a legendary fires.
    public void Proc(Gear g, Vector3 at)
    {
        // Recorded before the font check, so the loadout tile still pulses when no banner can be
        // drawn.
        _lit[g] = Time.time;
        if (!Hud.Font) return;
        var t = Hud.Label(Hud.Root, "★ " + L10n.T("legendShort" + g), 24, Vector2.zero, Vector2.zero,
            new Vector2(300, 34), TextAlignmentOptions.Center, Hud.Gold, true, true);
        // Starts 1.5 units above the point; LateUpdate lifts it one more unit over its life.
        _floats.Add((t, at + Vector3.up * 1.5f, Time.time));
        AutoTest.Count("proc_" + g, 1);
    }

    void LateUpdate()
    {
        float now = Time.time;
        // Walks backwards so RemoveAt never skips the next card.
        for (int i = _cards.Count - 1; i >= 0; i--)
        {
            var c = _cards[i];
            if (!c.Box || now > c.Until) { if (c.Box) Destroy(c.Box.gameObject); _cards.RemoveAt(i); }
        }
        // Stacked down from the top; a card that would reach past the floor waits hidden.
        float stack = 0f, floor = ((RectTransform)Hud.Root).rect.height * CardsTop - CardsFloor;
        foreach (var c in _cards)
        {
            // step goes 0 to 1 over the first 0.25 s, left 1 to 0 over the last 0.5 s; the smaller
            // of the two sets alpha.
            float step = Mathf.Clamp01((now - c.Start) / 0.25f);
            float left = Mathf.Clamp01((c.Until - now) / 0.5f);
            c.Group.alpha = Mathf.Min(step, left);
            // With a 1080-pixel root the floor is 864 - 450 = 414; a card whose bottom would pass
            // it hides, and because stack still grows, every card after it hides too.
            c.Box.gameObject.SetActive(!Hud.ModalOpen && stack + c.Box.rectTransform.sizeDelta.y <= floor);
            // Slides in from 18 to -22 pixels off the right edge as step reaches 1.
            c.Box.rectTransform.anchoredPosition = new Vector2(-22f + 40f * (1f - step), -stack);
            stack += c.Box.rectTransform.sizeDelta.y + 10f;
        }

        var cam = GameInfo.CurCamera;
        for (int i = _floats.Count - 1; i >= 0; i--)
        {
            var f = _floats[i];
            // k runs 0 to 1 over 1.2 s; alpha 1 - k² keeps the banner solid early, e.g. 0.75 at k
            // = 0.5.
            float k = (now - f.start) / 1.2f;
            if (!f.t || k >= 1f || !cam) { if (f.t) Destroy(f.t.gameObject); _floats.RemoveAt(i); continue; }
            var s = cam.WorldToScreenPoint(f.at + Vector3.up * k);
            // A point behind the camera has z ≤ 0 and would land mirrored on screen, so it is
            // hidden.
            f.t.gameObject.SetActive(s.z > 0);
            // Anchors go to the point's fraction of the screen and the offset is zeroed, so the
            // label centres there.
            f.t.rectTransform.anchorMin = f.t.rectTransform.anchorMax =
                new Vector2(s.x / Screen.width, s.y / Screen.height);
            f.t.rectTransform.anchoredPosition = Vector2.zero;
            f.t.alpha = 1f - k * k;
        }

        DrawLoadout();
    }

    private void DrawLoadout()
    {
        var v = Loot.Instance ? Loot.Instance.ClientVault : null;
        ulong me = Player.LocalPlayer ? Loot.KeyOf(Player.LocalPlayer) : 0;
        // Active gear has its own buttons, so the personal row leaves it out.
        var personal = v != null && v.Personal.TryGetValue(me, out var p)
            ? p.Where(x => !GearCatalog.IsActive(x.Item1)).ToList() : new List<GearKey>();
        // Hides rather than destroys, so the built strip and its signature survive a modal or an
        // empty vault.
        if (v == null || !Siege.Instance || !Siege.Instance.ViewActive || !Hud.Font || (v.Fortress.Count == 0 && personal.Count == 0) || Hud.ModalOpen) { if (_bar) _bar.gameObject.SetActive(false); return; }

        // Gear, rarity, stars and enhance level of every tile form the signature; any change among
        // them rebuilds the strip.
        string key = string.Join(",", v.Fortress.Select(x => $"{x.Item1}{x.Item2}{x.Stars}{v.EnhanceOf(x.Item1)}")) + "|" +
                     string.Join(",", personal.Select(x => $"{x.Item1}{x.Item2}{x.Stars}{v.EnhanceOf(x.Item1)}"));
        if (!_bar || key != _barKey)
        {
            if (_bar) Destroy(_bar.gameObject);
            _tiles.Clear(); _barKey = key;
            // Bottom right, rebuilt only when what it shows changes.
            _bar = Hud.Node(Hud.Root, "Loadout", new Vector2(1f, 0f), Vector2.zero, new Vector2(320f, 120f), new Vector2(1f, 0f));
            const float bs = BarTile;
            void Row(string label, List<GearKey> items, float y)
            {
                if (items.Count == 0) return;
                // Tiles sit 52 pixels apart, so the label is pushed left of the whole row.
                Hud.Label(_bar, label, 15, new Vector2(1f, 0f), new Vector2(-items.Count * 52 - 8, y + 23), new Vector2(60, 20), TextAlignmentOptions.Right, Hud.Muted, false, false, new Vector2(1f, .5f));
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i]; var name = item.Item1; var rarity = item.Item2; var stars = item.Stars; var col = GearCatalog.Color(rarity);
                    // Right-aligned: the last item sits at x = 0 and each earlier one 52 pixels
                    // further left.
                    var box = GlyphTile(_bar, new Vector2(1f, 0f), new Vector2(-(items.Count - 1 - i) * 52, y), bs, L10n.T("glyph" + name), col, "Gear" + name);
                    // The enhance level on a legendary, and its stars.
                    if (rarity == Rarity.Legendary && v.EnhanceOf(name) > 0)
                        Hud.Label(box.transform, "+" + v.EnhanceOf(name), 12, new Vector2(1, 1), new Vector2(-3, -2), new Vector2(30, 14), TextAlignmentOptions.TopRight, col, true, false, new Vector2(1, 1));
                    if (stars > 0) Hud.Label(box.transform, new string('★', stars), 11, new Vector2(0, 0), new Vector2(2, 1), new Vector2(42, 14),
                                             TextAlignmentOptions.BottomLeft, Hud.Gold, true, true);
                    // Transparent white overlay that the pulse brightens; raycasts are off so it
                    // never blocks clicks on the strip.
                    var glow = Hud.Box(box.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(bs, bs), new Color(1, 1, 1, 0), 10f, "Ui");
                    glow.raycastTarget = false;
                    // Keyed by gear, so a gear in both rows keeps only its personal tile for the
                    // pulse.
                    _tiles[name] = (box.rectTransform, glow);
                }
            }
            // Team row 54 pixels above the personal row; an empty list draws no row.
            Row(L10n.T("loadoutTeam"), v.Fortress.ToList(), 54f);
            Row(L10n.T("loadoutMine"), personal, 0f);
        }
        _bar.gameObject.SetActive(true);
        _bar.anchoredPosition = new Vector2(-24f, Actives.Instance && Actives.Instance.ClientHasActive ? 336f : 264f);
        foreach (var kv in _tiles)
        {
            // k is 1 at a proc and falls to 0 after 0.8 s, scaling the tile up to 1.25 and the
            // glow up to 0.6 alpha.
            float k = _lit.TryGetValue(kv.Key, out float t0) ? Mathf.Clamp01(1f - (Time.time - t0) / CardsTop) : 0f;
            kv.Value.tile.localScale = Vector3.one * (1f + 0.25f * k);
            kv.Value.glow.color = new Color(1f, 1f, 1f, 0.6f * k);
        }
    }
}
