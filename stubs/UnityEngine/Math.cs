// Stand-in for UnityEngine (UnityEngine.CoreModule): vector, quaternion, matrix, colour and random maths.
// Unity's conventions: left-handed, Y up, Euler angles applied Z, then X, then Y.
using System;
using System.Collections.Generic;
using System.Globalization;
using F = System.MathF;

namespace UnityEngine {
  public struct Vector2 : IEquatable<Vector2> {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 up => new(0, 1);
    public static Vector2 down => new(0, -1);
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => F.Sqrt(sqrMagnitude);
    public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public void Normalize() => this = normalized;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public bool Equals(Vector2 o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x.ToString("F2", CultureInfo.InvariantCulture)}, {y.ToString("F2", CultureInfo.InvariantCulture)})";
  }

  public struct Vector3 : IEquatable<Vector3> {
    const float kEpsilon = 1e-5f;
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
    public float this[int i] {
      get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
      set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
    }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 left => new(-1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 back => new(0, 0, -1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => F.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { float m = magnitude; return m > kEpsilon ? this / m : zero; } }
    public void Normalize() => this = normalized;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(F.Min(a.x, b.x), F.Min(a.y, b.y), F.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(F.Max(a.x, b.x), F.Max(a.y, b.y), F.Max(a.z, b.z));
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta) {
      Vector3 d = target - current; float m = d.magnitude;
      return m <= maxDistanceDelta || m == 0f ? target : current + d / m * maxDistanceDelta;
    }
    public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta) {
      float mc = current.magnitude, mt = target.magnitude;
      if (mc < kEpsilon || mt < kEpsilon) return MoveTowards(current, target, maxMagnitudeDelta);
      Vector3 from = current / mc, to = target / mt;
      float angle = F.Acos(Mathf.Clamp(Dot(from, to), -1f, 1f));
      float mag = Mathf.MoveTowards(mc, mt, maxMagnitudeDelta);
      if (angle <= maxRadiansDelta || angle < 1e-6f) return to * mag;
      Vector3 axis = Cross(from, to);
      if (axis.sqrMagnitude < 1e-12f) axis = Cross(from, F.Abs(from.x) < 0.9f ? right : up);
      return Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * from * mag;
    }
    public static Vector3 ClampMagnitude(Vector3 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;
    public static Vector3 Reflect(Vector3 inDirection, Vector3 inNormal) => inDirection - 2f * Dot(inNormal, inDirection) * inNormal;
    public static float Angle(Vector3 from, Vector3 to) {
      float d = F.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
      return d < 1e-15f ? 0f : F.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
    public override bool Equals(object o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => ToString("F2");
    public string ToString(string f) => $"({x.ToString(f, CultureInfo.InvariantCulture)}, {y.ToString(f, CultureInfo.InvariantCulture)}, {z.ToString(f, CultureInfo.InvariantCulture)})";
  }

  public struct Vector4 : IEquatable<Vector4> {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Vector4 zero => new(0, 0, 0, 0);
    public float sqrMagnitude => x * x + y * y + z * z + w * w;
    public static Vector4 operator -(Vector4 a, Vector4 b) => new(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
    public static bool operator ==(Vector4 a, Vector4 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
    public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0);
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    public bool Equals(Vector4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object o) => o is Vector4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"({x.ToString("F2", CultureInfo.InvariantCulture)}, {y.ToString("F2", CultureInfo.InvariantCulture)}, {z.ToString("F2", CultureInfo.InvariantCulture)}, {w.ToString("F2", CultureInfo.InvariantCulture)})";
  }

  public struct Quaternion : IEquatable<Quaternion> {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public Quaternion normalized { get { float m = F.Sqrt(Dot(this, this)); return m < Mathf.Epsilon ? identity : new(x / m, y / m, z / m, w / m); } }
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static Quaternion AngleAxis(float angle, Vector3 axis) {
      if (axis.sqrMagnitude < 1e-12f) return identity;
      axis = axis.normalized; float h = angle * Mathf.Deg2Rad * 0.5f, s = F.Sin(h);
      return new(axis.x * s, axis.y * s, axis.z * s, F.Cos(h));
    }
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
    public Vector3 eulerAngles {
      get {
        // R = Ry * Rx * Rz: m12 = -sin x, m02/m22 give y, m10/m11 give z.
        float m12 = 2f * (y * z - w * x), m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
        float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z), m20 = 2f * (x * z - w * y), m00 = 1f - 2f * (y * y + z * z);
        float ax = F.Asin(Mathf.Clamp(-m12, -1f, 1f)), ay, az;
        if (F.Abs(m12) < 0.99999f) { ay = F.Atan2(m02, m22); az = F.Atan2(m10, m11); } else { ay = F.Atan2(-m20, m00); az = 0f; }
        return new(Angle360(ax), Angle360(ay), Angle360(az));
      }
    }
    static float Angle360(float rad) { float d = Mathf.Repeat(rad * Mathf.Rad2Deg, 360f); return d >= 360f ? 0f : d; }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
      // A zero forward gives identity without the warning Unity logs for a zero viewing vector.
      if (forward.sqrMagnitude < 1e-12f) return identity;
      Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f);
      if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
      r = r.normalized; Vector3 u = Vector3.Cross(f, r);
      return FromBasis(r, u, f);
    }
    internal static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f) {
      // columns r, u, f form the rotation matrix
      float tr = r.x + u.y + f.z; Quaternion q;
      if (tr > 0f) { float s = F.Sqrt(tr + 1f) * 2f; q = new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s); }
      else if (r.x > u.y && r.x > f.z) { float s = F.Sqrt(1f + r.x - u.y - f.z) * 2f; q = new(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
      else if (u.y > f.z) { float s = F.Sqrt(1f + u.y - r.x - f.z) * 2f; q = new((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s); }
      else { float s = F.Sqrt(1f + f.z - r.x - u.y) * 2f; q = new((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s); }
      return q.normalized;
    }
    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) {
      Vector3 a = fromDirection.normalized, b = toDirection.normalized, axis = Vector3.Cross(a, b);
      if (axis.sqrMagnitude < 1e-12f) {
        if (Vector3.Dot(a, b) > 0f) return identity;
        axis = Vector3.Cross(a, F.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up);
        return AngleAxis(180f, axis);
      }
      return AngleAxis(Vector3.Angle(a, b), axis);
    }
    public static float Angle(Quaternion a, Quaternion b) { float d = F.Min(F.Abs(Dot(a, b)), 1f); return d > 0.999999f ? 0f : F.Acos(d) * 2f * Mathf.Rad2Deg; }
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
    static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t) {
      float d = Dot(a, b);
      if (d < 0f) { b = new(-b.x, -b.y, -b.z, -b.w); d = -d; }
      float ka, kb;
      if (d > 0.9995f) { ka = 1f - t; kb = t; }
      else { float th = F.Acos(Mathf.Clamp(d, -1f, 1f)), s = F.Sin(th); ka = F.Sin((1f - t) * th) / s; kb = F.Sin(t * th) / s; }
      return new Quaternion(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb).normalized;
    }
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) {
      float angle = Angle(from, to);
      return angle == 0f ? to : SlerpUnclamped(from, to, F.Min(1f, maxDegreesDelta / angle));
    }
    public static Quaternion operator *(Quaternion l, Quaternion r) => new(
      l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y, l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z,
      l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x, l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) {
      // v + 2w(u x v) + 2u x (u x v), u = (x, y, z)
      Vector3 u = new(q.x, q.y, q.z), t = 2f * Vector3.Cross(u, v);
      return v + q.w * t + Vector3.Cross(u, t);
    }
    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object o) => o is Quaternion q && Equals(q);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"({x.ToString("F5", CultureInfo.InvariantCulture)}, {y.ToString("F5", CultureInfo.InvariantCulture)}, {z.ToString("F5", CultureInfo.InvariantCulture)}, {w.ToString("F5", CultureInfo.InvariantCulture)})";
  }

  public struct Matrix4x4 {
    // Unity's field names: m<row><column>.
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    public Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3) {
      m00 = c0.x; m10 = c0.y; m20 = c0.z; m30 = c0.w; m01 = c1.x; m11 = c1.y; m21 = c1.z; m31 = c1.w;
      m02 = c2.x; m12 = c2.y; m22 = c2.z; m32 = c2.w; m03 = c3.x; m13 = c3.y; m23 = c3.z; m33 = c3.w;
    }
    public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
    public float this[int i] {
      get => i switch { 0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31, 8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33, _ => throw new IndexOutOfRangeException() };
      set { switch (i) { case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break; case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
          case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break; case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break; default: throw new IndexOutOfRangeException(); } }
    }
    public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
    public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
    public Vector4 GetRow(int i) => new(this[i, 0], this[i, 1], this[i, 2], this[i, 3]);
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
      Vector3 r = q * Vector3.right * s.x, u = q * Vector3.up * s.y, f = q * Vector3.forward * s.z;
      return new(new Vector4(r.x, r.y, r.z, 0), new Vector4(u.x, u.y, u.z, 0), new Vector4(f.x, f.y, f.z, 0), new Vector4(pos.x, pos.y, pos.z, 1));
    }
    public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar) {
      float c = 1f / F.Tan(fov * Mathf.Deg2Rad * 0.5f), d = zNear - zFar;
      return new() { m00 = c / aspect, m11 = c, m22 = (zFar + zNear) / d, m23 = 2f * zFar * zNear / d, m32 = -1f };
    }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
      Matrix4x4 m = default;
      for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
      return m;
    }
    public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new(
      m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w, m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
      m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w, m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
    public Vector3 MultiplyPoint3x4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    public Matrix4x4 inverse {
      get {
        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero, as in Unity.
        float[,] a = new float[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1f; }
        for (int c = 0; c < 4; c++) {
          int p = c; for (int r = c + 1; r < 4; r++) if (F.Abs(a[r, c]) > F.Abs(a[p, c])) p = r;
          if (F.Abs(a[p, c]) < 1e-12f) return default;
          for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
          float d = a[c, c]; for (int k = 0; k < 8; k++) a[c, k] /= d;
          for (int r = 0; r < 4; r++) if (r != c) { float f = a[r, c]; if (f != 0f) for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
        }
        Matrix4x4 m = default; for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = a[r, c + 4]; return m;
      }
    }
    public Vector3 lossyScale {
      get {
        Vector3 x = GetColumn(0), y = GetColumn(1), z = GetColumn(2);
        float sx = x.magnitude; if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) sx = -sx;
        return new(sx, y.magnitude, z.magnitude);
      }
    }
    public Quaternion rotation {
      get {
        Vector3 s = lossyScale;
        if (s.x == 0f || s.y == 0f || s.z == 0f) return Quaternion.identity;
        return Quaternion.FromBasis((Vector3)GetColumn(0) / s.x, (Vector3)GetColumn(1) / s.y, (Vector3)GetColumn(2) / s.z);
      }
    }
    /// <summary>
    /// The numbers follow the current culture here. Unity formats matrix and rect text with the
    /// invariant culture.
    /// </summary>
    public override string ToString() { var sb = new System.Text.StringBuilder(); for (int r = 0; r < 4; r++) sb.AppendLine($"{this[r, 0]:F5}\t{this[r, 1]:F5}\t{this[r, 2]:F5}\t{this[r, 3]:F5}"); return sb.ToString(); }
  }

  public struct Color : IEquatable<Color> {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) {}
    public float this[int i] {
      get => i switch { 0 => r, 1 => g, 2 => b, 3 => a, _ => throw new IndexOutOfRangeException() };
      set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException(); } }
    }
    public static Color white => new(1, 1, 1, 1);
    public static Color black => new(0, 0, 0, 1);
    public static Color clear => new(0, 0, 0, 0);
    public static Color gray => new(0.5f, 0.5f, 0.5f, 1);
    public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
    public float maxColorComponent => F.Max(F.Max(r, g), b);
    public Color linear => new(ToLinear(r), ToLinear(g), ToLinear(b), a);
    public Color gamma => new(ToGamma(r), ToGamma(g), ToGamma(b), a);
    static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : c < 1f ? F.Pow((c + 0.055f) / 1.055f, 2.4f) : F.Pow(c, 2.2f);
    static float ToGamma(float c) => c <= 0f ? 0f : c <= 0.0031308f ? 12.92f * c : c < 1f ? 1.055f * F.Pow(c, 1f / 2.4f) - 0.055f : F.Pow(c, 0.45454545f);
    public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
    public static Color HSVToRGB(float H, float S, float V) {
      if (S == 0f) return new(V, V, V);
      float h = (H - F.Floor(H)) * 6f; int i = (int)F.Floor(h); float f = h - i;
      float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
      return i switch { 0 => new(V, t, p), 1 => new(q, V, p), 2 => new(p, V, t), 3 => new(p, q, V), 4 => new(t, p, V), _ => new(V, p, q) };
    }
    public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator -(Color x, Color y) => new(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
    public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
    public static Color operator *(float d, Color x) => x * d;
    public static Color operator /(Color x, float d) => new(x.r / d, x.g / d, x.b / d, x.a / d);
    public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
    public static bool operator !=(Color x, Color y) => !(x == y);
    public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);
    public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override bool Equals(object o) => o is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => $"RGBA({r.ToString("F3", CultureInfo.InvariantCulture)}, {g.ToString("F3", CultureInfo.InvariantCulture)}, {b.ToString("F3", CultureInfo.InvariantCulture)}, {a.ToString("F3", CultureInfo.InvariantCulture)})";
  }

  public struct Color32 {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float f) => (byte)F.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
  }

  public static class ColorUtility {
    public static string ToHtmlStringRGB(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}"; }
  }

  public static class Mathf {
    public const float PI = 3.14159265f;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;
    public const float Infinity = float.PositiveInfinity;
    public static readonly float Epsilon = float.Epsilon;
    public static float Sin(float f) => F.Sin(f);
    public static float Cos(float f) => F.Cos(f);
    public static float Tan(float f) => F.Tan(f);
    public static float Asin(float f) => F.Asin(f);
    public static float Acos(float f) => F.Acos(f);
    public static float Atan2(float y, float x) => F.Atan2(y, x);
    public static float Sqrt(float f) => F.Sqrt(f);
    public static float Abs(float f) => F.Abs(f);
    public static int Abs(int v) => Math.Abs(v);
    public static float Pow(float f, float p) => F.Pow(f, p);
    public static float Exp(float p) => F.Exp(p);
    public static float Log(float f) => F.Log(f);
    public static float Log(float f, float p) => F.Log(f, p);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(params float[] values) { float m = values.Length > 0 ? values[0] : 0f; foreach (float v in values) if (v < m) m = v; return m; }
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(params float[] values) { float m = values.Length > 0 ? values[0] : 0f; foreach (float v in values) if (v > m) m = v; return m; }
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Round(float f) => MathF.Round(f);
    public static float Floor(float f) => F.Floor(f);
    public static float Ceil(float f) => F.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static int FloorToInt(float f) => (int)F.Floor(f);
    public static int CeilToInt(float f) => (int)F.Ceiling(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
    public static float MoveTowards(float current, float target, float maxDelta) => F.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float Repeat(float t, float length) => Clamp(t - F.Floor(t / length) * length, 0f, length);
    public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); return d > 180f ? d - 360f : d; }
    public static float MoveTowardsAngle(float current, float target, float maxDelta) {
      float d = DeltaAngle(current, target);
      return -maxDelta < d && d < maxDelta ? target : MoveTowards(current, current + d, maxDelta);
    }
    public static bool Approximately(float a, float b) => F.Abs(b - a) < F.Max(1e-6f * F.Max(F.Abs(a), F.Abs(b)), Epsilon * 8f);
    // Classic gradient noise: a hashed unit gradient at each lattice corner, blended with the quintic fade; 0..1 around 0.5.
    public static float PerlinNoise(float x, float y) {
      int ix = (int)F.Floor(x), iy = (int)F.Floor(y); float fx = x - ix, fy = y - iy;
      float Corner(int cx, int cy) {
        uint h = (uint)(cx * 73856093) ^ (uint)(cy * 19349663); h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
        float ang = (h & 0xFFFF) / 65536f * 2f * PI;
        return F.Cos(ang) * (fx - (cx - ix)) + F.Sin(ang) * (fy - (cy - iy));
      }
      float u = fx * fx * fx * (fx * (fx * 6f - 15f) + 10f), v = fy * fy * fy * (fy * (fy * 6f - 15f) + 10f);
      float a = Corner(ix, iy), b = Corner(ix + 1, iy), c = Corner(ix, iy + 1), d = Corner(ix + 1, iy + 1);
      float n = a + (b - a) * u + (c + (d - c) * u - a - (b - a) * u) * v;
      // Clamped to 0..1, and built on its own hash, so the values differ from Unity's PerlinNoise
      // for the same input. Unity's result can also fall slightly below 0 or above 1.
      return Clamp01(0.5f + n * 0.70710678f);
    }
  }

  // Xorshift128, seeded the way Unity seeds it.
  public static class Random {
    static uint s0, s1, s2, s3;
    static Random() => InitState(Environment.TickCount);
    public static void InitState(int seed) {
      s0 = (uint)seed; s1 = s0 * 1812433253u + 1u; s2 = s1 * 1812433253u + 1u; s3 = s2 * 1812433253u + 1u;
    }
    static uint Next() { uint t = s0 ^ (s0 << 11); s0 = s1; s1 = s2; s2 = s3; s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8); return s3; }
    public static float value => (Next() & 0x7FFFFFu) / 8388607f;
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    public static int Range(int minInclusive, int maxExclusive) =>
      minInclusive < maxExclusive ? (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)))
      : minInclusive > maxExclusive ? (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive))) : minInclusive;
    public static Vector3 onUnitSphere {
      get { float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = F.Sqrt(F.Max(0f, 1f - z * z)); return new(r * F.Cos(a), r * F.Sin(a), z); }
    }
    public static Vector3 insideUnitSphere => onUnitSphere * F.Cbrt(value);
    public static Vector2 insideUnitCircle { get { float a = Range(0f, 2f * Mathf.PI), r = F.Sqrt(value); return new(r * F.Cos(a), r * F.Sin(a)); } }
  }

  public struct Bounds {
    Vector3 m_Center, m_Extents;
    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
    public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
    public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public void Expand(float amount) => m_Extents += new Vector3(amount, amount, amount) * 0.5f;
    public bool Contains(Vector3 p) { Vector3 a = min, b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
    public bool Intersects(Bounds o) { Vector3 a = min, b = max, c = o.min, d = o.max; return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z; }
    // Slab test; distance is where the ray enters the box (negative when it starts inside).
    public bool IntersectRay(Ray ray, out float distance) {
      float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; Vector3 a = min, b = max, o = ray.origin, d = ray.direction;
      for (int i = 0; i < 3; i++) {
        if (F.Abs(d[i]) < 1e-12f) { if (o[i] < a[i] || o[i] > b[i]) { distance = 0f; return false; } continue; }
        float t1 = (a[i] - o[i]) / d[i], t2 = (b[i] - o[i]) / d[i];
        if (t1 > t2) (t1, t2) = (t2, t1);
        tmin = F.Max(tmin, t1); tmax = F.Min(tmax, t2);
      }
      distance = tmin;
      if (tmin > tmax || tmax < 0f) { distance = 0f; return false; }
      return true;
    }
    public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    /// <summary>
    /// Formatted with the current culture, unlike Unity, which uses the invariant culture for this
    /// text.
    /// </summary>
    public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
  }

  public struct Ray {
    Vector3 m_Direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_Direction = direction.normalized; }
    public Vector3 origin;
    public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
    public override string ToString() => $"Origin: {origin}, Dir: {m_Direction}";
  }

  public struct Plane {
    public Vector3 normal;
    public float distance;
    public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
  }

  public static class GeometryUtility {
    // Left, right, bottom, top, near, far, from the rows of a world-to-clip matrix; the normals point inwards.
    public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes) {
      Vector4 r0 = worldToProjectionMatrix.GetRow(0), r1 = worldToProjectionMatrix.GetRow(1), r2 = worldToProjectionMatrix.GetRow(2), r3 = worldToProjectionMatrix.GetRow(3);
      Vector4[] p = { Add(r3, r0, 1), Add(r3, r0, -1), Add(r3, r1, 1), Add(r3, r1, -1), Add(r3, r2, 1), Add(r3, r2, -1) };
      for (int i = 0; i < 6; i++) { float m = ((Vector3)p[i]).magnitude; planes[i] = new Plane { normal = (Vector3)p[i] / m, distance = p[i].w / m }; }
    }
    public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
    static Vector4 Add(Vector4 a, Vector4 b, float s) => new(a.x + b.x * s, a.y + b.y * s, a.z + b.z * s, a.w + b.w * s);
    public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) {
      Vector3 c = bounds.center, e = bounds.extents;
      foreach (Plane p in planes) {
        float reach = e.x * F.Abs(p.normal.x) + e.y * F.Abs(p.normal.y) + e.z * F.Abs(p.normal.z);
        if (p.GetDistanceToPoint(c) + reach < 0f) return false;
      }
      return true;
    }
  }

  public struct Keyframe {
    public float time, value, inTangent, outTangent;
    internal bool auto;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) {}
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; auto = false; }
  }

  public class AnimationCurve {
    readonly List<Keyframe> _keys = new();
    public AnimationCurve(params Keyframe[] keys) { if (keys != null) foreach (var k in keys) AddKey(k); }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) {
      float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
      return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
    }
    public int AddKey(float time, float value) { int i = AddKey(new Keyframe(time, value) { auto = true }); if (i >= 0) Smooth(); return i; }
    public int AddKey(Keyframe key) {
      int i = 0; while (i < _keys.Count && _keys[i].time < key.time) i++;
      if (i < _keys.Count && _keys[i].time == key.time) return -1;
      _keys.Insert(i, key); return i;
    }
    // Auto keys get clamped-auto tangents: the neighbours' slope, flat at the ends and at peaks.
    void Smooth() {
      for (int i = 0; i < _keys.Count; i++) {
        Keyframe k = _keys[i]; if (!k.auto) continue;
        float t = 0f;
        if (i > 0 && i < _keys.Count - 1) {
          Keyframe p = _keys[i - 1], n = _keys[i + 1];
          if ((k.value - p.value) * (n.value - k.value) > 0f) t = (n.value - p.value) / (n.time - p.time);
        }
        k.inTangent = k.outTangent = t; _keys[i] = k;
      }
    }
    public float Evaluate(float time) {
      int n = _keys.Count; if (n == 0) return 0f;
      Keyframe first = _keys[0], last = _keys[n - 1];
      if (time <= first.time) return first.value;
      if (time >= last.time) return last.value;
      int i = 1; while (i < n - 1 && _keys[i].time < time) i++;
      Keyframe a = _keys[i - 1], b = _keys[i];
      float dt = b.time - a.time; if (dt <= 0f) return b.value;
      float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
      if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
      return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
    }
  }

  public struct GradientColorKey {
    public Color color; public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
  }
  public struct GradientAlphaKey {
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
  }
  public class Gradient {
    public GradientColorKey[] colorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
    public GradientAlphaKey[] alphaKeys = { new(1f, 0f), new(1f, 1f) };
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) {
      this.colorKeys = (GradientColorKey[])colorKeys.Clone(); Array.Sort(this.colorKeys, (p, q) => p.time.CompareTo(q.time));
      this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); Array.Sort(this.alphaKeys, (p, q) => p.time.CompareTo(q.time));
    }
  }

  public struct LayerMask {
    // The project's layers: Unity's built-in ones and the game's own (GameHost's PlayerLayer, LevelLayerIndex and BoatLayer).
    static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Level", "", "Boat", "Interactable" };
    int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
  }
}
