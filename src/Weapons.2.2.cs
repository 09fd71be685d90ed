/*
 * Drives the client side of several weapons: the absorber's dome and held item, its HUD text, the
 * ground aim indicator, and the maths of gatling barrels, boomerang paths, laser heat and claw
 * targeting. The absorber path starts from what the client vault says is stored: Show builds a
 * glass dome on a model, LookOf makes a scaled copy of the stored item's meshes to sit inside it,
 * and AbsorberLines and AbsorberTop turn the same stored item into panel text and a top banner.
 * CastIndicator runs with the held gear and rarity, swapping the absorber for its copied gear
 * through BarGear, and reuses one set of lazily built ring, mark and cone pieces that Put,
 * Grounded and Sector place and shape. The static constructor registers FishNet serializers for
 * the weapon messages, and Awake sets the shared Instance that Drawn and NetOut read.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using TFBGames;
using UnityEngine;
using UnityEngine.Rendering;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    // ---- absorber chamber ---------------------------------------------------------------
    //
    // A clear dome on the model, with the look of whatever was absorbed inside it.

    private void Show(Transform model, byte id)
    {
        // Rebuilds only when the id changed or the old chamber was destroyed; when the model has
        // no entry, old is the default tuple and its null Chamber skips the destroy below.
        if (_chambers.TryGetValue(model, out var old) && old.Id == id && old.Chamber) return;
        if (old.Chamber) Destroy(old.Chamber.gameObject);

        var p = new GameObject("AbsorberChamber").transform;
        p.SetParent(model, false);
        p.localPosition = DomeAt;

        // One glass material is made on first use and shared by every chamber.
        if (!_glass) _glass = BossVfx.Wash(new Color(0.75f, 0.92f, 1f, 0.2f));
        // The sphere is scaled to a diameter of twice DomeR.
        WeaponFx.Piece(WeaponFx.Ball, _glass, p).localScale = Vector3.one * DomeR * 2f;

        // Id 0 stands for nothing stored, so the dome stays empty; a null look from LookOf is also
        // skipped.
        if (id != 0)
        {
            var look = LookOf(id, 0.0825f);
            if (look) { look.SetParent(p, false); look.name = "Look"; }
        }

        // Passing true includes inactive children, so every new piece, the look's parts among
        // them, takes the model's layer and is drawn or culled with it.
        foreach (var t in p.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = model.gameObject.layer;
        _chambers[model] = (id, p);
    }

    /// <summary>
    /// Returns null when the id has no spawnable or the spawnable has no usable mesh; otherwise an
    /// outer root whose Inner child is fitted so the largest side equals size and the centre sits
    /// at the root's origin.
    /// </summary>
    internal static Transform LookOf(byte id, float size)
    {
        var src = GameInfo.GetSpawnable(id);
        if (!src) return null;

        // The fit scale and centring go on Inner, leaving the outer root free for the caller to
        // parent and place.
        var true3d = new GameObject("AbsorbedLook").transform;
        var inner = new GameObject("Inner").transform;
        inner.SetParent(true3d, false);

        // Each renderer's mesh is put on its own GameObject, its pose remapped into the source's frame, and the whole is then fitted to size.

        var w2l = src.transform.worldToLocalMatrix;
        bool got = false;
        Bounds bounds = default;
        // Includes inactive children, but the check below drops disabled renderers and particle,
        // line and trail renderers.
        foreach (var r in src.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
            // Skinned renderers give their shared mesh without posing, other renderers need a
            // MeshFilter, and anything without a mesh is skipped.
            var mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) continue;

            // Multiplying the source's world-to-local by the renderer's local-to-world cancels the
            // source's own world pose, so the copy keeps each part's layout relative to the
            // source.
            var fx = w2l * r.transform.localToWorldMatrix;    // remap the renderer's pose into the source's frame
            var part = new GameObject("Part", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            part.SetParent(inner, false);
            part.localPosition = fx.GetColumn(3);
            part.localRotation = fx.rotation;
            part.localScale = fx.lossyScale;
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            var pr = part.GetComponent<MeshRenderer>();
            // The mesh and materials are shared, not copied, so the look needs no cleanup of its
            // own assets.
            pr.sharedMaterials = r.sharedMaterials;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            var mb = mesh.bounds;
            // The eight corners of the mesh's local box: bit 0 picks the x sign, bit 1 y, bit 2 z,
            // so i = 5 (binary 101) gives +x, -y, +z; each corner goes into the source frame and
            // grows one combined box, the first corner seeding it.
            for (int i = 0; i < 8; i++)
            {
                var c = ((i & 1) == 0 ? -1 : 1) * mb.extents.x * Vector3.right + ((i & 2) == 0 ? -1 : 1) * mb.extents.y * Vector3.up + ((i & 4) == 0 ? -1 : 1) * mb.extents.z * Vector3.forward;
                var p = fx.MultiplyPoint3x4(mb.center + c);
                if (got) bounds.Encapsulate(p);
                else (bounds, got) = (new Bounds(p, Vector3.zero), true);
            }
        }

        if (!got) { Destroy(true3d.gameObject); return null; }

        // The 0.01 floor keeps a flat or tiny mesh from blowing up the scale; a box of 2 by 1 by
        // 0.5 with size 0.0825 gives fit 0.0825 / 2 = 0.04125.
        var fit = size / Mathf.Max(0.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
        inner.localScale = Vector3.one * fit;
        // Shifting by the scaled centre puts the middle of the combined box at the root's origin.
        inner.localPosition = -bounds.center * fit;
        return true3d;
    }

    /// <summary>
    /// Returns the full absorber text and sets banner to a one-line summary; with nothing stored
    /// the banner says empty and the text gives the suck reach.
    /// </summary>
    private string AbsorberLines(Rarity r, out string banner)
    {
        var vault = Loot.Instance.ClientVault;
        var me = Loot.MyKey;
        var stored = vault.AbsorbedOf(me);
        var k = Siege.Instance;
        var mult = Scale;
        // The absorber's weapon value at this rarity times Scale, rounded, is the base the shot
        // and move numbers below are multiplied from.
        var beat = Mathf.RoundToInt(vault.WeaponValue(me, Gear.Absorber, r) * mult);
        if (stored == null) { banner = L10n.T("absorberEmpty"); return L10n.T("absorberEmptyHow", SuckReach(vault, me).ToString("0.#")); }

        var src = GameInfo.GetSpawnable(stored.Id);
        // Falls back to "#" and the raw id when the spawnable cannot be found.
        var named = src ? src.GetName() : "#" + stored.Id;
        string body;

        // A copyable item shows under its own gear's label at its stored rarity, while the effect
        // text uses CopyRarity of that rarity and the absorber's.
        if (Copies(src, out var g, out var or))
        {
            var nr = CopyRarity(or, r);
            named = GearCatalog.Label(g, or);
            body = L10n.T("absorberCopy", GearCatalog.Label(g, nr)) + "\n" + vault.EffectFor(me, g, nr);
        }
        else if (BossTrophies.Is(src, out var tk))
        {
            // Name the move, then its power with the bat's scaling, so the number shown is the number the hit will do.
            body = "<b>" + L10n.T("absMove" + tk)+ "</b>：" + L10n.T("absMoveFx" + tk, Mathf.RoundToInt(beat * MoveMult(tk)));
        }
        else body = L10n.T("absorberShot", Mathf.RoundToInt(beat * ShotMult(stored.Worth)), stored.Worth.ToString("N0"), ShotMult(stored.Worth).ToString("0.#"));

        // The banner keeps only the first line of the body, in smaller type after the name.
        banner = L10n.T("absorberIn", named) + "　<size=80%>" + body.Split('\n')[0] + "</size>";
        return body + "\n" + L10n.T("absorberBoost", 2.5f.ToString("0.#")) + "\n" + L10n.T("absorberSpit", FlingMult(stored.Worth).ToString("0.#"));
    }

    private void AbsorberTop(string banner)
    {
        // A null banner hides the box if it exists and never creates it.
        if (banner == null) { if (_absTop) _absTop.gameObject.SetActive(false); return; }
        if (!_absTop)
        {
            _absTop = Hud.Box(Hud.Root, new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(600f, 46f), Hud.Panel, 16);
            _absTopText = Hud.Label(_absTop.transform, "", 22f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400f, 40f), TMPro.TextAlignmentOptions.Center);
        }
        _absTop.gameObject.SetActive(true);
        // Unchanged text returns early, so the preferred width is measured only when the banner
        // changes.
        if (_absTopText.text == banner) return;
        _absTopText.text = banner;
        // The box width follows the text's preferred width plus 48 of padding; the height stays
        // 46.
        _absTop.rectTransform.sizeDelta = new Vector2(_absTopText.GetPreferredValues(banner).x + 48f, 46f);
    }

    private static Gear BarGear(Gear g)
    {
        // So the bar's FULL TURNS count and aim for the copy, not the empty name
        var me = g == Gear.Absorber && Loot.Instance ? Loot.Instance.ClientVault.AbsorbedOf(Loot.MyKey) : null;
        // Only an absorber holding a copyable item maps to another gear; with no Loot instance or
        // nothing stored, g comes back unchanged.
        return me != null && Copies(GameInfo.GetSpawnable(me.Id), out var cg, out _) ? cg : g;
    }

    // Right button: press, then a repeat every 0.1s while held, and a release; R sends the swap.

    private void AbsorberKeys(bool can)
    {
        var mouse = UnityEngine.InputSystem.Mouse.current;
        var shoot = can && mouse != null && mouse.rightButton.isPressed;
        // The first held frame sends 3, later held frames send 4 no more than once each 0.1
        // seconds, and the frame the press ends sends 5.
        if (shoot && (!_rightHeld || Time.time >= _nextRight)) { Send(_rightHeld ? (byte)4 : (byte)3); _nextRight = Time.time + 0.1f; }
        else if (!shoot && _rightHeld) Send(5);
        // Since shoot includes can, losing permission while held still sends the release next
        // frame.
        _rightHeld = shoot;
        var keys = UnityEngine.InputSystem.Keyboard.current;
        if (can && keys != null && keys.rKey.wasPressedThisFrame) Send(6);
    }

    /// <summary>
    /// False whenever no Instance exists.
    /// </summary>
    public static bool Drawn => Instance && Instance._drawn;

    public static bool NetOut => Instance && Instance._drawn && Instance._net;

    // ---- gatling: more barrels with each rarity step
    public static int GatlingBarrels(Rarity r) => GatlingBarrelBase * ((byte)r + 1);

    // ---- hex layout ---- barrels pack in rings round the centre one, spread so the widest ring still fits the muzzle.
    public static Vector3 GatlingOffset(int i, int barrels, Vector3 d)
    {
        // Ring-ordered hex cell for barrel i; barrel 0 is the centre.
        var hex = HexAxial(i);
        // Rings needed scale with the square root of the barrel count: 12 barrels give
        // ceil(sqrt(4)) = 2, so lift = 0.6 / 2.5 = 0.24 between neighbouring cells.
        var wide = Mathf.CeilToInt(Mathf.Sqrt(barrels / 3f));
        var lift = 0.6f / Mathf.Max(1f, wide + 0.5f);
        var to = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
        // A straight up or down aim has no sideways cross product, so right falls back to world
        // right.
        var right = Vector3.Cross(Vector3.up, to); right = right.sqrMagnitude > 1e-4f ? right.normalized : Vector3.right;
        var far = Vector3.Cross(to, right).normalized;
        // Axial to flat coordinates: q + r/2 along right and r times sqrt(3)/2 along far, the
        // usual hex spacing, then scaled by lift.
        return (right * (hex.x + hex.y * 0.5f) + far * (hex.y * 0.8660254f)) * lift;
    }

    // Spiral ring order: ring 0 is the centre, ring k holds 6k cells.
    private static Vector2 HexAxial(int i)
    {
        int ring = 0;
        while (3 * ring * (ring + 1) + 1 <= i) ring++;
        if (ring == 0) return Vector2.zero; //(i == 0, since ring started at 0)
        // From is the first index in the ring, w the side of six, k the step along it: for i = 8,
        // ring 2 starts at 7, offset 1, so side 0 step 1 gives (1, 1).
        int from = 3 * ring * (ring - 1) + 1, offset = i - from, w = offset / ring, k = offset % ring;
        return w switch { 0 => new Vector2(ring - k, k), 1 => new Vector2(-k, ring), 2 => new Vector2(-ring, ring - k), 3 => new Vector2(-ring + k, -k), 4 => new Vector2(k, -ring), _ => new Vector2(ring, -ring + k) };
    }

    /// <summary>
    /// One entry per boomerang thrown; the default array holds a single 0, one throw straight
    /// ahead.
    /// </summary>
    public static float[] BoomerangFan(Rarity r) => r switch
    {
        Rarity.Legendary => new[] { -15f, -5f, 5f, WaterRange },
        Rarity.Epic => new[] { -10f, 0f, 10f },
        Rarity.Rare => new[] { -6f, 6f },
        _ => new float[1],
    };

    // ---- how far each gun reaches, before mods ----
    public static float RangeOf(Gear g) => g switch
    {
        Gear.Laser => 30f, Gear.Rocket => 40f, Gear.BubbleGun or Gear.Hook => 25f, Gear.StarThrower => 25f,
        Gear.PoisonGas or Gear.Whirlpool or Gear.NetLauncher or Gear.JellyGun or Gear.PufferBomb => 24f,
        Gear.Boomerang => BoomerangRange, Gear.Conch => 10f, Gear.WaterCannon => WaterRange, Gear.LobsterClaw => 12f,
        Gear.SharkWhistle => 14f, Gear.Absorber => 8f, Gear.Gatling => 30f, _ => 0f,
    };

    // which model a gear shows
    public static string ModelName(Gear g) => g switch
    {
        Gear.Laser => "LaserGun", Gear.PoisonGas => "GasGun", Gear.Boomerang => "Boomerang", Gear.SharkWhistle => "SharkWhistle",
        Gear.BubbleGun => "BubbleGun", Gear.Hook => "HookGun", Gear.Whirlpool => "WhirlCannon", Gear.Conch => "Conch",
        _ => g.ToString(),
    };

    // ---- laser heat: the beam warms the longer it is on, then holds at max
    public static float LaserRamp(float seconds, float max = 3f) => Mathf.Min(max, 1f + Mathf.Max(0f, seconds) / 2f * (max - 1f));

    // ---- gatling rate: from the floor at no spin up to the full rate at full spin
    public static float GatlingShots(float spin, float rate = 12f) => rate * Mathf.Lerp(GatlingFloor, 1f, Mathf.Clamp01(spin));

    // ---- boomerang: out with a sine ease, back with a cosine ease ------

    public static Vector3 BoomerangAt(Vector3 a, Vector3 b, float t)
        => t <= BoomerangLeg
            ? Vector3.Lerp(a, b, Mathf.Sin(Mathf.Clamp01(t / BoomerangLeg) * Mathf.PI * 0.5f))
            : Vector3.Lerp(b, a, 1f - Mathf.Cos(Mathf.Clamp01((t - BoomerangLeg) / BoomerangLeg) * Mathf.PI * 0.5f));

    // ---- claw aim -------------------- the nearest body along the ray, within ClawAim of it; failing that, the nearest body
    // within 3.5 inside a 60 degree cone ahead
    public static int ClawPick(Vector3 o, Vector3 end, IList<Vector3> bodies)
    {
        // Returns an index into bodies, or -1 when neither pass finds one.
        var dir = (end - o).normalized;
        var best = -1;
        float along = float.MaxValue;
        for (var i = 0; i < bodies.Count; i++)
        {
            var t = Vector3.Dot(bodies[i] - o, dir);
            // Only bodies ahead of the origin count, and among those close enough to the segment
            // the smallest distance along the aim wins, so a body behind the first is never
            // picked.
            if (t > 0 && t < along && DistToSegment(bodies[i], o, end) <= ClawAim) { along = t; best = i; }
        }
        if (best >= 0) return best;

        var fwd = dir.Flat().normalized;
        // 12.25 is 3.5 squared, so squared lengths compare with no square root; each pick lowers
        // the bar, leaving the nearest.
        var nearest = 12.25f;
        for (var i = 0; i < bodies.Count; i++)
        {
            var to = (bodies[i] - o).Flat();
            // Angle is measured from the flattened aim, so a body passes when less than 60 degrees
            // off it either side.
            if (to.sqrMagnitude > nearest || Vector3.Angle(fwd, to) >= 60f) continue;
            nearest = to.sqrMagnitude;
            best = i;
        }
        return best;
    }
    public static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var d = b - a;
        // The 1e-4 floor covers a and b being the same point, where the result is just the
        // distance to a.
        var t = Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(1e-4f, d.sqrMagnitude));
        return (a + d * t - p).magnitude;
    }

    private void Awake() => Instance = this;

    private static readonly Vector3 DomeAt = new(0f, 0.21f, 0.02f);

    private static readonly float[] LaserHeatSeconds = { 4.5f, 5.5f, 6.5f, 8f };
    private static readonly float[] SharkLife = { WaterRange, 17f, BubblePop, 25f };
    private static readonly float[] WaterTankSeconds = { 3.5f, 4f, 4.5f, 5.5f };
    private static readonly int[] StarCount = { 3, 3, 4, 5 };

    /// <summary>
    /// A Harmony field reference into the manager's private living-creature list, read in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<CreatureManager, List<Creature>> Wild = AccessTools.FieldRefAccess<CreatureManager, List<Creature>>("_aliveCreatures");
    /// <summary>
    /// Shared buffers reused across calls, sized up front to avoid growing.
    /// </summary>
    private static readonly List<Creature> _targets = new(256);
    private static readonly HashSet<Creature> _targetSeen = new();
    // last box per boss, with the time it was seen
    internal static readonly Dictionary<Creature, (float Seen, Bounds Box)> BossBoxes = new();

    /// <summary>
    /// Non-public method looked up by name through Harmony reflection.
    /// </summary>
    private static readonly System.Reflection.MethodInfo OpenSlotMethod = AccessTools.Method(typeof(PlayerInventory), "GetOpenSlot");

    // ---- the heat bar: five stops from red to white ----
    private static readonly Color[] HeatStops = { new(1f, 0.22f, 0.18f), new(0.3f, 1f, 0.35f), new(0.3f, BoomerangLeg, 1f), new(0.75f, 0.35f, 1f), Color.white };

    static Weapons()
    {
        // NetHang is normalized here, so code using it gets a unit direction.
        NetHoop = new Vector3(0f, -0.12f, 0.962f);
        NetHang = new Vector3(0f, -0.954f, -0.301f).normalized;

        // Each reader must read fields in exactly the order its writer wrote them; changing one
        // side alone breaks the message.
        GenericWriter<WeaponFire>.SetWrite((w, v) => { w.WriteByte(v.Phase); w.WriteVector3(v.Origin); w.WriteVector3(v.Dir); });
        GenericReader<WeaponFire>.SetRead(r => new WeaponFire { Phase = r.ReadByte(), Origin = r.ReadVector3(), Dir = r.ReadVector3() });
        // Gear travels as a single byte, so its values must fit in a byte.
        GenericWriter<WeaponState>.SetWrite((w, v) => { w.WriteInt32(v.PlayerId); w.WriteByte((byte)v.Gear); w.WriteSingle(v.Heat); w.WriteSingle(v.ReadyIn); });
        GenericReader<WeaponState>.SetRead(r => new WeaponState { PlayerId = r.ReadInt32(), Gear = (Gear)r.ReadByte(), Heat = r.ReadSingle(), ReadyIn = r.ReadSingle() });
        // The hook's pull - just the target point.
        GenericWriter<HookYank>.SetWrite((w, v) => w.WriteVector3(v.To));
        GenericReader<HookYank>.SetRead(r => new HookYank { To = r.ReadVector3() });
    }

    /// <summary>
    /// Zero when the mark was never built or is hidden.
    /// </summary>
    internal Vector3 DebugCastMark => _castMark && _castMark.gameObject.activeSelf ? _castMark.position : Vector3.zero;
    internal Vector3 DebugLastShark => _sharks.Count > 0 ? _sharks[^1].Pos : Vector3.zero;

    private static bool Lobbed(Gear g) => g is Gear.PoisonGas or Gear.Whirlpool or Gear.NetLauncher or Gear.JellyGun or Gear.PufferBomb;

    private static bool Aimed(Gear g) => g is Gear.BubbleGun or Gear.Hook or Gear.StarThrower or Gear.Boomerang or Gear.LobsterClaw;

    // ---- the indicator --------------------------------------------------------------------------------------------------------
    // You should see what the button will hit: a ring on the ground where the shot lands, grey while the gun cools down
    // and red when the ray runs its full range without hitting anything.

    private void CastIndicator(Gear? held, Rarity r)
    {
        // A null held gear stands in as Laser only so BarGear has a value; the check below hides
        // everything for null anyway.
        var g = BarGear(held ?? Gear.Laser);

        var cam = GameInfo.CurCamera;
        var me = Player.LocalPlayer;
        // Any gear outside whistle, rocket, conch, lobbed or aimed shows nothing, and so does an
        // open modal, building, or a drawn weapon.
        if (held == null || !cam || !me || !me.Transform || _drawn
            || (g != Gear.SharkWhistle && g != Gear.Rocket && g != Gear.Conch && !Lobbed(g) && !Aimed(g)) || Hud.ModalOpen || BuildSystem.Building)
        {
            foreach (var t in new[] { _castRing, _castMark, _castMark2, _castCone }) if (t && t.gameObject.activeSelf) t.gameObject.SetActive(false);
            return;
        }

        // Built once and kept across scene loads; both marks share one material, and ring and cone
        // share the other.
        if (!_castRing)
        {
            _castRingMat = BossVfx.Wash(Color.white); _castMarkMat = BossVfx.Wash(Color.white);
            _castRing = WeaponFx.Piece(BossVfx.Ring(0f), _castRingMat);
            _castMark = WeaponFx.Piece(BossVfx.Ring(0.35f), _castMarkMat);
            _castMark2 = WeaponFx.Piece(BossVfx.Ring(0.35f), _castMarkMat);
            _castCone = WeaponFx.Piece(Sector(30), _castRingMat);
            _coneHalf = 30;
            foreach (var t in new[] { _castRing, _castMark, _castMark2, _castCone }) { t.name = "FortressCastIndicator"; Object.DontDestroyOnLoad(t.gameObject); }
        }

        var vault = Loot.Instance ? Loot.Instance.ClientVault : null;
        var copy = held == Gear.Absorber && vault != null ? vault.AbsorbedOf(Loot.MyKey) : null;
        // The effective rarity of a copied item; only Legendary turns on the extra pieces below.
        var copyR = copy != null && Copies(GameInfo.GetSpawnable(copy.Id), out _, out var cor) ? CopyRarity(cor, r) : r;
        var extra = copyR == Rarity.Legendary;
        // Slot 3 gives the reach multiplier and slot 2 the added radius; no vault means mod value
        // 0 for both.
        var reach = WeaponMods.ReachMult(vault != null ? vault.ModOf(Loot.MyKey, g, 3) : 0);
        var radU = WeaponMods.TraitAdd(g, vault != null ? vault.ModOf(Loot.MyKey, g, 2) : 0);
        // Gear with no cooldown entry gets the default, time 0, and so counts as ready.
        _mine.TryGetValue(g, out var cd);
        var ready = Time.time >= cd.Item2;
        // Swings from 0 to 1 and back, about once a second.
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
        var o = cam.transform.position;
        var dir = cam.transform.forward;
        bool past = false;
        // Reads past when called, which is why Tint is only taken after the branches below have
        // set it.
        Color Tint() => past ? new(1f, 0.42f, 0.3f) : ready ? new(0.35f, 0.85f, 1f) : new(0.62f, 0.64f, 0.68f);
        void Disc(Vector3 p, float radius) => Put(_castRing, p + Vector3.up * 0.08f, new Vector3(radius, 1f, radius));
        void Mark(Transform m, Vector3 at, float size) => Put(m, at + Vector3.up * 0.1f, Vector3.one * size * (1 + 0.2f * pulse));

        if (g == Gear.SharkWhistle)
        {
            var note = Reach(o, dir, 30f);
            // The note point drops to the level surface below it if a raycast within 40 units
            // finds one.
            if (Physics.Raycast(note + Vector3.up * 0.5f, Vector3.down, out var hit, 40f, GameInfo.LevelLayer)) note = hit.point;
            var lead = OnSea(note);
            Disc(lead, 14f * reach);
            Mark(_castMark, lead, 1.3f);
            _castMark2.gameObject.SetActive(extra);
            // The Legendary second mark sits 4 units off the note, at right angles to the
            // flattened aim.
            if (extra) Mark(_castMark2, OnSea(note + Quaternion.Euler(0, 90, 0) * dir.Flat().normalized * 4f), 1.3f);
            Hide(new[] { _castCone });
        }
        else if (Lobbed(g))
        {
            var land = Land(o, dir, RangeOf(g) * reach);
            // Only the net grows at Legendary, by half again; jelly, whirlpool and gas have fixed
            // radii that ignore the radius mod.
            var burst = g switch { Gear.JellyGun => 3f, Gear.Whirlpool => 6f, Gear.PoisonGas => 3f, Gear.NetLauncher => (3.5f + radU) * (extra ? 1.5f : 1f), _ => 3.5f + radU };   // a bigger net at Legendary
            Disc(land, burst);
            Mark(_castMark, land, 0.8f);
            Hide(new[] { _castMark2, _castCone });
        }
        else if (g == Gear.Rocket)
        {
            // The blast point is the first creature along the ray, else the ground at its far end.
            var end = Reach(o, dir, 40f * reach);
            var creature = Along(o, end, 1.2f).FirstOrDefault();
            // Blast point is the first creature found along the ray, else the ground under its far
            // end.
            var hitAt = creature ? (Vector3)creature.transform.position : Grounded(end);
            Disc(hitAt, 3f + radU); Mark(_castMark, hitAt, 0.8f);
            Hide(new[] { _castMark2, _castCone });
        }
        else if (g == Gear.Conch)
        {
            var half = Mathf.RoundToInt(Mathf.Min(80f, 30f + radU));
            // The cone mesh is rebuilt only when the rounded half-angle changes, and the old mesh
            // is destroyed so meshes do not pile up.
            if (half != _coneHalf)
            {
                var old = _castCone.GetComponent<MeshFilter>();
                Object.Destroy(old.sharedMesh);
                old.sharedMesh = Sector(half); _coneHalf = half;
            }
            var cr = 10f * reach;
            Put(_castCone, Grounded(me.Transform.position + Vector3.up) + Vector3.up * 0.08f, new Vector3(cr, 1f, cr));
            var fwd = dir.Flat();
            // A near vertical aim has no flat direction, so the cone keeps its last heading.
            if (fwd.sqrMagnitude > 1e-3f) _castCone.rotation = Quaternion.LookRotation(fwd);
            Hide(new[] { _castRing, _castMark, _castMark2 });
        }
        else
        {
            var range = RangeOf(g) * reach;
            var end = Reach(o, dir, range);
            var hits = Along(o, end, g == Gear.LobsterClaw ? ClawAim : g == Gear.Boomerang ? 1.3f : 0.8f);
            // Past: the ray ran its full range and met no creature on the way
            past = hits.Count == 0 && (end - o).sqrMagnitude >= (range - 0.05f) * (range - 0.05f);
            Mark(_castMark, hits.Count > 0 ? hits[0].transform.position : Grounded(end), ClawAim);
            Hide(new[] { _castRing, _castMark2, _castCone });
        }

        var shown = Tint();
        // Alpha is lower while cooling down, and the mark also pulses on top of its base.
        _castRingMat.color = new Color(shown.r, shown.g, shown.b, ready ? 0.42f : 0.24f);
        _castMarkMat.color = new Color(shown.r, shown.g, shown.b, (ready ? BoomerangLeg : 0.3f) + 0.3f * pulse);
    }

    private static void Put(Transform m, Vector3 at, Vector3 scale)
    {
        // Pieces hidden by earlier frames or branches come back on when placed.
        if (!m.gameObject.activeSelf) m.gameObject.SetActive(true);
        m.position = at; m.localScale = scale;
    }

    // Ground under, floored at its own pool, so a cast that lands over water rests ON it.
    private static Vector3 Grounded(Vector3 p)
    {
        // Casts down from half a unit above, up to 40 units, against the level layer only; a miss
        // keeps the point as given.
        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var hit, 40f, GameInfo.LevelLayer)) p = hit.point;
        // The water height acts as a floor, so a point under the surface is lifted to it.
        p.y = Mathf.Max(p.y, WaterManager.GetWaterHeight(p));
        return p;
    }

    // A fan of triangles about the centre, vertex 0 the shared centre with alpha 0 so the fade runs from it to 1 at the rim.
    private static Mesh Sector(int half)
    {
        // Unit radius; Put scales it to the real reach.
        var vs = new List<Vector3> { Vector3.zero };
        var cs = new List<Color> { new(1f, 1f, 1f, 0f) };
        var ts = new List<int>();
        const int Segs = 24;
        for (var i = 0; i <= Segs; i++)
        {
            // Sine for x and cosine for z centre the fan on +Z, the axis LookRotation aims,
            // spanning -half to +half degrees.
            var a = Mathf.Deg2Rad * Mathf.Lerp(-half, half, i / (float)Segs);
            vs.Add(new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)));
            cs.Add(Color.white);
            // Vertex i + 1 is the rim point of step i, so the 24 triangles each join the centre to
            // two neighbouring rim points.
            if (i > 0) ts.AddRange(new[] { 0, i, i + 1 });
        }
        var m = new Mesh { name = "FortressCone" + half };
        m.SetVertices(vs); m.SetColors(cs); m.SetTriangles(ts, 0); m.RecalculateBounds();
        return m;
    }
}
