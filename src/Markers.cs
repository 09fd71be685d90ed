using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UI = UnityEngine.UI;

namespace BranoVo
{
    // Teammate markers: a dot over each other player on screen, or an arrow at the screen
    // edge pointing toward them, labelled with name and distance. Shown only while the
    // camera is at the fortress island.
    public class Markers : MonoBehaviour
    {
        // The only switch.
        public static ConfigEntry<bool> Show;

        class Mark
        {
            public RectTransform Root;
            public UI.Image Dot;
            public UI.Image Arrow;
            public TextMeshProUGUI Text;
            public CanvasGroup Group;
            public string Name;
            public int Seen;
            public int Metres = -1;   // last number written, so the text repaints per metre rather than per frame
            public bool Down;
            public bool Edge = true;  // starts in the arrow state, matching the disabled dot
            // Cached body of a dead player, re-checked before use and searched for at most twice a second.
            public Item Body;
            public float NextBody;
            public float NextText;    // the distance text is rewritten at most four times a second
        }

        static readonly Color Mate = new(0.45f, 0.85f, 1f);

        readonly Dictionary<int, Mark> _marks = new();
        readonly HashSet<int> _here = new();   // ids of present players, rebuilt rather than reallocated per pass
        readonly List<int> _gone = new();
        float _nextSweep;

        void LateUpdate()
        {
            Camera cam = GameInfo.CurCamera;
            Player me = Player.LocalPlayer;
            FortressIsland fort = FortressIsland.Instance;
            // Only while the camera is within 96 of the island and no modal is open.
            bool want = (Show == null || Show.Value) && cam && me && Hud.Font
                && fort != null && fort.Exists && !Hud.ModalOpen
                && fort.OnIsland(cam.transform.position, 96f);
            int frame = Time.frameCount;

            if (want)
                for (int i = 0; i < PlayerManager.Players.Count; i++)
                {
                    Player p = PlayerManager.Players[i];
                    if (!p || p == me)
                        continue;
                    Mark m = Get(p);
                    if (Place(m, p, cam))
                        m.Seen = frame;
                }

            foreach (KeyValuePair<int, Mark> kv in _marks)
                if (kv.Value.Seen != frame && kv.Value.Root && kv.Value.Root.gameObject.activeSelf)
                    kv.Value.Root.gameObject.SetActive(false);

            // Marks of players that have left are destroyed every two seconds.
            if (Time.time >= _nextSweep)
                Sweep();
        }

        void Sweep()
        {
            _nextSweep = Time.time + 2f;
            _here.Clear();
            for (int i = 0; i < PlayerManager.Players.Count; i++)
                if (PlayerManager.Players[i])
                    _here.Add(PlayerManager.Players[i].ObjectId);
            _gone.Clear();
            foreach (KeyValuePair<int, Mark> kv in _marks)
                if (!_here.Contains(kv.Key))
                    _gone.Add(kv.Key);
            foreach (int id in _gone)
            {
                if (_marks[id].Root)
                    Destroy(_marks[id].Root.gameObject);
                _marks.Remove(id);
            }
        }

        Mark Get(Player p)
        {
            if (_marks.TryGetValue(p.ObjectId, out Mark m) && m.Root)
                return m;
            m = new Mark { Name = Loot.NameOf(p) };
            m.Root = Hud.Node(Hud.Root, "TeammateMark", new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(10f, 10f));
            m.Group = m.Root.gameObject.AddComponent<CanvasGroup>();
            m.Group.blocksRaycasts = false;
            m.Group.interactable = false;
            m.Dot = Hud.Box(m.Root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(13f, 13f),
                Mate, 3f, "Ui");
            m.Dot.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            m.Arrow = Hud.Icon(m.Root, "Arrow", new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(30f, 30f), Mate);
            m.Text = Hud.Label(m.Root, "", 17f, new Vector2(0.5f, 0.5f), new Vector2(0f, 20f),
                new Vector2(320f, 26f), TextAlignmentOptions.Bottom, Mate);
            m.Dot.enabled = false;
            _marks[p.ObjectId] = m;
            return m;
        }

        // False only when there is nothing to anchor to.
        static bool Place(Mark m, Player p, Camera cam)
        {
            bool down = p.Dying && p.Dying.IsDead;
            Vector3 world;
            if (down)
            {
                Item body = Body(m, p);
                if (!body)
                    return false;
                // A little above the body.
                world = body.transform.position + Vector3.up * 0.9f;
            }
            else if (p.Transform && p.Transform.gameObject.activeInHierarchy)
                world = p.Transform.position + Vector3.up * 2.25f;   // over the head, not the chest
            else
                return false;

            Vector3 vp = cam.WorldToViewportPoint(world);
            float metres = Vector3.Distance(cam.transform.position, world);
            bool edge = vp.z <= 0f || vp.x < 0.03f || vp.x > 0.97f || vp.y < 0.05f || vp.y > 0.95f;

            Vector2 at = new Vector2(vp.x, vp.y);
            if (edge)
            {
                Vector2 d = new Vector2(vp.x - 0.5f, vp.y - 0.5f);
                if (vp.z < 0f)
                    d = -d;                  // behind the camera projects mirrored, so point away rather than along it
                if (d.sqrMagnitude < 1e-4f)
                    d = Vector2.down;
                // Onto a box roughly 90% the viewport, with a little room for the label near the bottom.
                d.Normalize();
                float s = Mathf.Max(Mathf.Abs(d.x) / 0.45f, Mathf.Abs(d.y) / 0.42f);
                at = new Vector2(0.5f + d.x / s, 0.5f + d.y / s);
                m.Arrow.rectTransform.localRotation =
                    Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg + 180f);
                // The label sits on the inward side of the arrow.
                m.Text.rectTransform.anchoredPosition = new Vector2(-d.x * 150f, -d.y * 34f);
            }

            // Pinned by its anchors to the viewport point.
            if (!m.Root.gameObject.activeSelf)
                m.Root.gameObject.SetActive(true);
            m.Root.anchorMin = m.Root.anchorMax = at;
            m.Root.anchoredPosition = Vector2.zero;

            if (edge != m.Edge)
            {
                // Arrow at the edge, dot on screen.
                m.Edge = edge;
                m.Dot.enabled = !edge;
                m.Arrow.enabled = edge;
                if (!edge)
                    m.Text.rectTransform.anchoredPosition = new Vector2(0f, 20f);
            }

            int m2 = Mathf.RoundToInt(metres);
            if (down != m.Down || (m2 != m.Metres && Time.time >= m.NextText))
            {
                m.Down = down;
                m.Metres = m2;
                m.NextText = Time.time + 0.25f;
                // The object can be recycled and named for someone else while the cached mark outlives it.
                m.Name = Loot.NameOf(p);
                Color col = down ? Hud.Bad : Mate;
                m.Text.text = down ? m.Name + "  " + L10n.T("mateDown") + "  " + m2 + "m"
                                   : m.Name + "  " + m2 + "m";
                m.Text.color = col;
                m.Dot.color = col;
                m.Arrow.color = col;
            }

            // Full strength at the edge; a downed mate pulses.
            float a = 1f;
            if (down)
                a = 0.7f + 0.3f * Mathf.Sin(Time.time * 7f);
            else if (!edge)
            {
                a = Mathf.InverseLerp(3f, 7f, metres);   // fades out up close
                Vector2 c = new Vector2(vp.x - 0.5f, vp.y - 0.5f);
                // dimmed near the screen centre within 30m.
                if (c.sqrMagnitude < 0.0064f && metres < 30f)
                    a = Mathf.Min(a, 0.3f);
            }
            m.Group.alpha = a;
            return true;
        }

        // The dead player's body: from the player's own dying state, else a cached or searched-for item.
        static Item Body(Mark m, Player p)
        {
            DeadPlayer fresh = p.Dying ? p.Dying.DeadPlayer : null;
            if (fresh)
                return fresh;
            // The cache is re-checked rather than trusted.
            if (m.Body && m.Body.DeadPlayer && m.Body.DeadPlayer.Player == p)
                return m.Body;
            if (Time.time < m.NextBody)
                return null;
            m.NextBody = Time.time + 0.5f;
            foreach (Item it in ItemManager.Items.Values)
                if (it && it.DeadPlayer && it.DeadPlayer.Player == p)
                {
                    m.Body = it;
                    return it;
                }
            return null;
        }
    }
}
