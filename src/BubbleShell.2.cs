using System.Collections.Generic;
using UnityEngine;

namespace BranoVo {
	public class BubbleShell : MonoBehaviour {
		const int Around = 64, Rows = 32, LineSteps = 128;
		public const float Tall = 0.8f;
		const float LineIn = 0.965f;
		static readonly List<BubbleShell> All = new List<BubbleShell>();
		static Material _mat;

		float _r;
		Mesh _film, _line;
		Vector3[] _fv, _fn, _lv;
		Color32[] _fc, _lc;
		float[] _la;
		Renderer _shown;
		float _nextLine;

		public static void Make(Transform holder, float radius) {
			Vector3 ls = holder.parent ? holder.parent.lossyScale : Vector3.one;
			holder.localScale = new Vector3(1 / ls.x, 1 / ls.y, 1 / ls.z);
			if (!_mat) _mat = BossVfx.Wash(Color.white);
			holder.gameObject.AddComponent<BubbleShell>().Build(radius);
		}

		void Build(float r) {
			_r = r;
			var fp = new List<Vector3>();
			var fn = new List<Vector3>();
			var fi = new List<int>();
			for (int row = 0; row <= Rows; row++) {
				float th = Mathf.PI * (row / (float)Rows - 0.5f);
				for (int col = 0; col <= Around; col++) {
					float phi = 2 * Mathf.PI * col / Around;
					var p = new Vector3(r * Mathf.Cos(th) * Mathf.Cos(phi), r * Tall * Mathf.Sin(th), r * Mathf.Cos(th) * Mathf.Sin(phi));
					fp.Add(p);
					fn.Add(new Vector3(p.x, p.y / (Tall * Tall), p.z).normalized);
					if (col < Around && row < Rows) {
						int a = row * (Around + 1) + col;
						fi.AddRange(new[] { a, a + Around + 1, a + 1, a + 1, a + Around + 1, a + Around + 2 });
					}
				}
			}
			_fv = fp.ToArray();
			_fn = fn.ToArray();
			_fc = new Color32[_fv.Length];
			_film = new Mesh { name = "FortressBubbleFilm" };
			_film.SetVertices(fp);
			_film.colors32 = _fc;
			_film.SetTriangles(fi, 0);
			_film.RecalculateBounds();

			// A flat ring strip just above the ground along the bubble's equator,
			// fading from transparent on the inner edge to bright on the outer.
			fp.Clear();
			fi.Clear();
			var la = new List<float>();
			for (int i = 0; i <= LineSteps; i++) {
				float phi = 2 * Mathf.PI * i / LineSteps;
				var u = new Vector3(Mathf.Cos(phi), 0, Mathf.Sin(phi));
				fp.Add(u * r * LineIn + Vector3.up * 0.12f); la.Add(0);
				fp.Add(u * r + Vector3.up * 0.12f); la.Add(0.55f);
				if (i < LineSteps) { int a = i * 2; fi.AddRange(new[] { a, a + 1, a + 2, a + 2, a + 1, a + 3 }); }
			}
			_lv = fp.ToArray();
			_la = la.ToArray();
			_lc = new Color32[_lv.Length];
			_line = new Mesh { name = "FortressBubbleLine" };
			_line.SetVertices(fp);
			_line.colors32 = _lc;
			_line.SetTriangles(fi, 0);
			_line.RecalculateBounds();

			_shown = WeaponFx.Piece(_film, _mat, transform).GetComponent<Renderer>();
			WeaponFx.Piece(_line, _mat, transform);
		}

		void OnEnable() { All.Add(this); }
		void OnDisable() { All.Remove(this); }

		void OnDestroy() {
			if (_film) Destroy(_film);
			if (_line) Destroy(_line);
		}

		readonly List<Vector4> _others = new List<Vector4>();

		void LateUpdate() {
			// The film repaints only every few frames: far-away shells or the
			// reduced setting get a slower rate, and shells are staggered so
			// they don't all repaint on the same frame.
			var cam = GameInfo.CurCamera ? GameInfo.CurCamera : Camera.main;
			if (!cam || _fv == null) return;
			float far = _r + 40;
			int interval = (cam.transform.position - transform.position).sqrMagnitude > far * far ? 8
				: ClientSettings.Reduced ? 4 : 2;
			if ((Time.frameCount + (GetInstanceID() & 0xffff)) % interval != 0) return;

			// Bubbles that overlap hide the parts of their shells that lie
			// inside the other bubble.
			_others.Clear();
			foreach (var o in All) {
				if (o == this || o._fv == null) continue;
				var d = transform.InverseTransformPoint(o.transform.position);
				if (new Vector2(d.x, d.z).sqrMagnitude < (_r + o._r) * (_r + o._r))
					_others.Add(new Vector4(d.x, d.y, d.z, o._r));  // other's center and radius
			}

			// Every 0.5 s the ground ring's colours are refreshed, fading out
			// where it runs inside a neighbouring bubble.
			if (Time.time >= _nextLine) {
				_nextLine = Time.time + 0.5f;
				for (int i = 0; i < _lv.Length; i++)
					_lc[i] = new Color32(150, 230, 255, (byte)(255 * _la[i] * Keep(_lv[i])));
				_line.colors32 = _lc;
			}

			// Off-screen shells cost no second of painting.
			if (!_shown.isVisible) return;

			Vector3 u = transform.InverseTransformPoint(cam.transform.position);
			bool inside = (u.x * u.x + u.y * u.y / (Tall * Tall) + u.z * u.z) / (_r * _r) < 1;
			Vector3 sun = RenderSettings.sun ? -transform.InverseTransformDirection(RenderSettings.sun.transform.forward) : Vector3.up;
			float t0 = Time.time * 0.9f;
			for (int i = 0; i < _fv.Length; i++) {
				Vector3 p = _fv[i];
				float keep = Keep(p);
				if (keep <= 0) { _fc[i] = default; continue; }
				Vector3 v = (u - p).normalized;
				Vector3 n = _fn[i];
				float facing = Vector3.Dot(n, v);
				float fres = 1 - Mathf.Abs(facing);
				// soap-film colour: the hue shifts with the viewing angle and
				// slowly drifting bands over the surface
				float hue = Mathf.Repeat(0.48f + 0.6f * fres + 0.06f * Mathf.Sin(p.y * 0.6f + t0), 1);
				Color c = Color.HSVToRGB(hue, 0.42f * fres, 1);
				float spec = Mathf.Pow(Mathf.Max(0, Vector3.Dot(Vector3.Reflect(-v, facing >= 0 ? n : -n), sun)), 24f);
				float wave = 0.5f + 0.5f * Mathf.Sin(p.y * 1.3f + (p.x - p.z) * 0.5f + t0 * 2);
				if (inside) c = Color.Lerp(c, Color.HSVToRGB(Mathf.Repeat(0.5f + 0.3f * wave, 1), 0.35f, 1), 0.6f);
				float a = ((inside ? 0.05f + 0.05f * wave : 0.02f) + 0.5f * fres * fres * fres + 0.5f * spec) * keep;
				c = Color.Lerp(c, Color.white, spec);
				_fc[i] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(Mathf.Clamp01(a) * 255));
			}
			_film.colors32 = _fc;
		}

		// How much of a point survives lying inside a neighbouring bubble:
		// points well inside another bubble vanish, those near its surface fade.
		float Keep(Vector3 p) {
			float k = 1;
			foreach (var o in _others) {
				float dx = (p.x - o.x) / o.w, dy = (p.y - o.y) / (o.w * Tall), dz = (p.z - o.z) / o.w;
				float d2 = dx * dx + dy * dy + dz * dz;
				if (d2 < 1) k = Mathf.Min(k, Mathf.SmoothStep(0, 1, (Mathf.Sqrt(d2) - 0.97f) / 0.03f));
			}
			return k;
		}
	}
}
