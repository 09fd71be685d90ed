/*
 * Builds and animates a humanoid figure under a given parent. Make first tries to clone the game's
 * own character body from a loaded asset, strip it down to transforms and skinned meshes, swap in
 * clothes read by reflection from the SkinManager, and fit it standing at a fixed eye height. If
 * that throws or returns false, the children are destroyed and a fallback figure is assembled from
 * attached model parts. Pose picks the path by whether _body is set. On the dressed path it works
 * from the rest rotations Stand records, so successive calls don't accumulate rotation.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine.InputSystem;
using System.Security.Cryptography;
using Random = System.Random;
using Object = UnityEngine.Object;

namespace BranoVo;

public class Person : MonoBehaviour
{
    /// <summary>
    /// Bones found by name in the dressed copy; all stay null on the fallback path, and _body
    /// doubles as the flag Pose checks.
    /// </summary>
    private Transform _body, _head, _armUL, _armLL, _armUR, _armLR, _legUL, _legLL, _legUR, _legLR, _mouth;
    /// <summary>
    /// Local rotations captured by Stand after the limbs are pointed down; Turn and Reset start
    /// from these.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> _rest = new();
    private Transform[] _eyes = [];
    /// <summary>
    /// Pelvis local position after grounding; the bob in Pose is added to it.
    /// </summary>
    private Vector3 _bodyRest;
    /// <summary>
    /// Only y is used. For example, eyes measured 1.2 above the lowest vertex scale the chain by
    /// 1.58 / 1.2 ≈ 1.317.
    /// </summary>
    public static readonly Vector3 Eyes = new(0f, 1.58f, 0f);       // eye height the dressed body is scaled to

    public static Person Make(Transform parent, string id)
    {
        var t = new GameObject("Person" + id).transform;
        t.SetParent(parent, false);
        var p = t.gameObject.AddComponent<Person>();
        bool dressed = false;
        // A throw from Dress is logged and handled exactly like a false return.
        try { dressed = p.Dress(id); }
        catch (Exception e) { BuildSystem.Log.LogWarning("Couldn't dress " + id + " in the game's body: " + e); }
        if (!dressed)                               // couldn't dress - fall back to the modelled body
        {
            // ToList snapshots the children before destroying them, and clearing _body makes Pose
            // take the fallback path.
            foreach (var c in t.Cast<Transform>().ToList()) Object.DestroyImmediate(c.gameObject);
            p._body = null;
            p.Modelled(id);
        }
        return p;
    }
    // every renderer we own, so a recolor can repaint them
    public GameObject[] Renderers => GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject).ToArray();

    /// <summary>
    /// Maps an id to a private SkinManager field name; any id not listed is treated as a helper.
    /// </summary>
    private static readonly Dictionary<string, string> Keepers = new()
    {
        ["Market"] = "_kioskLady", ["Smith"] = "_grillmaster",
        ["Vault"] = "_military", ["Lighthouse"] = "_lighthouseKeeper",
    };
    private static readonly string[] HelperClothes = { "_swampLady", "_tourist", "_scaredGuyInShorts", "_jacob", "_archer", "_andrei", "_gunStoreClerc", "_scientist" };
    /// <summary>
    /// Shared by every Person. _holder is an inactive object that survives scene loads, so copies
    /// instantiated under it start inactive while they are stripped.
    /// </summary>
    private static GameObject _template, _holder;
    /// <summary>
    /// Searches all loaded skinned renderers, including ones not in any valid scene, for a head
    /// mesh whose parent has Armature and Outfit children. It is cached only once found, so a null
    /// result repeats the search on the next call.
    /// </summary>
    private static GameObject Template()            // the game's own character body, taken from a loaded asset
    {
        if (_template) return _template;
        _template = Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>()
           .Where(r => r && r.sharedMesh && r.sharedMesh.name == "CharacterHead" && !r.gameObject.scene.IsValid()
                       && r.transform.parent && r.transform.parent.Find("Armature") && r.transform.parent.Find("Outfit"))
           .Select(r => r.transform.parent.gameObject)
           // prefer a body whose parts still carry their meshes
           .OrderByDescending(c => c.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(h => h.sharedMesh && h.sharedMesh.name == "LeftHand"))
           .FirstOrDefault();
        return _template;
    }

    private bool Dress(string id)
    {
        var t = Template();
        // The SkinManager singleton is read through its private static field.
        var skins = AccessTools.Field(typeof(SkinManager), "_instance").GetValue(null) as SkinManager;
        if (!t || !skins) return false;
        if (!Keepers.TryGetValue(id, out var field))        // helpers wear the world's own clothes
        {
            // For example, "Helper10" gives 10, so (10 - 1) % 8 = 1 selects "_tourist"; a
            // non-numeric id or a value at or below zero uses 1, selecting "_swampLady".
            int n = int.TryParse(id.Replace("Helper", ""), out var idx) ? Mathf.Max(1, idx) : 1;
            field = HelperClothes[(n - 1) % HelperClothes.Length];
        }
        // An unknown field name yields null through ?. and then the method returns false.
        var worn = AccessTools.Field(typeof(SkinManager), field)?.GetValue(skins) as Clothes;
        if (!worn) return false;
        if (!_holder) { _holder = new GameObject("FortressPersonHolder"); _holder.SetActive(false); Object.DontDestroyOnLoad(_holder); }
        var r = Object.Instantiate(t, _holder.transform, false);
        r.name = "Character";
        // strip every component but the transforms and skinned meshes
        foreach (var c in r.GetComponentsInChildren<Component>(true).Reverse())
        {
            if (!c || c is Transform or SkinnedMeshRenderer) continue;
            Object.DestroyImmediate(c);
        }
        // ToList snapshots the list before deleting; the check skips canvases already destroyed
        // with a parent canvas.
        foreach (var c in r.GetComponentsInChildren<Transform>(true).Where(t => t.name.Contains("Canvas")).ToList())
            if (c) Object.DestroyImmediate(c.gameObject);           // and its canvases
        r.SetActive(false);             // keep the copy hidden while it is fitted
        r.transform.SetParent(transform, false);
        r.transform.localPosition = Vector3.zero;
        r.transform.localRotation = Quaternion.identity;
        // Uses the template's world scale as the copy's local scale under this person.
        r.transform.localScale = t.transform.lossyScale;
        // swap in the chosen outfit, hat and accessory meshes; hide parts without a mesh
        foreach (var renderer in r.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Only renderers named Outfit, Hat or Accessory change mesh; every other renderer
            // keeps its own.
            var mesh = renderer.name == "Outfit" ? worn.OutfitMesh
                : renderer.name == "Hat" ? worn.HatMesh
                : renderer.name == "Accessory" ? worn.AccessoryMesh : renderer.sharedMesh;
            // For example, clothes with no hat mesh leave the Hat renderer hidden.
            if (!mesh) { renderer.gameObject.SetActive(false); continue; }
            renderer.sharedMesh = mesh;
            // widen the bounds to the rig's scale so the body isn't culled
            var root = renderer.rootBone ? renderer.rootBone : renderer.transform;
            // The floor of 0.001 keeps the division finite. For example, a rig scale of 0.01 gives
            // local bounds 500 wide, about 5 in world units.
            float rig = Mathf.Max(0.001f, Mathf.Min(Mathf.Abs(root.lossyScale.x), Mathf.Abs(renderer.transform.lossyScale.x)));
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * (5f / rig));
            renderer.updateWhenOffscreen = false;
            ShaderManager.SetPlayerColors(renderer, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
        }
        // Activated before Stand, which only measures renderers whose objects are active.
        r.SetActive(true);
        // When names repeat, GroupBy keeps the first match instead of letting ToDictionary throw
        // on a duplicate key.
        var bones = r.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
        Transform B(string n) => bones.TryGetValue(n, out var b) ? b : null;
        _body = B("Body"); _head = B("Head"); _mouth = B("MouthLower");
        _armUL = B("ArmUpper_L"); _armLL = B("ArmLower_L"); _armUR = B("ArmUpper_R"); _armLR = B("ArmLower_R");
        _legUL = B("LegUpper_L"); _legLL = B("LegLower_L"); _legUR = B("LegUpper_R"); _legLR = B("LegLower_R");
        _eyes = new[] { B("Eye_L"), B("Eye_R") }.Where(e => e).ToArray();
        // The lower limbs, mouth and eyes are optional because Point and Turn skip nulls; the rest
        // are required.
        if (!_body || !_head || !_armUL || !_armUR || !_legUL || !_legUR) { Destroy(r); return false; }
        // The head renderer may be null, in which case Stand skips the bind-pose reset.
        Stand(r.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .FirstOrDefault(r => r.sharedMesh && r.sharedMesh.name == "CharacterHead"));
        return true;
    }

    /// <summary>
    /// Order matters: reset the bind pose, point the limbs, record the rest rotations, scale to eye
    /// height, then drop the feet to the ground.
    /// </summary>
    private void Stand(SkinnedMeshRenderer head)
    {
        // Converts a direction in the person's space to world space; (-0.04, -1, 0) is almost
        // straight down, tilted slightly left.
        Vector3 Down(float x, float y, float z) => transform.TransformDirection(new Vector3(x, y, z).normalized);
        void Point(Transform b, Vector3 dir)
        {
            if (!b) return;
            // Turns the bone's local up axis, which runs along the limb, onto dir in world space.
            b.rotation = Quaternion.FromToRotation(b.up, dir) * b.rotation;
        }
        float Low()                                     // lowest point of the whole body, in world space
        {
            float low = float.MaxValue;
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.gameObject.activeSelf && r.sharedMesh))
            {
                var mesh = new Mesh();
                // BakeMesh captures the current skinned pose, so the measurement reflects the
                // posed limbs.
                r.BakeMesh(mesh);
                foreach (var v in mesh.vertices) low = Mathf.Min(low, r.transform.TransformPoint(v).y);
                Destroy(mesh);
            }
            return low;
        }

        // put the head mesh's bones back at their bind poses
        if (head && head.sharedMesh && head.sharedMesh.bindposes.Length == head.bones.Length)
        {
            var poses = head.sharedMesh.bindposes;
            foreach (var (b, i) in head.bones.Select((b, i) => (b, i))        // parents before children - the world-space solve needs the parent already placed
                .Where(x => x.Item1).OrderBy(x => Depth(x.Item1)).ToList())
            {
                // A bind pose is the bone's inverse matrix relative to the renderer, so the
                // renderer's world matrix times its inverse gives the bone's world placement.
                var m = head.transform.localToWorldMatrix * poses[i].inverse;
                b.SetPositionAndRotation(m.GetColumn(3), m.rotation);
            }
        }

        Point(_legUL, Down(-0.04f, -1f, 0f));
        Point(_legLL, Down(0f, -1f, 0f));
        Point(_legUR, Down(0.04f, -1f, 0f));
        Point(_legLR, Down(0f, -1f, 0f));
        Point(_armUL, Down(-0.22f, -1f, 0.04f));
        Point(_armLL, Down(-0.06f, -1f, 0.22f));
        Point(_armUR, Down(0.22f, -1f, 0.04f));
        Point(_armLR, Down(0.06f, -1f, 0.22f));
        // Recording the rest pose after pointing means zero angles in Pose reproduce this standing
        // pose.
        foreach (var b in new[] { _body, _head, _mouth, _armUL, _armLL, _armUR, _armLR, _legUL, _legLL, _legUR, _legLR }.Concat(_eyes).Where(b => b))
            _rest[b] = b.localRotation;
        _bodyRest = _body.localPosition;
        // the chain above the pelvis carries the rig's scale
        var chain = _body.parent && _body.parent.parent ? _body.parent.parent : _body.parent;
        // measured with baked meshes, then scaled so the eyes sit at the wanted height
        float low = Low();
        if (low < float.MaxValue && _eyes.Length > 0)
        {
            // Heights of 0.3 or less are left unscaled. After scaling the lowest point moves, so
            // Low runs again.
            float above = _eyes.Average(e => e.position.y) - low;
            if (above > 0.3f) chain.localScale *= Eyes.y / above;
            low = Low();
        }
        // feet on the ground
        if (low < float.MaxValue) _body.position += Vector3.up * (transform.position.y - low);
        _bodyRest = _body.localPosition;
    }
    /// <summary>
    /// Counts ancestors up to the root, used to place parents before children.
    /// </summary>
    private static int Depth(Transform t)
    {
        int d = 0;
        while (t.parent) { t = t.parent; d++; }
        return d;
    }

    /// <summary>
    /// Each call replaces the bone's local rotation rather than adding to it. The parent's current
    /// rotation is read, so parents must be turned before their children.
    /// </summary>
    private void Turn(Transform b, float degrees, Vector3 axis)
    {
        // rotate from the rest pose about an axis given in the person's space
        if (!b || !_rest.TryGetValue(b, out var q0)) return;
        var p0 = b.parent ? b.parent.rotation : Quaternion.identity;
        // p0 * q0 is the bone's world rotation at rest, and its inverse maps the world axis into
        // the bone's rest frame.
        b.localRotation = q0 * Quaternion.AngleAxis(degrees, Quaternion.Inverse(p0 * q0) * transform.TransformDirection(axis));
    }
    private void Reset(Transform b)
    {
        if (b && _rest.TryGetValue(b, out var q)) b.localRotation = q;
    }

    // walk is in radians - stride 0 when still; carry raises the arms; lookYaw/Pitch aim just the head
    public void Pose(float walk, float stride, bool carry, float wave, float lookYaw, float lookPitch)
    {
        if (!_body) { PoseModelled(walk, stride, carry, wave, lookYaw, lookPitch); return; }
        // Resetting first matters because the head and eyes are set by multiplying onto their
        // current rotation.
        foreach (var b in _rest.Keys) Reset(b);

        // For example, walk = π/2 and stride = 1 give swing = 30, turning the left thigh -30° and
        // the right thigh +30°.
        float swing = Mathf.Sin(walk) * 30f * stride;                    // thighs & hands swing about X = the body's right axis
        Turn(_legUL, -swing, Vector3.right);
        Turn(_legUR, swing, Vector3.right);
        // Knees bend only one way. The two knees take opposite halves of a sine offset 1.2 rad
        // from the thighs, so they bend in turn.
        Turn(_legLL, Mathf.Max(0f, Mathf.Sin(walk + 1.2f)) * 40f * stride, Vector3.right);
        Turn(_legLR, Mathf.Max(0f, -Mathf.Sin(walk + 1.2f)) * 40f * stride, Vector3.right);
        if (carry)
        {
            Turn(_armUL, -72f, Vector3.right); Turn(_armUR, -72f, Vector3.right);
            Turn(_armLL, -18f, Vector3.right); Turn(_armLR, -18f, Vector3.right);
        }
        else
        {
            Turn(_armUL, swing * 0.8f, Vector3.right); Turn(_armUR, -swing * 0.8f, Vector3.right);
            // The elbows stay bent at least 8° and bend further as the arms swing.
            Turn(_armLL, -8f - Mathf.Abs(swing) * 0.3f, Vector3.right); Turn(_armLR, -8f - Mathf.Abs(swing) * 0.3f, Vector3.right);
        }
        if (wave > 0f)                                  // 0..1 blend on top of whatever the body's doing
        {
            // Rolls the right arm 150° ± 15° about the person's forward, scaled by wave. This
            // replaces any swing or carry angle on that arm.
            var raise = Quaternion.AngleAxis((150f + Mathf.Sin(Time.time * 12f) * 15f) * wave, transform.forward);
            var r0 = _armUR.parent ? _armUR.parent.rotation : Quaternion.identity;
            _armUR.rotation = raise * r0 * _rest[_armUR];
            Turn(_armLR, -25f * wave, Vector3.right);
            // the mouth opens and closes while waving
            if (_mouth) Turn(_mouth, Mathf.Abs(Mathf.Sin(Time.time * 15f)) * 22f * wave, Vector3.right);
        }
        var r0h = _head.parent ? _head.parent.rotation : Quaternion.identity;
        // Yaw about the person's up, then pitch about its right, applied over the parent's current
        // rotation and the head's rest.
        _head.rotation = Quaternion.AngleAxis(lookYaw, transform.up) * Quaternion.AngleAxis(lookPitch, transform.right) * r0h * _rest[_head];
        // eyes turn up to 40° toward a camera closer than 7 m
        var cam = GameInfo.CurCamera;
        foreach (var e in _eyes)
        {
            // An eye's up axis is treated as its gaze. Without a camera, to equals up and no turn
            // happens.
            var up = e.up; var to = cam ? cam.transform.position - e.position : up;
            // RotateTowards caps the turn; a camera 60° off the gaze turns the eye only 40°.
            if (cam && to.magnitude < 7f) e.rotation = Quaternion.FromToRotation(up, Vector3.RotateTowards(up, to.normalized, 40f * Mathf.Deg2Rad, 0f)) * e.rotation;
        }
        // bob along the person's up axis, expressed in the pelvis parent's space
        _body.localPosition = _bodyRest + _body.parent.InverseTransformVector(transform.up *
            (Mathf.Abs(Mathf.Sin(walk)) * 0.035f * stride                   // gait bob
             + 0.006f * Mathf.Sin(Time.time * 2.1f)));                      // standing sway
    }

    // fallback body built from attached models
    private Transform _oBody, _oHead, _oArmL, _oArmR, _oLegL, _oLegR;
    private void Modelled(string id)
    {
        int n;
        // For example, "Helper5" gives (5 - 1) % 3 + 1 = 2, reusing the "Helper2" model;
        // Substring(6) skips the "Helper" prefix.
        string part = id.StartsWith("Helper") ? "Helper" + ((Mathf.Max(1, int.TryParse(id.Substring(6), out n) ? n : 1) - 1) % 3 + 1) : id;        // "Helper4" -> same model as "Helper1"
        Transform Part(string name, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            t.localPosition = at;
            // The model key joins the prefix, part and name, for example "PersonHelper2Head".
            Models.Attach("Person" + part + name, t, 0.2f * Vector3.one, default, true, false);
            return t;
        }
        _oBody = Part("Body", Vector3.zero);
        _oHead = Part("Head", new Vector3(0f, 1.45f, 0f));
        _oArmL = Part("ArmL", new Vector3(-0.19f, 1.38f, 0f));
        _oArmR = Part("ArmR", new Vector3(0.19f, 1.38f, 0f));
        _oLegL = Part("LegL", new Vector3(-0.085f, 0.92f, 0f));
        _oLegR = Part("LegR", new Vector3(0.085f, 0.92f, 0f));
    }

    private void PoseModelled(float walk, float stride, bool carry, float wave, float lookYaw, float lookPitch)
    {
        if (!_oBody) return;
        // Uses a slightly smaller swing than the dressed body, with the left and right legs
        // mirrored.
        float swing = Mathf.Sin(walk) * 28f * stride;
        _oLegL.localRotation = Quaternion.Euler(swing, 0f, 0f);
        _oLegR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        if (carry) _oArmL.localRotation = _oArmR.localRotation = Quaternion.Euler(-60f, 0f, 0f);
        else
        {
            _oArmL.localRotation = Quaternion.Euler(-swing * 0.8f, 0f, -6f);
            _oArmR.localRotation = Quaternion.Euler(swing * 0.8f, 0f, 6f);
        }
        if (wave > 0f)
            _oArmR.localRotation = Quaternion.Slerp(_oArmR.localRotation,
                Quaternion.Euler(0f, 0f, 150f + Mathf.Sin(Time.time * 12f) * 18f), wave);
        _oHead.localRotation = Quaternion.Euler(lookPitch, lookYaw, 0f);
        // The bob here is absolute and has no standing sway.
        _oBody.localPosition = Vector3.up * Mathf.Abs(Mathf.Sin(walk)) * 0.035f * stride;
    }
}
