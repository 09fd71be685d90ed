/*
 * The helpers hired at the fish stall. The server keeps one plain agent per hired helper (the
 * count, speed level, basket level and oven live in the vault, so they carry over between runs).
 * Each agent walks from the stall to the nearest thing lying on the island that nobody else is
 * fetching: a corpse the nets could take is carried back and sold at the stall for the team, and
 * anything else (drops, scales, loose items) goes into the vault through Loot.ServerHelperPick.
 * A full basket, or nothing left to fetch, sends it back to the stall. Fish that catch a villager
 * wear it down and knock it out: what it carried is lost and it comes back from the stall later.
 * The last five hired are seagulls, which fly out of reach, move quicker and pick up from
 * farther. The server sends HelperViews five times a second; every client (the host too) draws
 * them with Person bodies or a small gull, each with a plate showing its load. The HelperBuy
 * handler prices and applies the stall's hire, speed, basket, oven and dismiss buttons.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;

namespace BranoVo;

public class Helpers : MonoBehaviour
{
    public static Helpers Instance;

    /// <summary>At most ten helpers: the first five villagers, the rest seagulls.</summary>
    const int MaxHelpers = 10, Villagers = 5, MaxLevel = 40;
    /// <summary>How long a knocked-out helper stays away before it is back from the stall.</summary>
    const int KoSeconds = 20;
    /// <summary>The oven's bonus on the bodies helpers sell, in percent.</summary>
    const int OvenBonus = 50;

    /// <summary>Helpers working on the server.</summary>
    public int DebugCount => _agents.Count;
    /// <summary>Helper bodies this client shows.</summary>
    public int ViewCount => _bodies.Count;

    /// <summary>A negative price means there is nothing more to buy (maxed, owned, or no one to dismiss).</summary>
    public static int PriceOf(byte what, VaultData v)
    {
        if (v == null) return -1;
        switch (what)
        {
            case 0: return v.Helpers >= MaxHelpers ? -1 : v.Helpers < Villagers ? 150 + 50 * v.Helpers : 500 + 100 * (v.Helpers - Villagers);
            case 1: return v.HelperSpeed >= MaxLevel ? -1 : Mathf.RoundToInt(40f * Mathf.Pow(1.1f, v.HelperSpeed));
            case 2: return v.HelperLoad >= MaxLevel ? -1 : Mathf.RoundToInt(50f * Mathf.Pow(1.1f, v.HelperLoad));
            case 3: return v.Oven ? -1 : 800;
            case 4: return v.Helpers > 0 ? 0 : -1;
        }
        return -1;
    }

    /// <summary>Walking speed in m/s at a speed level: 3 at level 0, 9 at level 40.</summary>
    public static float Speed(int level) => 3f + 0.15f * Mathf.Clamp(level, 0, MaxLevel);

    /// <summary>Things a helper carries a trip at a basket level.</summary>
    public static int Basket(int level) => 2 + Mathf.Clamp(level, 0, MaxLevel);

    static Helpers()
    {
        GenericWriter<HelperBuy>.SetWrite((w, v) => w.WriteByte(v.What));
        GenericReader<HelperBuy>.SetRead(r => new HelperBuy { What = r.ReadByte() });
        GenericWriter<HelperViews>.SetWrite((w, v) =>
        {
            var views = v.Views ?? new HelperView[0];
            w.WriteInt32(views.Length);
            foreach (var h in views)
            {
                w.WriteByte(h.Id);
                w.WriteVector3(h.Pos);
                w.WriteSingle(h.Yaw);
                w.WriteByte(h.Load);
                w.WriteByte(h.Cap);
                w.WriteByte(h.Hp);
                w.WriteByte(h.State);
                w.WriteByte(h.Kind);
            }
        });
        GenericReader<HelperViews>.SetRead(r =>
        {
            var views = new HelperView[Mathf.Max(0, r.ReadInt32())];
            for (int i = 0; i < views.Length; i++)
                views[i] = new HelperView
                {
                    Id = r.ReadByte(), Pos = r.ReadVector3(), Yaw = r.ReadSingle(), Load = r.ReadByte(),
                    Cap = r.ReadByte(), Hp = r.ReadByte(), State = r.ReadByte(), Kind = r.ReadByte(),
                };
            return new HelperViews { Views = views };
        });
    }

    void Awake() => Instance = this;

    NetworkManager _registeredOn;
    float _nextSend;

    void Update()
    {
        var nm = InstanceFinder.NetworkManager;
        if (nm && nm != _registeredOn)
        {
            _registeredOn = nm;
            nm.ServerManager.RegisterBroadcast<HelperBuy>(Net.Safe<HelperBuy>((conn, req, ch) =>
            {
                var who = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
                if (who) ServerBuy(who, req.What);
            }));
            nm.ClientManager.RegisterBroadcast<HelperViews>((v, ch) => OnViews(v));
            nm.ServerManager.OnServerConnectionState += a => { if (a.ConnectionState == LocalConnectionState.Starting) ClearAgents(); };
            nm.ClientManager.OnClientConnectionState += a => { if (a.ConnectionState == LocalConnectionState.Starting) ClearBodies(); };
        }
        if (InstanceFinder.IsServerStarted)
        {
            ServerTick(Time.deltaTime);
            if (Time.time >= _nextSend)
            {
                _nextSend = Time.time + 0.2f;
                ServerSend();
            }
        }
        AnimateBodies();
    }

    // ------------------------------------------------------------------ server

    /// <summary>State 0 at the stall, 1 fetching, 2 bringing back, 3 knocked out.</summary>
    const byte Home = 0, Fetch = 1, Back = 2, Out = 3;

    class Agent
    {
        public byte Id;
        public bool Gull;
        public Vector3 Pos;
        public float Yaw;
        public byte State;
        public int Load;
        public int Carried;      // the coins of the bodies in the basket, sold at the stall
        public float Hp = 100f;
        public float BackAt;
        public object Target;
        public Vector3 TargetPos;
        public float NextLook;
    }

    readonly List<Agent> _agents = new List<Agent>();
    readonly HashSet<object> _claimed = new HashSet<object>();
    bool _sentEmpty = true;

    void ClearAgents()
    {
        _agents.Clear();
        _claimed.Clear();
    }

    void ServerBuy(Player who, byte what)
    {
        var fort = FortressIsland.Instance;
        var loot = Loot.Instance;
        if (!loot || !fort || !fort.Exists || !who.Transform) return;
        var v = loot.Vault;
        int price = PriceOf(what, v);
        bool near = (who.Transform.position - fort.MarketPos).sqrMagnitude < 8f * 8f;
        if (near && price >= 0 && (what == 4 || Siege.Instance.ServerTrySpend(Siege.Money(price), true)))
        {
            switch (what)
            {
                case 0: v.Helpers++; break;
                case 1: v.HelperSpeed++; break;
                case 2: v.HelperLoad++; break;
                case 3: v.Oven = true; break;
                case 4: v.Helpers--; break;
            }
            AutoTest.Count("helper_buy_" + what);
        }
        // Sent either way, so a refused click takes back the buyer's preview.
        loot.SaveVault();
    }

    void ServerTick(float dt)
    {
        var fort = FortressIsland.Instance;
        var loot = Loot.Instance;
        if (!fort || !fort.Exists || !loot)
        {
            ClearAgents();
            return;
        }
        var v = loot.Vault;
        int want = Mathf.Clamp(v.Helpers, 0, MaxHelpers);
        var home = fort.MarketPos;
        while (_agents.Count < want)
        {
            int n = _agents.Count;
            _agents.Add(new Agent { Id = (byte)n, Gull = n >= Villagers, Pos = Stand(home, n >= Villagers, false), Yaw = Random.Range(0f, 360f) });
        }
        // Dismissing sends the newest away first, so the seagulls go before the villagers.
        while (_agents.Count > want)
        {
            var gone = _agents[_agents.Count - 1];
            if (gone.Target != null) _claimed.Remove(gone.Target);
            _agents.RemoveAt(_agents.Count - 1);
        }
        if (_agents.Count == 0) return;

        int cap = Basket(v.HelperLoad);
        float speed = Speed(v.HelperSpeed);
        List<Loot.Lying> lying = null;
        foreach (var a in _agents)
        {
            if (a.State == Out)
            {
                if (Time.time < a.BackAt) continue;
                a.State = Home;
                a.Hp = 100f;
                a.Pos = Stand(home, a.Gull, false);
                continue;
            }
            if (!a.Gull && Caught(a, dt))
            {
                if (a.Target != null) _claimed.Remove(a.Target);
                a.Target = null;
                a.State = Out;
                a.Load = 0;
                a.Carried = 0;
                a.BackAt = Time.time + KoSeconds;
                Fx.Announce("helperDown", KoSeconds);
                AutoTest.Count("helper_knocked_out");
                continue;
            }
            if (a.State != Back && a.Load >= cap) Return(a);
            if (a.State != Back && (a.Target == null || !StillThere(a.Target)) && Time.time >= a.NextLook)
            {
                a.NextLook = Time.time + 0.5f;
                if (a.Target != null) _claimed.Remove(a.Target);
                a.Target = null;
                lying ??= loot.ServerLying();
                if (Pick(a, lying, fort)) a.State = Fetch;
                else if (a.Load > 0) Return(a);
                else a.State = Home;
            }
            float step = speed * (a.Gull ? 1.4f : 1f) * dt;
            if (a.State == Fetch && a.Target != null)
            {
                if (Move(a, a.TargetPos, step, a.Gull ? 3f : 1.5f)) Grab(a, loot);
            }
            else if (a.State == Back || a.State == Home)
            {
                if (Move(a, home, step, 2f) && a.State == Back) Unload(a, v, fort);
            }
        }
    }

    /// <summary>A spot by the stall, or the air above it for a gull on the move.</summary>
    static Vector3 Stand(Vector3 at, bool gull, bool flying)
    {
        var p = at + new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f));
        p.y = BossFx.Ground(p) + (gull ? flying ? 3.5f : 0.2f : 0f);
        return p;
    }

    /// <summary>Fish next to a villager wear it down; it gets its breath back when they are gone.</summary>
    static bool Caught(Agent a, float dt)
    {
        bool bitten = FortressPlugin.Alive.Any(c => c && !c.IsDead && VecExt.Flat(c.transform.position - a.Pos).sqrMagnitude < 1.6f * 1.6f
            && Mathf.Abs(c.transform.position.y - a.Pos.y) < 2f);
        a.Hp = Mathf.Clamp(a.Hp + (bitten ? -50f : 10f) * dt, 0f, 100f);
        return a.Hp <= 0f;
    }

    static bool StillThere(object key) =>
        key is Creature c ? c && c.IsSpawned && !c.IsDestroying : key is Item i ? i && i.IsSpawned && !i.IsDestroying && !i.Holder : true;

    /// <summary>The nearest thing on the island that no other helper is after.</summary>
    bool Pick(Agent a, List<Loot.Lying> lying, FortressIsland fort)
    {
        object best = null;
        Vector3 bestPos = default;
        float bestD = float.MaxValue;
        foreach (var l in lying)
        {
            var key = l.Key;
            if (_claimed.Contains(key) || !StillThere(key)) continue;
            float d = (l.Pos - a.Pos).sqrMagnitude;
            if (d < bestD) { bestD = d; best = key; bestPos = l.Pos; }
        }
        if (FortressNet.Instance)
            foreach (var c in FortressNet.Instance.ServerCorpses())
            {
                if (_claimed.Contains(c)) continue;
                var pos = c.transform.position;
                if (!fort.OnIsland(pos, 40f)) continue;
                float d = (pos - a.Pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; bestPos = pos; }
            }
        if (best == null) return false;
        a.Target = best;
        a.TargetPos = bestPos;
        _claimed.Add(best);
        return true;
    }

    void Return(Agent a)
    {
        if (a.Target != null) _claimed.Remove(a.Target);
        a.Target = null;
        a.State = Back;
    }

    /// <summary>Moves towards a point on the ground (a gull flies above it) and says whether it is within reach.</summary>
    static bool Move(Agent a, Vector3 to, float step, float reach)
    {
        var flat = VecExt.Flat(to - a.Pos);
        bool there = flat.magnitude <= reach;
        if (!there)
        {
            var next = a.Pos + flat.normalized * Mathf.Min(step, flat.magnitude);
            float ground = BossFx.Ground(next);
            // A gull keeps to the air on the way and comes down over what it fetches.
            next.y = a.Gull ? Mathf.MoveTowards(a.Pos.y, ground + (flat.magnitude > 4f ? 3.5f : 0.6f), step) : ground;
            a.Pos = next;
            a.Yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        }
        return there;
    }

    /// <summary>A body goes into the basket to be sold; anything else goes straight into the vault.</summary>
    void Grab(Agent a, Loot loot)
    {
        var key = a.Target;
        _claimed.Remove(key);
        a.Target = null;
        a.NextLook = 0f;
        var basket = a.Pos + Vector3.up;
        if (key is Creature c && FortressNet.Instance && FortressNet.Instance.ServerCorpses().Contains(c))
        {
            var from = c.transform.position;
            int value = FortressNet.Instance.ServerTakeCorpse(c);
            if (value <= 0) return;
            a.Carried += value;
            a.Load++;
            Fx.Send(FxKind.Scoop, from, basket);
            AutoTest.Count("helper_body");
            return;
        }
        if (loot.ServerHelperPick(key, basket))
        {
            a.Load++;
            AutoTest.Count("helper_stored");
        }
    }

    /// <summary>At the stall: the bodies are sold for the whole team, grilled first if there is an oven.</summary>
    static void Unload(Agent a, VaultData v, FortressIsland fort)
    {
        if (a.Carried > 0)
        {
            int coins = Mathf.RoundToInt(a.Carried * (v.Oven ? 1f + OvenBonus / 100f : 1f));
            Siege.Instance.ServerPay(coins);
            Fx.Send(FxKind.Sell, fort.CounterPos, fort.CounterPos, 0, coins, 0);
            AutoTest.Count("helper_sold", coins);
        }
        a.Carried = 0;
        a.Load = 0;
        a.State = Home;
    }

    void ServerSend()
    {
        if (_agents.Count == 0 && _sentEmpty) return;
        _sentEmpty = _agents.Count == 0;
        int cap = Loot.Instance ? Basket(Loot.Instance.Vault.HelperLoad) : 0;
        InstanceFinder.ServerManager.Broadcast(new HelperViews
        {
            Views = _agents.Select(a => new HelperView
            {
                Id = a.Id, Pos = a.Pos, Yaw = a.Yaw, Load = (byte)Mathf.Clamp(a.Load, 0, 255), Cap = (byte)Mathf.Clamp(cap, 0, 255),
                Hp = (byte)Mathf.RoundToInt(a.Hp), State = a.State, Kind = (byte)(a.Gull ? 1 : 0),
            }).ToArray(),
        });
    }

    // ------------------------------------------------------------------ client

    class Body
    {
        public Transform Root;
        public Person Person;
        public Transform WingL, WingR;
        public HelperView View;
        public float Walk;
        public float Moving;
        public RectTransform Plate;
        public TextMeshProUGUI Text;
    }

    readonly Dictionary<byte, Body> _bodies = new Dictionary<byte, Body>();
    readonly List<byte> _gone = new List<byte>();

    void ClearBodies()
    {
        foreach (var b in _bodies.Values)
        {
            if (b.Root) Destroy(b.Root.gameObject);
            if (b.Plate) Destroy(b.Plate.gameObject);
        }
        _bodies.Clear();
    }

    void OnViews(HelperViews msg)
    {
        var views = msg.Views ?? new HelperView[0];
        _gone.Clear();
        foreach (var id in _bodies.Keys)
            if (!views.Any(v => v.Id == id)) _gone.Add(id);
        foreach (var id in _gone)
        {
            var b = _bodies[id];
            if (b.Root) Destroy(b.Root.gameObject);
            if (b.Plate) Destroy(b.Plate.gameObject);
            _bodies.Remove(id);
        }
        foreach (var v in views)
        {
            if (!_bodies.TryGetValue(v.Id, out var b) || !b.Root)
                _bodies[v.Id] = b = MakeBody(v);
            b.View = v;
        }
    }

    static Body MakeBody(HelperView v)
    {
        var root = new GameObject("FortressHelper" + (v.Id + 1)).transform;
        root.position = v.Pos;
        root.rotation = Quaternion.Euler(0f, v.Yaw, 0f);
        var b = new Body { Root = root, View = v };
        if (v.Kind == 1) Gull(b);
        else b.Person = Person.Make(root, "Helper" + (v.Id + 1));
        return b;
    }

    /// <summary>A small white gull: body, head, beak and two wings that flap.</summary>
    static void Gull(Body b)
    {
        GameObject Part(PrimitiveType t, Transform parent, Vector3 pos, Vector3 size, Color c)
        {
            var go = GameObject.CreatePrimitive(t);
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = Models.MakeShared(c);
            return go;
        }
        var white = new Color(0.95f, 0.95f, 0.93f);
        var grey = new Color(0.62f, 0.66f, 0.7f);
        Part(PrimitiveType.Sphere, b.Root, new Vector3(0f, 0.25f, 0f), new Vector3(0.26f, 0.24f, 0.5f), white);
        Part(PrimitiveType.Sphere, b.Root, new Vector3(0f, 0.38f, 0.22f), new Vector3(0.17f, 0.17f, 0.17f), white);
        Part(PrimitiveType.Cube, b.Root, new Vector3(0f, 0.37f, 0.34f), new Vector3(0.04f, 0.04f, 0.1f), new Color(1f, 0.65f, 0.15f));
        b.WingL = new GameObject("WingL").transform;
        b.WingL.SetParent(b.Root, false);
        b.WingL.localPosition = new Vector3(-0.1f, 0.3f, 0f);
        Part(PrimitiveType.Cube, b.WingL, new Vector3(-0.28f, 0f, 0f), new Vector3(0.56f, 0.03f, 0.22f), grey);
        b.WingR = new GameObject("WingR").transform;
        b.WingR.SetParent(b.Root, false);
        b.WingR.localPosition = new Vector3(0.1f, 0.3f, 0f);
        Part(PrimitiveType.Cube, b.WingR, new Vector3(0.28f, 0f, 0f), new Vector3(0.56f, 0.03f, 0.22f), grey);
    }

    void AnimateBodies()
    {
        if (_bodies.Count == 0) return;
        var cam = GameInfo.CurCamera;
        float dt = Time.deltaTime;
        foreach (var b in _bodies.Values)
        {
            if (!b.Root) continue;
            var v = b.View;
            var before = b.Root.position;
            b.Root.position = Vector3.Lerp(before, v.Pos, Mathf.Clamp01(dt * 10f));
            float speed = dt > 0f ? VecExt.Flat(b.Root.position - before).magnitude / dt : 0f;
            b.Moving = Mathf.MoveTowards(b.Moving, speed > 0.3f ? 1f : 0f, dt * 4f);
            b.Walk += speed * dt * 3f;
            bool down = v.State == Out;
            var face = Quaternion.Euler(down ? -90f : 0f, v.Yaw, 0f);
            b.Root.rotation = Quaternion.Slerp(b.Root.rotation, face, Mathf.Clamp01(dt * 8f));
            if (b.Person) b.Person.Pose(b.Walk, down ? 0f : b.Moving, v.Load > 0 && !down, 0f, 0f, 0f);
            if (b.WingL)
            {
                float flap = down ? 0f : Mathf.Sin(Time.time * (b.Moving > 0.5f ? 14f : 3f)) * (b.Moving > 0.5f ? 40f : 8f);
                b.WingL.localRotation = Quaternion.Euler(0f, 0f, -flap);
                b.WingR.localRotation = Quaternion.Euler(0f, 0f, flap);
            }
            Plate(b, cam);
        }
    }

    /// <summary>The plate over a helper: its load, or that it is knocked out.</summary>
    static void Plate(Body b, Camera cam)
    {
        bool show = cam && Hud.Font && !Hud.ModalOpen && (b.Root.position - cam.transform.position).sqrMagnitude < 35f * 35f;
        Vector3 at = show ? cam.WorldToScreenPoint(b.Root.position + Vector3.up * (b.View.Kind == 1 ? 0.8f : 2.2f)) : default;
        if (!show || at.z < 0f)
        {
            if (b.Plate) b.Plate.gameObject.SetActive(false);
            return;
        }
        if (!b.Plate)
        {
            b.Plate = Hud.Node(Hud.Root, "HelperPlate", Vector2.zero, Vector2.zero, new Vector2(220f, 28f), new Vector2(0.5f, 0f));
            b.Text = Hud.Label(b.Plate, "", 17f, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(260f, 26f), TextAlignmentOptions.Bottom, null, false, true);
        }
        b.Plate.gameObject.SetActive(true);
        b.Plate.anchorMin = b.Plate.anchorMax = new Vector2(at.x / Screen.width, at.y / Screen.height);
        b.Plate.anchoredPosition = Vector2.zero;
        var v = b.View;
        string text = v.State == Out ? L10n.T("helperKo") : L10n.T(v.Kind == 1 ? "helperGullPlate" : "helperPlate", v.Load, v.Cap);
        if (b.Text.text != text) b.Text.text = text;
        b.Text.color = v.State == Out ? Hud.Bad : v.Load >= v.Cap && v.Cap > 0 ? Hud.Gold : Hud.Ink;
    }
}
