/*
 * Gives each boss kind a borrowed body prefab name, a glow colour and a two-form palette, then
 * dresses a spawned hull. If the boss has a rig, the rig switches its form; otherwise Repaint
 * gives each renderer its own materials and swaps their '_Colors' texture for a palette-remapped
 * copy. Ramp bakes that copy by blitting the source into a temporary render texture, reading it
 * back, and mapping each pixel's luminance across the ramp. Painted caches baked textures, and
 * Source maps each baked texture back to its origin, so a later Recolor always works from the
 * unpainted texture. WorldBounds and FitCollider measure the drawn geometry while skipping
 * anything under a BossGear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>Per-boss look. The live hull keeps its own materials and gets a
/// per-boss copy of its texture with 'Colors' re-mapped onto a colour ramp:
/// shading survives, but the whole body goes through the boss's palette.</summary>
public static class BossLooks
{
    /// <summary>
    /// The key uses the unpainted source texture, so every hull that shares a source texture, kind
    /// and form reuses one bake.
    /// </summary>
    static readonly Dictionary<(Texture, EnemyKind, bool), Texture2D> Painted = new();
    /// <summary>
    /// Maps a baked texture back to the texture it was baked from, so a repaint into the other form
    /// reads the original shading rather than an already ramped copy.
    /// </summary>
    static readonly Dictionary<Texture, Texture> Source = new();

    /// <summary>The prefab whose body a boss copies, or null when it keeps its
    /// own.</summary>
    public static string BodyOf(EnemyKind k)
    {
        // Skyfish and Squadron share a body, as do Voxel and Glitch; kinds not listed fall through
        // to null.
        switch (k)
        {
            case EnemyKind.Warden:
                return "lobster";
            case EnemyKind.Urchin:
                return "seaurchin";
            case EnemyKind.Angler:
                return "anglerfish";
            case EnemyKind.Steed:
                return "seahorse";
            case EnemyKind.Stonefish:
                return "stonefish";
            case EnemyKind.Skyfish:
            case EnemyKind.Squadron:
                return "flyingfish";
            case EnemyKind.Kraken:
                return "squid";
            case EnemyKind.Voxel:
            case EnemyKind.Glitch:
                return "voxelfish";
            case EnemyKind.Koi:
                return "koifish";
            case EnemyKind.Eye:
                return "footsnail";
        }
        return null;
    }

    /// <summary>World rotation for a boss's BODY from its pitch and yaw.</summary>
    public static Quaternion Turn(EnemyKind k) => Quaternion.Euler(Pitch(k), Yaw(k), 0f);

    /// <summary>
    /// Returns zero for every kind, and so does Pitch, which makes Turn the identity rotation.
    /// </summary>
    public static float Yaw(EnemyKind k) => 0f;

    public static float Pitch(EnemyKind k) => 0f;

    /// <summary>World bounds of what is on screen, gear, particles and lines
    /// excluded; a two-unit box at the root when nothing is drawn.</summary>
    public static Bounds WorldBounds(Transform root)
    {
        // The starting bounds are replaced by the first corner found, so the root position is only
        // part of the result when geometry reaches it.
        bool any = false; var b = new Bounds(root.position, Vector3.zero);
        void Add(Matrix4x4 m, Bounds local)
        {
            // The bits of i pick the sign on each axis (bit 0 x, bit 1 y, bit 2 z); for example i
            // = 5 (binary 101) gives the corner (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = local.center + Vector3.Scale(local.extents,
                    new(i % 2 == 0 ? -1 : 1, (i / 2) % 2 == 0 ? -1 : 1, (i / 4) % 2 == 0 ? -1 : 1));
                // All eight corners are transformed, so a rotated or scaled mesh still yields a
                // world box that fully contains it.
                var p = m.MultiplyPoint3x4(c);
                if (!any) { b = new(p, Vector3.zero); any = true; } else b.Encapsulate(p);
            }
        }
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            // Disabled and forced-off renderers, particles, lines and anything under a BossGear
            // are left out of the measurement.
            if (!r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer || r is LineRenderer
                || r.GetComponentInParent<BossGear>()) continue;
            // A skinned mesh's localBounds are relative to its root bone when it has one, so that
            // bone's matrix is used; otherwise the renderer's own transform is used.
            if (r is SkinnedMeshRenderer s) Add((s.rootBone ? s.rootBone : s.transform).localToWorldMatrix, s.localBounds);
            else if (r.GetComponent<MeshFilter>() is { } mf && mf.sharedMesh) Add(r.transform.localToWorldMatrix, mf.sharedMesh.bounds);
        }
        // With nothing measured, the result is a cube centred on the root with extents of 1.
        return any ? b : new Bounds(root.position, Vector3.one * 2f);
    }

    /// <summary>Fit the hull's first BoxCollider around the body's meshes (gear
    /// excluded), measured in the collider's own local space.</summary>
    public static void FitCollider(Transform root, Transform body)
    {
        // Takes the first BoxCollider in hierarchy order, which can be on the root itself; with
        // none, nothing changes.
        var bc = root.GetComponentsInChildren<BoxCollider>().FirstOrDefault();
        if (!bc) return;
        bool any = false; Bounds b = default;
        // Only MeshFilters are visited, so unlike WorldBounds this skips skinned meshes and does
        // not check whether a renderer is enabled.
        foreach (var mf in body.GetComponentsInChildren<MeshFilter>())
        {
            if (mf.GetComponentInParent<BossGear>() || !mf.sharedMesh) continue;
            // Child-local -> collider-local, corners taken over all eight.
            var m = bc.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            var lb = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = lb.center + Vector3.Scale(lb.extents,
                    new(i % 2 == 0 ? -1 : 1, (i / 2) % 2 == 0 ? -1 : 1, (i / 4) % 2 == 0 ? -1 : 1));
                var p = m.MultiplyPoint3x4(c);
                if (!any) { b = new(p, Vector3.zero); any = true; } else b.Encapsulate(p);
            }
        }
        // A body with no usable mesh leaves the collider as it was.
        if (!any) return;
        // The corners were already brought into the collider's local space, including its
        // transform's scale, so center and size can be assigned directly.
        bc.center = b.center;
        bc.size = b.size;
    }

    /// <summary>Accent colour for the boss's glow light.</summary>
    public static Color Colour(EnemyKind k) => k switch
    {
        EnemyKind.Warden => new(1f, 0.55f, 0.2f),
        EnemyKind.Urchin => new(1f, 0.3f, 0.85f),
        EnemyKind.Angler => new(0.3f, 0.9f, 1f),
        EnemyKind.Steed => new(1f, 0.85f, 0.4f),
        EnemyKind.Stonefish => new(0.55f, 1f, 0.3f),
        EnemyKind.Skyfish or EnemyKind.Squadron => new(0.45f, 0.7f, 1f),
        EnemyKind.Kraken => new(0.95f, 0.15f, 0.3f),
        EnemyKind.Voxel or EnemyKind.Glitch => new(0.4f, 1f, 0.6f),
        EnemyKind.Koi => new(1f, 0.6f, 0.15f),
        EnemyKind.Eye => new(1f, 0.08f, 0.12f),
        _ => new(1f, 0.3f, 0.2f),
    };

    /// <summary>The boss's palette as a shadow→light ramp (texture luminance 0–1
    /// maps across it), plus how much of the original texture's colour is kept
    /// on top.</summary>
    private static (Color[] ramp, float keep) Paint(EnemyKind k, bool second) => !second ? k switch
    {
        EnemyKind.Warden => (new[]
        {
            new Color(0.22f, 0.07f, 0.04f), new Color(0.7f, 0.2f, 0.07f), new Color(0.95f, 0.5f, 0.15f), new Color(1f, 0.85f, 0.45f),
        }, 0f),
        EnemyKind.Urchin => (new[]
        {
            new Color(0.12f, 0.02f, 0.18f), new Color(0.45f, 0.06f, 0.55f), new Color(0.85f, 0.2f, 0.75f), new Color(1f, 0.6f, 0.95f),
        }, 0f),
        EnemyKind.Angler => (new[]
        {
            new Color(0.04f, 0.05f, 0.14f), new Color(0.1f, 0.18f, 0.38f), new Color(0.2f, 0.55f, 0.75f), new Color(0.5f, 1f, 1f),
        }, 0f),
        EnemyKind.Steed => (new[]
        {
            new Color(0.45f, 0.47f, 0.55f), new Color(0.9f, 0.92f, 0.98f), new Color(1f, 0.86f, 0.45f),
        }, 0f),
        EnemyKind.Stonefish => (new[]
        {
            new Color(0.14f, 0.15f, 0.13f), new Color(0.33f, 0.36f, 0.28f), new Color(0.45f, 0.6f, 0.3f), new Color(0.65f, 1f, 0.3f),
        }, 0f),
        EnemyKind.Skyfish or EnemyKind.Squadron => (new[]
        {
            new Color(0.08f, 0.12f, 0.24f), new Color(0.32f, 0.48f, 0.75f), new Color(0.95f, 0.96f, 1f),
        }, 0.2f),
        EnemyKind.Kraken => (new[]
        {
            new Color(0.25f, 0.02f, 0.06f), new Color(0.65f, 0.05f, 0.12f), new Color(0.95f, 0.25f, 0.25f), new Color(1f, 0.7f, 0.6f),
        }, 0f),
        EnemyKind.Voxel or EnemyKind.Glitch => (new[]
        {
            new Color(0.03f, 0.12f, 0.08f), new Color(0.15f, 0.6f, 0.35f), new Color(0.55f, 1f, 0.75f),
        }, 0f),
        EnemyKind.Koi => (new[]
        {
            new Color(0.62f, 0.08f, 0.05f), new Color(0.97f, 0.94f, 0.9f), new Color(1f, 0.84f, 0.4f),
        }, 0.25f),
        EnemyKind.Eye => (new[]
        {
            new Color(0.03f, 0.02f, 0.04f), new Color(0.12f, 0.06f, 0.14f), new Color(0.35f, 0.08f, 0.2f), new Color(1f, 0.15f, 0.2f),
        }, 0f),
        _ => (null, 1f),
    } : k switch
    {
        EnemyKind.Warden => (new[]
        {
            new Color(0.05f, 0.02f, 0.01f), new Color(0.5f, 0.06f, 0.02f), new Color(1f, 0.45f, 0.05f), new Color(1f, 0.95f, 0.75f),
        }, 0f),
        EnemyKind.Urchin => (new[]
        {
            new Color(0.05f, 0f, 0.08f), new Color(0.35f, 0.02f, 0.5f), new Color(1f, 0.15f, 0.9f), new Color(1f, 0.9f, 1f),
        }, 0f),
        EnemyKind.Skyfish or EnemyKind.Squadron => (new[]
        {
            new Color(0.02f, 0.04f, 0.1f), new Color(0.2f, 0.45f, 0.9f), new Color(0.7f, 0.95f, 1f), new Color(1f, 1f, 1f),
        }, 0f),
        EnemyKind.Kraken => (new[]
        {
            new Color(0.02f, 0f, 0.02f), new Color(0.4f, 0f, 0.06f), new Color(0.9f, 0.1f, 0.15f), new Color(1f, 0.75f, 0.7f),
        }, 0f),
        EnemyKind.Stonefish => (new[]
        {
            new Color(0.02f, 0.05f, 0.02f), new Color(0.15f, 0.4f, 0.05f), new Color(0.5f, 1f, 0.2f), new Color(0.9f, 1f, 0.75f),
        }, 0f),
        EnemyKind.Angler => (new[]
        {
            new Color(0.01f, 0.01f, 0.03f), new Color(0.02f, 0.1f, 0.2f), new Color(0.2f, 0.9f, 1f), new Color(0.9f, 1f, 1f),
        }, 0f),
        EnemyKind.Steed => (new[]
        {
            new Color(0.15f, 0.08f, 0.02f), new Color(0.6f, 0.35f, 0.05f), new Color(1f, 0.8f, 0.2f), new Color(1f, 1f, 0.85f),
        }, 0f),
        EnemyKind.Voxel or EnemyKind.Glitch => (new[]
        {
            new Color(0.2f, 0f, 0.3f), new Color(0.85f, 0.05f, 0.9f), new Color(0.1f, 1f, 1f), new Color(1f, 1f, 1f),
        }, 0f),
        EnemyKind.Koi => (new[]
        {
            new Color(0.5f, 0.02f, 0f), new Color(1f, 0.55f, 0.05f), new Color(1f, 0.9f, 0.4f), new Color(1f, 1f, 1f),
        }, 0f),
        EnemyKind.Eye => (new[]
        {
            new Color(0.02f, 0f, 0.02f), new Color(0.3f, 0f, 0.05f), new Color(1f, 0.1f, 0.1f), new Color(1f, 0.92f, 0.9f),
        }, 0f),
        _ => (null, 1f),
    };

    /// <summary>Dress a boss body: pose its rig's form (or repaint it), make its
    /// physics kinematic, attach the body and IK components and a glow light in
    /// the boss's colour, then the eye or steed extras.</summary>
    public static void Dress(Transform root, EnemyKind kind, bool second = false)
    {
        // When a rig comes back, the rig handles the form and no texture is repainted; otherwise
        // the hull's textures go through the palette.
        var rig = BossRig.Dress(root, kind);
        if (rig != null) rig.Form(second);
        else Repaint(root, kind, second);
        // Every rigidbody is made kinematic, so physics no longer moves the body's parts.
        foreach (var rb in root.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
        // An existing BossBody is reused, so calling Dress again on the same root adds no second
        // one.
        var bb = root.GetComponent<BossBody>(); if (!bb) bb = root.gameObject.AddComponent<BossBody>();
        bb.Kind = kind; bb.Second = second;
        // BossIk is added only once; on a repeat Dress its Kind keeps its first value.
        if (root.GetComponent<BossIk>() == null)
        {
            var ik = root.gameObject.AddComponent<BossIk>();
            ik.Kind = kind;
        }
        // Squadron and Glitch get no glow, and the name check stops a second light from being
        // added on a repeat Dress.
        if (kind != EnemyKind.Squadron && kind != EnemyKind.Glitch && !root.Find("BossGlow"))
        {
            var glow = new GameObject("BossGlow").AddComponent<Light>();
            // Because the world position is not kept, the 0.3-unit lift is measured from the root.
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = Vector3.up * 0.3f;
            glow.type = LightType.Point;
            glow.color = Colour(kind);
            glow.range = 9f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
        }
        if (kind == EnemyKind.Eye) BossEye.Dress(root);
        if (kind == EnemyKind.Steed) BossSteed.Dress(root);
    }

    /// <summary>Swap the boss hull's painted colours to the first or second
    /// form's palette, live.</summary>
    public static void Recolor(Transform root, EnemyKind kind, bool second)
    {
        // A null or destroyed root is ignored.
        if (!root) return;
        var rig = root.GetComponent<BossRig>();
        // The rig is tried first, then the steed, then the eye; each Form that returns false
        // passes the work on, and Repaint is the last resort.
        if (rig != null) rig.Form(second);
        else
        {
            var steed = root.GetComponent<BossSteed>();
            if (steed == null || !steed.Form(second))
            {
                var eye = root.GetComponent<BossEye>();
                if (eye == null || !eye.Form(second)) Repaint(root, kind, second);
            }
        }
        // BossBody.Second is updated whichever path did the painting.
        var bb = root.GetComponent<BossBody>();
        if (bb) bb.Second = second;
    }

    /// <summary>Give every body mesh its own copies of its materials, with
    /// 'Colors' swapped for a luminance ramp of that same texture. Ramps are
    /// cached per (texture, kind, form).</summary>
    private static void Repaint(Transform root, EnemyKind kind, bool second)
    {
        // Kinds with no palette (the default case) return a null ramp, which leaves the hull
        // untouched and adds no OwnMaterials.
        var (ramp, keep) = Paint(kind, second);
        if (ramp == null) return;
        var own = root.GetComponent<Models.OwnMaterials>(); if (!own) own = root.gameObject.AddComponent<Models.OwnMaterials>();
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || r.GetComponentInParent<BossGear>()) continue;
            // Reading materials hands the renderer its own instances, so the texture swaps below
            // leave shared materials alone; the array is assigned back once the loop ends.
            Material[] mats = r.materials;
            foreach (Material m in mats)
            {
                if (!own.Mats.Contains(m)) own.Mats.Add(m);
                // Each material is recorded once in own.Mats; a material without a '_Colors'
                // texture is recorded but not painted.
                if (!m.HasProperty("_Colors") || m.GetTexture("_Colors") is not Texture src) continue;
                // An already painted texture resolves back to its source before
                // painting again.
                if (src.name.StartsWith("Boss") && Source.TryGetValue(src, out var raw)) src = raw;
                // The key is built from the resolved source, so switching first → second → first
                // form reuses both bakes.
                if (!Painted.TryGetValue((src, kind, second), out var tex))
                    Painted[(src, kind, second)] = tex = Ramp(src, ramp, keep, kind.ToString() + (second ? "2" : ""));
                if (tex) { m.SetTexture("_Colors", tex); Source[tex] = src; }
                // Emission becomes 0.35 for Eye in either form and for Koi in its second form, and
                // 0 for every other kind.
                if (m.HasProperty("_Emission"))
                    m.SetFloat("_Emission", kind == EnemyKind.Eye || (kind == EnemyKind.Koi && second) ? 0.35f : 0f);
            }
            r.materials = mats;
        }
    }

    private static Texture2D Ramp(Texture src, Color[] ramp, float keep, string name)
    {
        // Blit copies the source even when its pixels cannot be read on the CPU; ReadPixels reads
        // the active render texture, so that texture is swapped in here and the previous one is
        // restored afterwards.
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(src, rt);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Repaint relies on the "Boss" prefix to spot an already baked texture.
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = "Boss" + name };
        tex.filterMode = src.filterMode;
        tex.wrapMode = src.wrapMode;
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        // Luminance normalised over the opaque pixels only.
        var px = tex.GetPixels();
        // Only pixels with alpha of at least 0.5 set min and max; with none, max - min stays at -1
        // and the 0–1 fallback below applies.
        float min = 1f, max = 0f;
        foreach (var c in px)
        {
            if (c.a < 0.5f) continue;
            // The standard Rec. 601 luma weights are used here and in the remap loop.
            float l = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            min = Mathf.Min(min, l); max = Mathf.Max(max, l);
        }
        // A near-flat texture keeps the full 0–1 range instead.
        if (max - min < 0.05f) { min = 0f; max = 1f; }
        // Every pixel is remapped, transparent ones too, and its alpha is kept.
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            float l = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            // With a four-colour ramp, a normalised luminance of 0.5 gives u = 1.5 and idx = 1, a
            // halfway blend of ramp[1] and ramp[2]; at full luminance u = 3, and idx is capped at
            // 2 with a blend of 1, giving ramp[3].
            float u = Mathf.Clamp01((l - min) / (max - min)) * (ramp.Length - 1);
            int idx = Mathf.Min(ramp.Length - 2, Mathf.FloorToInt(u));
            var rampC = Color.Lerp(ramp[idx], ramp[idx + 1], u - idx);
            // keep mixes back the original colour; Koi's first form at 0.25 yields 75% ramp colour
            // and 25% texture colour.
            px[i] = new Color(
                Mathf.Lerp(rampC.r, c.r, keep),
                Mathf.Lerp(rampC.g, c.g, keep),
                Mathf.Lerp(rampC.b, c.b, keep), c.a);
        }
        tex.SetPixels(px);
        // Uploads the pixels to the GPU; the texture was created without mipmaps, so none are
        // rebuilt.
        tex.Apply(false);
        return tex;
    }
}
