using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>Boss dressing: each boss gets its own body model, carries a tint of its own colour,
///   swings its parts and trails that colour in the water</summary>
public static class BossLooks
{
    /// <summary>Class models we hand a boss; null where none is handed</summary>
    public static string BodyOf(EnemyKind k) => k switch
    {
        EnemyKind.Warden => "lobster", EnemyKind.Urchin => "seaurchin", EnemyKind.Angler => "anglerfish",
        EnemyKind.Steed => "seahorse", EnemyKind.Stonefish => "stonefish", EnemyKind.Skyfish or EnemyKind.Squadron => "flyingfish",
        EnemyKind.Kraken => "squid", EnemyKind.Voxel or EnemyKind.Glitch => "voxelfish",
        EnemyKind.Koi => "koifish", EnemyKind.Eye => "footsnail", _ => null,
    };

    /// <summary>The turn a boss's body model gets, from its pitch and yaw</summary>
    public static Quaternion Turn(EnemyKind k) => Quaternion.Euler(Pitch(k), Yaw(k), 0);

    public static float Yaw(EnemyKind k) => 0;

    public static float Pitch(EnemyKind k) => 0;

    /// <summary>A boss model is a pile of mesh renderers, so its position and size come from
    ///   amassing their mesh bounds</summary>
    /// <remarks>Skinned meshes are boxed by their local bounds about their root bone</remarks>
    public static Bounds WorldBounds(Transform root)
    {
        bool any = false;
        Bounds b = new Bounds(root.position, Vector3.zero);
        void Add(Matrix4x4 m, Bounds local)
        {
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer or LineRenderer || r.GetComponentInParent<BossGear>()) continue;
            if (r is SkinnedMeshRenderer sk) Add((sk.rootBone ? sk.rootBone : sk.transform).localToWorldMatrix, sk.localBounds);
            else
            {
                var f = r.GetComponent<MeshFilter>();
                if (f is not null && f.sharedMesh) Add(r.transform.localToWorldMatrix, f.sharedMesh.bounds);
            }
        }
        return any ? b : new Bounds(root.position, Vector3.one * 2f);
    }

    /// <summary>Encounter range follows the box of the boss's body meshes</summary>
    public static void FitCollider(Transform root, Transform body)
    {
        var c = root.GetComponentsInChildren<BoxCollider>().FirstOrDefault();
        if (!c) return;
        bool any = false;
        Bounds b = default;
        foreach (var m in body.GetComponentsInChildren<MeshFilter>())
        {
            if (m.GetComponentInParent<BossGear>() || !m.sharedMesh) continue;
            var toLocal = c.transform.worldToLocalMatrix * m.transform.localToWorldMatrix;
            var lb = m.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                var p = toLocal.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        if (any) { c.center = b.center; c.size = b.size; }
    }

    public static Color Colour(EnemyKind k) => k switch
    {
        EnemyKind.Warden => new(1f, 0.55f, 0.2f),      // barnacle orange
        EnemyKind.Urchin => new(1f, 0.3f, 0.85f),      // pink spikes
        EnemyKind.Angler => new(0.3f, 0.9f, 1f),       // lure light
        EnemyKind.Steed => new(1f, 0.85f, 0.4f),       // gold
        EnemyKind.Stonefish => new(0.55f, 1f, 0.3f),
        EnemyKind.Skyfish or EnemyKind.Squadron => new(0.45f, 0.7f, 1f),
        EnemyKind.Kraken => new(0.95f, 0.15f, 0.3f),
        EnemyKind.Voxel or EnemyKind.Glitch => new(0.4f, 1f, 0.6f),
        EnemyKind.Koi => new(1f, 0.6f, 0.15f),
        EnemyKind.Eye => new(1f, 0.08f, 0.12f),
        _ => new(1f, 0.3f, 0.2f),
    };

    // Recolouring means repainting the MODEL: every body keeps its markings and shading,
    //   pushed onto its own colour ramp. `second` is the Koi's second head, painted apart
    //   from the first

    private static (Color[] ramp, float keep) Paint(EnemyKind k, bool second) => k switch
    {
        EnemyKind.Warden => (new[] { new Color(0.22f, 0.07f, 0.04f), new Color(0.7f, 0.2f, 0.07f), new Color(0.95f, 0.5f, 0.15f), new Color(1f, 0.85f, 0.45f) }, 0),
        EnemyKind.Urchin => (new[] { new Color(0.12f, 0.02f, 0.18f), new Color(0.45f, 0.06f, 0.55f), new Color(0.85f, 0.2f, 0.75f), new Color(1f, 0.6f, 0.95f) }, 0),
        EnemyKind.Angler => (new[] { new Color(0.04f, 0.05f, 0.14f), new Color(0.1f, 0.18f, 0.38f), new Color(0.2f, 0.55f, 0.75f), new Color(0.5f, 1f, 1f) }, 0),
        EnemyKind.Steed => (new[] { new Color(0.45f, 0.47f, 0.55f), new Color(0.9f, 0.92f, 0.98f), new Color(1f, 0.86f, 0.45f) }, 0),
        EnemyKind.Stonefish => (new[] { new Color(0.14f, 0.15f, 0.13f), new Color(0.33f, 0.36f, 0.28f), new Color(0.45f, 0.6f, 0.3f), new Color(0.65f, 1f, 0.3f) }, 0),
        EnemyKind.Skyfish or EnemyKind.Squadron => (new[] { new Color(0.08f, 0.12f, 0.24f), new Color(0.32f, 0.48f, 0.75f), new Color(0.95f, 0.96f, 1f) }, 0.2f),
        EnemyKind.Kraken => (new[] { new Color(0.25f, 0.02f, 0.06f), new Color(0.65f, 0.05f, 0.12f), new Color(0.95f, 0.25f, 0.25f), new Color(1f, 0.7f, 0.6f) }, 0),
        // the first koi keeps some of its own markings, the second is painted red to gold
        EnemyKind.Koi => second
            ? (new[] { new Color(0.4f, 0.02f, 0.02f), new Color(0.92f, 0.5f, 0.08f), new Color(1f, 0.95f, 0.55f) }, 0)
            : (new[] { new Color(0.62f, 0.08f, 0.05f), new Color(0.97f, 0.94f, 0.9f), new Color(1f, 0.84f, 0.4f) }, 0.25f),
        EnemyKind.Eye => (new[] { new Color(0.03f, 0.02f, 0.04f), new Color(0.12f, 0.06f, 0.14f), new Color(0.35f, 0.08f, 0.2f), new Color(1f, 0.15f, 0.2f) }, 0),
        _ => (null, 1),
    };

    public static void Dress(Transform root, EnemyKind kind, bool second = false)
    {
        Repaint(root, kind, second);
        foreach (var rb in root.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
        var bn = root.GetComponent<BossBody>();
        if (!bn) bn = root.gameObject.AddComponent<BossBody>();
        bn.Kind = kind;
        // hive and glitch glow through their own bodies - a light parked on them made a bright
        //   square of their flat billboards
        if (kind != EnemyKind.Squadron && kind != EnemyKind.Glitch && !root.Find("BossGlow"))
        {
            var glow = new GameObject("BossGlow").AddComponent<Light>();
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = Vector3.up * 0.3f;
            glow.type = LightType.Point; glow.color = Colour(kind); glow.range = 9; glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
        }
        if (kind == EnemyKind.Eye) BossEye.Dress(root);
        if (kind == EnemyKind.Steed) BossSteed.Dress(root);
    }

    private static void Repaint(Transform root, EnemyKind kind, bool second)
    {
        var (ramp, keep) = Paint(kind, second);
        if (ramp == null) return;

        // A boss is a pile of parts, each sharing a class model's material - recolouring one would
        //   recolour every other enemy of that class, so each gets its own copy to paint
        var own = root.GetComponent<Models.OwnMaterials>();
        if (!own) own = root.gameObject.AddComponent<Models.OwnMaterials>();
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || r.GetComponentInParent<BossGear>()) continue;
            var ms = r.materials;
            foreach (var m in ms)
            {
                if (!own.Mats.Contains(m)) own.Mats.Add(m);
                if (!m.HasProperty("_Colors")) continue;
                // A boss must not paint over its own paint: go back to the class texture the paint
                //   was made from, and paint from that every time
                var tex = m.GetTexture("_Colors");
                if (tex is null) continue;
                if (tex.name.StartsWith("Boss")) tex = Source.TryGetValue(tex, out var s) ? s : tex;

                if (!Painted.TryGetValue((tex, kind, second), out var paint)) Painted[(tex, kind, second)] = paint = Ramp(tex, ramp, keep, kind + (second ? "2" : ""));
                if (paint) { m.SetTexture("_Colors", paint); Source[paint] = tex; }
                // The Eye and the Koi's second head glow faintly; everything else is dark at
                //   depth by design
                if (m.HasProperty("_Emission")) m.SetFloat("_Emission", kind == EnemyKind.Eye || (kind == EnemyKind.Koi && second) ? 0.35f : 0f);
            }
            r.materials = ms;
        }
    }

    /// <summary>The texture's mid-blacks become the colour: pixels are lit by their own luma mapped
    ///   along the shade ramp, while `keep` of the original hue survives so eyes, stripes and the
    ///   cream belly stay readable</summary>
    private static Texture2D Ramp(Texture src, Color[] ramp, float keep, string name)
    {
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(src, rt);
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
        { name = "Boss" + name, filterMode = src.filterMode, wrapMode = src.wrapMode };
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);

        var px = tex.GetPixels();

        // Find the model's own shading range only once the transparent bits are out - counting
        //   transparent pixels as black would fill them with the ramp's brightest colour
        float lo = 1, hi = 0;
        foreach (var p in px)
        {
            if (p.a < 0.5f) continue;
            var lum = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b;
            lo = Mathf.Min(lo, lum);
            hi = Mathf.Max(hi, lum);
        }
        if (hi - lo < 0.05f) { lo = 0; hi = 1; }

        for (int i = 0; i < px.Length; i++)
        {
            var p = px[i];
            var lum = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b;
            var t = Mathf.Clamp01((lum - lo) / (hi - lo)) * (ramp.Length - 1);
            var i0 = Mathf.Min(ramp.Length - 2, Mathf.FloorToInt(t));
            var painted = Color.Lerp(ramp[i0], ramp[i0 + 1], t - i0);
            px[i] = new Color(Mathf.Lerp(painted.r, p.r, keep), Mathf.Lerp(painted.g, p.g, keep), Mathf.Lerp(painted.b, p.b, keep), p.a);
        }
        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    private static readonly System.Collections.Generic.Dictionary<(UnityEngine.Texture, EnemyKind, bool), Texture2D> Painted = new();
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.Texture, UnityEngine.Texture> Source = new();
}

/// <summary>Marks a boss's own gear so bounds, collider fitting and repainting leave it out</summary>
public class BossGear : MonoBehaviour { }

/// <summary>The swim pose and aura: a boss's joints swing harder the faster it goes, and a trail
///   in the boss's colour follows it</summary>
public class BossBody : MonoBehaviour
{
    public EnemyKind Kind;

    private Vector3 _last;
    private float _speed;
    private float _nextAura;
    private float _t;
    private BossSteed _steed;
    private readonly List<(Transform, Quaternion, Vector3, float)> _swing = new();

    private void Start()
    {
        _last = transform.position;
        _steed = GetComponent<BossSteed>();
        if (_steed || GetComponent<BossEye>()) return;   // the Eye drifts and the Steed rides still
        int i = 0;
        foreach (var j in GetComponentsInChildren<HingeJoint>())
            _swing.Add((j.transform, j.transform.localRotation, j.axis, i++ * 0.8f));
        // hinge-less bosses swing their leg bones instead
        if (_swing.Count == 0)
            foreach (var sk in GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var b in sk.bones.Where(b => b && b.name.StartsWith("leg")))
                    _swing.Add((b, b.localRotation, Vector3.forward, i++ * Mathf.PI * 0.5f));
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime; if (dt <= 0) return;
        _speed = Mathf.Lerp(_speed, (transform.position - _last).magnitude / dt, 1 - Mathf.Exp(-4 * dt));
        _last = transform.position;
        _t += dt * (2f + Mathf.Min(10, _speed * 1.2f));
        float angle = Mathf.Lerp(12f, 28f, Mathf.Clamp01(_speed / 6f));
        foreach (var (j, rest, axis, phase) in _swing)
            if (j) j.localRotation = rest * Quaternion.AngleAxis(Mathf.Sin(_t + phase) * angle, axis);

        if (Time.time >= _nextAura)
        {
            _nextAura = Time.time + 0.12f;
            Aura();
        }
    }

    private void Aura()
    {
        var c = BossLooks.Colour(Kind);
        // The Steed gives its own aura point; the Eye's aura spreads wider about it
        var at = _steed ? _steed.AuraPoint() : transform.position + Random.insideUnitSphere * (Kind == EnemyKind.Eye ? 4f : 1.5f * transform.lossyScale.x * 0.1f);
        switch (Kind)
        {
            case EnemyKind.Urchin: case EnemyKind.Koi:
            case EnemyKind.Eye:
                WeaponFx.Emit(BossVfx.Sparks(c), at, 1, Vector3.up, null, 0.12f, null, 0.8f);
                break;
            case EnemyKind.Angler: case EnemyKind.Kraken:
                WeaponFx.Emit(WeaponFx.Bubbles, at, 1, Vector3.up, null, -1, null, -1);
                break;
            case EnemyKind.Stonefish:
                WeaponFx.Emit(BossVfx.Sparks(c), at, 1, Vector3.up, null, 0.1f, null, 0.9f);
                break;
            case EnemyKind.Squadron: break;
            case EnemyKind.Glitch: break;
            default:
                WeaponFx.Emit(BossVfx.Sparks(c), at, 1, Vector3.up, null, 0.08f, null, 0.6f);
                break;
        }
    }
}
