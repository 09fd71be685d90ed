// Bubble shield for the Fortress boss fight.
//
// The sphere is a squashed film of vertex colours: the film cycles the
// iridescence wheel and brightens toward its rim, and a sun glint rides the
// face it reflects off.
//
// A slow perimeter line runs round the inside of the film. Where bubbles
// overlap, each film is faded out inside the other.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BranoVo
{
    // ------------------------------------------------------------------
    // Bubble shield
    //
    // One film per body, plus a slow perimeter line.
    // ------------------------------------------------------------------

    public class BubbleShell : MonoBehaviour
    {
        /// <summary>
        /// Every enabled shell, so each one can find the others overlapping it.
        /// </summary>
        private static readonly List<BubbleShell> All = new List<BubbleShell>();

        /// <summary>
        /// One material shared by all shells, created on the first Make.
        /// </summary>
        private static Material _mat;
        /// <summary>
        /// The film is a (Rows+1)×(Around+1) = 33×65 grid of 2145 vertices; the line ring uses 129
        /// vertex pairs.
        /// </summary>
        private const int Around = 64, Rows = 32, LineSteps = 128;
        /// <summary>
        /// Vertical squash: the film is 0.8 as tall as it is wide.
        /// </summary>
        public const float Tall = 0.8f;

        private float _r;
        private Mesh _film, _line;
        /// <summary>
        /// CPU copies of positions and normals; only colours are re-uploaded each pass.
        /// </summary>
        private UnityEngine.Vector3[] _fv, _fn, _lv;
        private Color32[] _fc, _lc;
        private float[] _la;
        private Renderer _shown;
        private float _nextLine;
        /// <summary>
        /// The line band runs from 96.5% of the radius out to the rim.
        /// </summary>
        private const float LineIn = 0.965f;

        /// <summary>
        /// For example, a parent scale of 2 gives the holder 0.5, so a radius of 3 stays 3 world
        /// units.
        /// </summary>
        public static void Make(Transform holder, float radius)
        {
            // Undo the parent's scale so the radius is the bubble's own.
            var scale = holder.parent ? holder.parent.lossyScale : Vector3.one;
            holder.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);

            if (_mat == null)
            {
                _mat = BossVfx.Wash(Color.white);
            }
            holder.gameObject.AddComponent<BubbleShell>().Build(radius);
        }

        private void Build(float r)
        {
            _r = r;
            var v = new List<UnityEngine.Vector3>();
            var n = new List<UnityEngine.Vector3>();
            var tris = new List<int>();
            // Rows run pole to pole, and column Around repeats column 0 so the grid closes without
            // sharing seam vertices.
            for (int row = 0; row <= Rows; row++)
            {
                var lat = Mathf.PI * (row / (float)Rows - 0.5f);
                for (int col = 0; col <= Around; col++)
                {
                    var lon = 2f * Mathf.PI * col / Around;
                    var p = new UnityEngine.Vector3(r * Mathf.Cos(lat) * Mathf.Cos(lon),
                        r * Tall * Mathf.Sin(lat), r * Mathf.Cos(lat) * Mathf.Sin(lon));
                    // Ellipsoid normal from the gradient (x, y/Tall², z). These normals are kept
                    // in _fn for the colour pass and are never given to the mesh.
                    v.Add(p); n.Add(new UnityEngine.Vector3(p.x, p.y / (Tall * Tall), p.z).normalized);
                    if (col < Around && row < Rows)
                    {
                        // Two triangles per grid quad, giving 64×32×2 = 4096 in all.
                        int a = row * (Around + 1) + col;
                        tris.AddRange(new[] { a, a + Around + 1, a + 1, a + 1, a + Around + 1, a + Around + 2 });
                    }
                }
            }
            // All colours start as zero, so the film is fully transparent until its first colour
            // pass.
            _fv = v.ToArray(); _fn = n.ToArray(); _fc = new Color32[_fv.Length];
            _film = new Mesh { name = "FortressBubbleFilm" };
            _film.SetVertices(v);
            _film.colors32 = _fc;
            _film.SetTriangles(tris, 0);
            _film.RecalculateBounds();

            // A bright perimeter line hugging the inside of the film.
            v.Clear(); tris.Clear();
            var alpha = new List<float>();
            for (int i = 0; i <= LineSteps; i++)
            {
                var a = 2f * Mathf.PI * i / (float)LineSteps;
                var dir = new UnityEngine.Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // The inner edge has alpha 0 and the outer edge 0.55, so the band fades inward,
                // 0.12 above the centre.
                v.Add(dir * r * LineIn + UnityEngine.Vector3.up * 0.12f); alpha.Add(0f);
                v.Add(dir * r + UnityEngine.Vector3.up * 0.12f); alpha.Add(0.55f);
                if (i < LineSteps)
                {
                    int o = i * 2;
                    tris.AddRange(new[] { o, o + 1, o + 2, o + 2, o + 1, o + 3 });
                }
            }
            _lv = v.ToArray(); _la = alpha.ToArray(); _lc = new Color32[_lv.Length];
            _line = new Mesh { name = "FortressBubbleLine" };
            _line.SetVertices(v);
            _line.colors32 = _lc;
            _line.SetTriangles(tris, 0);
            _line.RecalculateBounds();

            // Only the film's renderer is kept, as the visibility check for the colour pass.
            _shown = WeaponFx.Piece(_film, _mat, transform).GetComponent<Renderer>();
            WeaponFx.Piece(_line, _mat, transform);
        }

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void OnDestroy()
        {
            // Meshes built at runtime are destroyed explicitly along with the shell.
            if (_film) { Destroy(_film); }
            if (_line) { Destroy(_line); }
        }

        // The other bubbles overlapping this one, in this one's space.
        private readonly List<UnityEngine.Vector4> _others = new List<UnityEngine.Vector4>();

        private void LateUpdate()
        {
            var cam = GameInfo.CurCamera ? GameInfo.CurCamera : Camera.main;
            if (!cam || _fv == null) { return; }

            // Far bubbles are recoloured less often.
            float reach = _r + 40f;
            // Beyond r + 40 from the camera, the pass runs every 8th frame; nearer, every 2nd
            // frame, or every 4th when Reduced is set.
            int stride = (cam.transform.position - transform.position).sqrMagnitude
                    > reach * reach ? 8 : (ClientSettings.Reduced ? 4 : 2);
            // The masked instance ID is never negative, and it staggers shells so they recolour on
            // different frames.
            if ((Time.frameCount + (GetInstanceID() & 0xffff)) % stride != 0) { return; }

            _others.Clear();
            foreach (var other in All)
            {
                if (other == this || other._fv == null) { continue; }
                var o = transform.InverseTransformPoint(other.transform.position);
                // Only horizontal distance is tested against the sum of radii. Each hit is packed
                // as its centre in this shell's space plus its radius in w.
                if (new Vector2(o.x, o.z).sqrMagnitude < (_r + other._r) * (_r + other._r))
                {
                    _others.Add(new UnityEngine.Vector4(o.x, o.y, o.z, other._r));
                }
            }

            // The perimeter line: recoloured twice a second.
            if (Time.time >= _nextLine)
            {
                _nextLine = Time.time + 0.5f;
                for (int i = 0; i < _lv.Length; i++)
                {
                    // The line's alpha is multiplied by Keep, so it also vanishes inside
                    // overlapping bubbles. The line is recoloured before the visibility return, so
                    // it keeps fading even when the film is off-screen.
                    _lc[i] = new Color32(150, 230, 255, (byte)(255f * _la[i] * Keep(_lv[i])));
                }
                _line.colors32 = _lc;
            }

            // A bubble nobody can see is not worth its colour pass.
            if (!_shown.isVisible) { return; }

            var eye = transform.InverseTransformPoint(cam.transform.position);
            // Ellipsoid test: a value below 1 means the camera is within the squashed film.
            bool inside = eye.x * eye.x / (_r * _r) + eye.y * eye.y / (_r * _r * Tall * Tall)
                    + eye.z * eye.z / (_r * _r) < 1f;
            // In the bubble's space, so the glint rides the film, not the sky.
            var sun = RenderSettings.sun
                    ? -transform.InverseTransformDirection(RenderSettings.sun.transform.forward)
                    : UnityEngine.Vector3.up;
            float t = Time.time * 0.9f;

            for (int i = 0; i < _fv.Length; i++)
            {
                var p = _fv[i];
                float keep = Keep(p);
                // Fully cut-away vertices go transparent and skip the rest of the shading.
                if (keep <= 0f) { _fc[i] = default; continue; }

                var toEye = (eye - p).normalized;
                var normal = _fn[i];
                float facing = Vector3.Dot(normal, toEye);             // 1 = dead centre, 0 = edge-on
                // Head-on (facing ±1) gives fres 0; edge-on gives fres 1.
                float fres = 1f - Mathf.Abs(facing);                   // iridescence: bright at the rim

                // Soap film: pale head-on, a rainbow wheeling around the rim, driven by where you stand.
                float hue = Mathf.Repeat(0.48f + 0.6f * fres + 0.06f * Mathf.Sin(p.y * 0.6f + t), 1f);
                // Saturation follows fres, so head-on is near white and the rim carries the
                // colour.
                var colour = Color.HSVToRGB(hue, 0.42f * fres, 1f);

                // Glint: the sun reflects off whichever patch is turned towards it.
                var r = Vector3.Reflect(-toEye, facing >= 0f ? normal : -normal);
                // The view ray is reflected off whichever side faces the eye, and the power of 24
                // narrows the glint to a tight spot.
                float glint = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(r, sun)), 24f);
                float seam = 0.5f + 0.5f * Mathf.Sin(p.y * 1.3f + (p.x - p.z) * 0.5f + t * 2f);

                if (inside)          // standing in it: the whole film goes cool
                {
                    colour = Color.Lerp(colour, Color.HSVToRGB(Mathf.Repeat(0.5f + 0.3f * seam, 1f), 0.35f, 1f), 0.6f);
                }

                // Outside, a rim vertex with no glint gives 0.02 + 0.5 = 0.52, or alpha 132;
                // head-on gives 0.02, or alpha 5.
                float strength = ((inside ? 0.05f + 0.05f * seam : 0.02f)
                        + 0.5f * fres * fres * fres
                        + 0.5f * glint) * keep;
                colour = Color.Lerp(colour, Color.white, glint);

                _fc[i] = new Color32((byte)(colour.r * 255f), (byte)(colour.g * 255f),
                        (byte)(colour.b * 255f), (byte)(Mathf.Clamp01(strength) * 255f));
            }
            _film.colors32 = _fc;
        }

        // How much of the film survives inside every bubble it overlaps, smoothed over 3% of
        // radius so the seam is a fillet and not a stair step. Measured in the local Y squash.
        private float Keep(UnityEngine.Vector3 p)
        {
            // Takes the minimum over all overlapping bubbles, so the deepest cut wins; with no
            // others, keep stays 1.
            float keep = 1f;
            foreach (var o in _others)
            {
                float dx = (p.x - o.x) / o.w;
                float dy = (p.y - o.y) / (o.w * Tall);
                float dz = (p.z - o.z) / o.w;
                float d2 = dx * dx + dy * dy + dz * dz;
                if (d2 < 1f)
                {
                    // Distances are normalized to the other bubble's squashed shape. At 0.97 or
                    // less the film is fully cut, and at 0.985 smoothstep gives 0.5.
                    keep = Mathf.Min(keep, Mathf.SmoothStep(0f, 1f, (Mathf.Sqrt(d2) - 0.97f) / 0.03f));
                }
            }
            return keep;
        }
    }
}
