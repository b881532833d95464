// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms, life cycle, time, math, physics; Driver runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum Space { World = 0, Self = 1 }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute { public int order { get; private set; } public DefaultExecutionOrderAttribute(int order) { this.order = order; } }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0); public static Vector2 one => new Vector2(1, 1);
        public static Vector2 up => new Vector2(0, 1); public static Vector2 down => new Vector2(0, -1);
        public static Vector2 left => new Vector2(-1, 0); public static Vector2 right => new Vector2(1, 0);
        public float this[int i] { get { return i == 0 ? x : y; } set { if (i == 0) x = value; else y = value; } }
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public void Set(float x, float y) { this.x = x; this.y = y; }
        public static float Dot(Vector2 a, Vector2 b) { return a.x * b.x + a.y * b.y; }
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return LerpUnclamped(a, b, t); }
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) { return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator -(Vector2 a) { return new Vector2(-a.x, -a.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator *(float d, Vector2 a) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator *(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public static Vector2 operator /(Vector2 a, Vector2 b) { return new Vector2(a.x / b.x, a.y / b.y); }
        public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public override bool Equals(object o) { return o is Vector2 v && x == v.x && y == v.y; }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public override string ToString() { return $"({x:F2}, {y:F2})"; }
        public string ToString(string f) { return $"({x.ToString(f)}, {y.ToString(f)})"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
        public static Vector3 zero => new Vector3(0, 0, 0); public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0); public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 left => new Vector3(-1, 0, 0); public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1); public static Vector3 back => new Vector3(0, 0, -1);
        public float this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => Normalize(this);
        public void Normalize() { this = Normalize(this); }
        public void Set(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v / m : zero; }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) { return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 Project(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < 1e-15f ? zero : n * (Dot(v, n) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) { return v - Project(v, n); }
        public static float Angle(Vector3 a, Vector3 b) { float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-15f ? 0 : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1, 1)) * Mathf.Rad2Deg; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 v && x == v.x && y == v.y && z == v.z; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return $"({x:F2}, {y:F2}, {z:F2})"; }
        public string ToString(string f) { return $"({x.ToString(f)}, {y.ToString(f)}, {z.ToString(f)})"; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0); }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z); Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static bool operator ==(Quaternion a, Quaternion b) { return Math.Abs(Dot(a, b)) > 1f - 1e-6f; }
        public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }
        public override bool Equals(object o) { return o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
        public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }
        public static Quaternion Normalize(Quaternion q) { float m = (float)Math.Sqrt(Dot(q, q)); return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
        public Quaternion normalized => Normalize(this);
        public void Normalize() { this = Normalize(this); }
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 1f - 1e-6f ? 0 : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg; }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized; if (axis.sqrMagnitude < 1e-12f) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        // Unity order: rotate about z, then x, then y (q = qy * qx * qz).
        public static Quaternion Euler(float x, float y, float z) { return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward); }
        public static Quaternion Euler(Vector3 e) { return Euler(e.x, e.y, e.z); }
        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = normalized;
                float sx = 2f * (q.w * q.x - q.y * q.z); sx = Mathf.Clamp(sx, -1f, 1f);
                float ex = (float)Math.Asin(sx), ey, ez;
                if (Math.Abs(sx) < 0.99999f)
                {
                    ey = (float)Math.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));
                    ez = (float)Math.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z));
                }
                else { ey = (float)Math.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z)); ez = 0; }
                return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
            }
            set { this = Euler(value); }
        }
        public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized; if (f.sqrMagnitude < 1e-12f) return identity;
            Vector3 r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            r = r.normalized; Vector3 u = Vector3.Cross(f, r);
            return FromMatrix(r, u, f);
        }
        internal static Quaternion FromMatrix(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z, tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0) { float s = (float)Math.Sqrt(tr + 1f) * 2f; q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f; q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f; q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f; q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return q.normalized;
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized; float d = Vector3.Dot(a, b);
            if (d > 1f - 1e-7f) return identity;
            if (d < -1f + 1e-7f)
            {
                Vector3 ax = Vector3.Cross(Vector3.right, a); if (ax.sqrMagnitude < 1e-6f) ax = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, ax);
            }
            Vector3 c = Vector3.Cross(a, b); return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b); if (d < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f) return LerpUnclamped(a, b, t);
            float th = (float)Math.Acos(d), s = (float)Math.Sin(th), wa = (float)Math.Sin((1 - t) * th) / s, wb = (float)Math.Sin(t * th) / s;
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }
        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
        public override string ToString() { return $"({x:F5}, {y:F5}, {z:F5}, {w:F5})"; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1, 1, 1, 1); public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return LerpUnclamped(x, y, t); }
        static Color LerpUnclamped(Color x, Color y, float t) { return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        static float ToLin(float c) { return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f); }
        public Color linear => new Color(ToLin(r), ToLin(g), ToLin(b), a);
        public float this[int i] { get { return i == 0 ? r : i == 1 ? g : i == 2 ? b : a; } set { if (i == 0) r = value; else if (i == 1) g = value; else if (i == 2) b = value; else a = value; } }
        public static Color operator *(Color x, Color y) { return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a); }
        public static Color operator *(Color x, float d) { return new Color(x.r * d, x.g * d, x.b * d, x.a * d); }
        public static Color operator *(float d, Color x) { return x * d; }
        public static Color operator /(Color x, float d) { return new Color(x.r / d, x.g / d, x.b / d, x.a / d); }
        public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
        public static Color operator -(Color x, Color y) { return new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a); }
        /// <summary>
        /// Channels are compared exactly here, while Unity's Color equality goes through Vector4
        /// and treats near values as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public static implicit operator Vector4(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
        public static implicit operator Color(Vector4 v) { return new Color(v.x, v.y, v.z, v.w); }
        public override bool Equals(object o) { return o is Color c && c == this; }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
        public override string ToString() { return $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
        public static implicit operator Color32(Color c) { return new Color32(B(c.r), B(c.g), B(c.b), B(c.a)); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public override string ToString() { return $"RGBA({r}, {g}, {b}, {a})"; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public float xMin { get { return x; } set { float m = xMax; x = value; width = m - x; } }
        public float yMin { get { return y; } set { float m = yMax; y = value; height = m - y; } }
        public float xMax { get { return x + width; } set { width = value - x; } }
        public float yMax { get { return y + height; } set { height = value - y; } }
        public Vector2 position { get { return new Vector2(x, y); } set { x = value.x; y = value.y; } }
        public Vector2 size { get { return new Vector2(width, height); } set { width = value.x; height = value.y; } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } set { x = value.x - width / 2f; y = value.y - height / 2f; } }
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public bool Contains(Vector2 p) { return p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax; }
        public bool Contains(Vector3 p) { return Contains((Vector2)p); }
        public static bool operator ==(Rect a, Rect b) { return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height; }
        public static bool operator !=(Rect a, Rect b) { return !(a == b); }
        public override bool Equals(object o) { return o is Rect r && r == this; }
        public override int GetHashCode() { return HashCode.Combine(x, y, width, height); }
        public override string ToString() { return $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})"; }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public float this[int r, int c] { get { return this[r + c * 4]; } set { this[r + c * 4] = value; } }
        public float this[int i]
        {
            get { switch (i) { case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30; case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31; case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32; case 12: return m03; case 13: return m13; case 14: return m23; default: return m33; } }
            set { switch (i) { case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break; case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break; case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break; case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; default: m33 = value; break; } }
        }
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 zero => new Matrix4x4();
        public static Matrix4x4 Translate(Vector3 v) { var m = identity; m.m03 = v.x; m.m13 = v.y; m.m23 = v.z; return m; }
        public static Matrix4x4 Scale(Vector3 v) { return new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1 }; }
        public static Matrix4x4 Rotate(Quaternion q)
        {
            Vector3 r = q * Vector3.right, u = q * Vector3.up, f = q * Vector3.forward;
            return new Matrix4x4 { m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z, m33 = 1 };
        }
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s) { return Translate(t) * Rotate(q) * Scale(s); }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { float s = 0; for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c]; m[r, c] = s; }
            return m;
        }
        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            return new Vector4(m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w, m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
                m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w, m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) { return this * new Vector4(p.x, p.y, p.z, 1); }
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) return zero;
                    for (int k = 0; k < 8; k++) { double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; }
                    double d = a[c, c]; for (int k = 0; k < 8; k++) a[c, k] /= d;
                    for (int r = 0; r < 4; r++) if (r != c) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
                }
                var m = new Matrix4x4(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, c + 4]; return m;
            }
        }
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) { for (int i = 0; i < 16; i++) if (a[i] != b[i]) return false; return true; }
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Matrix4x4 m && m == this; }
        public override int GetHashCode() { return HashCode.Combine(m00, m11, m22, m03, m13, m23); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Epsilon = float.Epsilon;
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Sin(float f) { return (float)Math.Sin(f); } public static float Cos(float f) { return (float)Math.Cos(f); } public static float Atan(float f) { return (float)Math.Atan(f); }
        public static float Exp(float f) { return (float)Math.Exp(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); } public static float Abs(float f) { return Math.Abs(f); } public static int Abs(int i) { return Math.Abs(i); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Min(float a, float b) { return a < b ? a : b; } public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Min(params float[] v) { return v.Length == 0 ? 0 : v.Min(); } public static int Min(params int[] v) { return v.Length == 0 ? 0 : v.Min(); }
        public static float Max(float a, float b) { return a > b ? a : b; } public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Max(params float[] v) { return v.Length == 0 ? 0 : v.Max(); } public static int Max(params int[] v) { return v.Length == 0 ? 0 : v.Max(); }
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
        public static float Floor(float f) { return (float)Math.Floor(f); } public static float Ceil(float f) { return (float)Math.Ceiling(f); } public static float Round(float f) { return (float)Math.Round(f, MidpointRounding.ToEven); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); } public static int CeilToInt(float f) { return (int)Math.Ceiling(f); } public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float LerpUnclamped(float a, float b, float t) { return a + (b - a) * t; }
        public static float InverseLerp(float a, float b, float v) { return a != b ? Clamp01((v - a) / (b - a)) : 0f; }
        public static float Repeat(float t, float len) { return Clamp(t - Floor(t / len) * len, 0f, len); }
        public static float PingPong(float t, float len) { t = Repeat(t, len * 2f); return len - Abs(t - len); }
        public static float DeltaAngle(float a, float b) { float d = Repeat(b - a, 360f); if (d > 180f) d -= 360f; return d; }
        public static float MoveTowards(float cur, float target, float d) { return Abs(target - cur) <= d ? target : cur + Sign(target - cur) * d; }
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static bool Approximately(float a, float b) { return Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f); }
        // Classic 2D gradient noise in [0, 1].
        static readonly int[] Perm = MakePerm();
        static int[] MakePerm() { var r = new System.Random(0); var p = Enumerable.Range(0, 256).OrderBy(i => r.Next()).ToArray(); var q = new int[512]; for (int i = 0; i < 512; i++) q[i] = p[i & 255]; return q; }
        static float Grad(int h, float x, float y) { switch (h & 7) { case 0: return x + y; case 1: return -x + y; case 2: return x - y; case 3: return -x - y; case 4: return x; case 5: return -x; case 6: return y; default: return -y; } }
        static float Fade(float t) { return t * t * t * (t * (t * 6 - 15) + 10); }
        /// <summary>
        /// This uses the same gradient-noise scheme as Perlin's, but over a permutation shuffled
        /// from a fixed seed, so its values need not match Unity's PerlinNoise for the same inputs.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x) & 255, yi = (int)Math.Floor(y) & 255; float xf = x - (float)Math.Floor(x), yf = y - (float)Math.Floor(y), u = Fade(xf), v = Fade(yf);
            int aa = Perm[Perm[xi] + yi], ab = Perm[Perm[xi] + yi + 1], ba = Perm[Perm[xi + 1] + yi], bb = Perm[Perm[xi + 1] + yi + 1];
            float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u), x2 = LerpUnclamped(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            return Clamp01((LerpUnclamped(x1, x2, v) + 1f) * 0.5f);
        }
    }

    public static class Time
    {
        internal static double _time, _fixedTime; internal static float _dt = 1f / 60f; internal static bool _inFixed; internal static int _frame;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => _inFixed ? _fixedTime : _time;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _dt;
        // No time scale here: unscaled and real time run with game time.
        public static float unscaledTime => (float)_time;
        public static float unscaledDeltaTime => _dt;
        public static double realtimeSinceStartupAsDouble => _time;
        public static int frameCount => _frame;
    }

    public static class Random
    {
        /// <summary>
        /// The generator starts from a fixed seed, so every run gives the same sequence unless
        /// InitState is called. Unity seeds its generator differently at each start.
        /// </summary>
        internal static System.Random _r = new System.Random(12345);
        public static void InitState(int seed) { _r = new System.Random(seed); }
        public static float value => (float)_r.NextDouble();
        public static int Range(int min, int max) { return max <= min ? min : _r.Next(min, max); }
        public static float Range(float min, float max) { return min + (max - min) * (float)_r.NextDouble(); }
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
    }

    public static class Debug
    {
        public static void Log(object m) { System.Console.WriteLine(m); }
        public static void LogWarning(object m) { System.Console.WriteLine("Warning: " + m); }
        public static void LogError(object m) { System.Console.Error.WriteLine("Error: " + m); }
    }


    public static class Application { public static bool isBatchMode { get; set; } }

    /// <summary>
    /// Values live only in memory for this process and Save does nothing, unlike Unity's
    /// PlayerPrefs, which writes them to storage that outlasts the run.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> _d = new Dictionary<string, object>();
        public static float GetFloat(string k, float d = 0f) { return _d.TryGetValue(k, out var v) && v is float f ? f : d; }
        public static int GetInt(string k, int d = 0) { return _d.TryGetValue(k, out var v) && v is int i ? i : d; }
        public static string GetString(string k, string d = "") { return _d.TryGetValue(k, out var v) && v is string s ? s : d; }
        public static void SetFloat(string k, float v) { _d[k] = v; } public static void SetInt(string k, int v) { _d[k] = v; }
        public static void DeleteAll() { _d.Clear(); } public static void Save() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.AllLive(typeof(T), true).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type t) { return Object.AllLive(t, true).ToArray(); }
    }

    public class Object
    {
        static int _nextId = 1;
        internal static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        internal static readonly List<GameObject> _gameObjects = new List<GameObject>();
        internal bool _destroyed;
        readonly int _id;
        string _name = "";
        public Object() { _id = _nextId++; if (!(this is GameObject) && !(this is Component)) _assets.Add(new WeakReference<Object>(this)); }
        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return _destroyed ? "null" : $"{name} ({GetType().FullName})"; }
        public override bool Equals(object o) { return o is Object ob ? this == ob : o == null && _destroyed; }
        public override int GetHashCode() { return _id; }
        static bool Dead(Object o) { return (object)o == null || o._destroyed; }
        public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        // Every live object assignable to t: GameObjects and their components, then other objects (assets) still referenced.
        internal static IEnumerable<Object> AllLive(Type t, bool includeInactive)
        {
            var res = new List<Object>();
            foreach (var go in _gameObjects.ToArray())
            {
                if (go._destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (t.IsInstanceOfType(go)) res.Add(go);
                foreach (var c in go._comps) if (!c._destroyed && t.IsInstanceOfType(c)) res.Add(c);
            }
            _assets.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
            foreach (var w in _assets) if (w.TryGetTarget(out var o) && t.IsInstanceOfType(o)) res.Add(o);
            return res;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return AllLive(typeof(T), false).Cast<T>().ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        /// <summary>
        /// Destroy acts at once, as DestroyImmediate does: OnDisable and OnDestroy run, and the
        /// object reads as null before the call returns. Unity instead delays Destroy to the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object o) { DestroyImmediate(o); }
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform tr) Debug.LogError("Can't destroy Transform component of '" + tr.gameObject.name + "'");
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o._destroyed = true;
        }
        /// <summary>
        /// This does nothing here, as there are no scene loads. In Unity it keeps the object alive
        /// when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true); Life.Call(o, "Awake"); Life.Call(o, "OnEnable"); return o;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal Transform _tr;
        bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name; _gameObjects.Add(this);
            _tr = new Transform(); _tr._go = this; _comps.Add(_tr);
            foreach (var t in components) AddComponent(t);
        }
        public GameObject gameObject => this;
        public Transform transform => _tr;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) { return tag == t; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (_tr._parent == null || _tr._parent.gameObject.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (_active == v || _destroyed) return;
            _active = v; Life.SyncTree(this);
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t)
        {
            if (_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t.IsInstanceOfType(_tr)) return _tr;
                var nt = (Transform)Activator.CreateInstance(t, true); nt._go = this; nt.CopyFrom(_tr);
                _comps[_comps.IndexOf(_tr)] = nt; _tr._destroyed = true; _tr = nt; return nt;
            }
            var c = (Component)Activator.CreateInstance(t, true); c._go = this; _comps.Add(c);
            foreach (var rc in t.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            Life.Sync(c); return c;
        }
        internal void RemoveComponent(Component c)
        {
            Life.Kill(c); _comps.Remove(c);
        }
        internal void DestroyTree()
        {
            if (_destroyed) return;
            var all = new List<GameObject>(); Collect(all);
            foreach (var g in all) foreach (var c in g._comps.ToArray()) if (c is MonoBehaviour mb) Life.Disable(mb);
            foreach (var g in all) { foreach (var c in g._comps.ToArray()) Life.Kill(c); g._destroyed = true; _gameObjects.Remove(g); }
            if (_tr._parent != null) _tr._parent._children.Remove(_tr);
        }
        void Collect(List<GameObject> all) { all.Add(this); foreach (var ch in _tr._children.ToArray()) ch.gameObject.Collect(all); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type t) { foreach (var c in _comps) if (!c._destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in _comps) if (!c._destroyed && HasTypeName(c.GetType(), type)) return c; return null; }
        static bool HasTypeName(Type t, string n) { for (; t != null; t = t.BaseType) if (t.Name == n || t.FullName == n) return true; return false; }
        public T[] GetComponents<T>() { return _comps.Where(c => !c._destroyed && c is T).Cast<T>().ToArray(); }
        public Component[] GetComponents(Type t) { return _comps.Where(c => !c._destroyed && t.IsInstanceOfType(c)).ToArray(); }
        public void GetComponents<T>(List<T> list) { list.Clear(); list.AddRange(GetComponents<T>()); }
        internal IEnumerable<Component> InChildren(Type t, bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            foreach (var c in _comps) if (!c._destroyed && t.IsInstanceOfType(c)) yield return c;
            foreach (var ch in _tr._children.ToArray()) foreach (var c in ch.gameObject.InChildren(t, inactive)) yield return c;
        }
        internal IEnumerable<Component> InParent(Type t, bool inactive)
        {
            for (var tr = _tr; tr != null; tr = tr._parent)
                if (inactive || tr.gameObject.activeInHierarchy) foreach (var c in tr.gameObject._comps) if (!c._destroyed && t.IsInstanceOfType(c)) yield return c;
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool inactive) { return (T)(object)InChildren(typeof(T), inactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type t, bool inactive = false) { return InChildren(t, inactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool inactive) { return InChildren(typeof(T), inactive).Cast<T>().ToArray(); }
        public Component[] GetComponentsInChildren(Type t, bool inactive = false) { return InChildren(t, inactive).ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool inactive) { return (T)(object)InParent(typeof(T), inactive).FirstOrDefault(); }
        public Component GetComponentInParent(Type t, bool inactive = false) { return InParent(t, inactive).FirstOrDefault(); }
        /// <summary>
        /// This creates only a named object with a collider, with no mesh or renderer. Plane, Quad
        /// and Cylinder all get a CapsuleCollider. Unity gives Plane and Quad a MeshCollider and
        /// Cylinder a CapsuleCollider, each along with a mesh and a renderer.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            var g = new GameObject(t.ToString());
            if (t == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else if (t == PrimitiveType.Sphere) g.AddComponent<SphereCollider>(); else g.AddComponent<CapsuleCollider>();
            return g;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; } public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; } public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }

    public class Component : Object
    {
        internal GameObject _go;
        internal long _seq = ++_seqNext; static long _seqNext;
        public GameObject gameObject => _go;
        public Transform transform => _go?._tr;
        public override string name { get { return _go != null ? _go.name : base.name; } set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag { get { return _go.tag; } set { _go.tag = value; } }
        public bool CompareTag(string t) { return _go.CompareTag(t); }
        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public Component GetComponent(Type t) { return _go.GetComponent(t); }
        public Component GetComponent(string t) { return _go.GetComponent(t); }
        public T[] GetComponents<T>() { return _go.GetComponents<T>(); }
        public Component[] GetComponents(Type t) { return _go.GetComponents(t); }
        public void GetComponents<T>(List<T> list) { _go.GetComponents(list); }
        public T GetComponentInChildren<T>() { return _go.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool inactive) { return _go.GetComponentInChildren<T>(inactive); }
        public Component GetComponentInChildren(Type t, bool inactive = false) { return _go.GetComponentInChildren(t, inactive); }
        public T[] GetComponentsInChildren<T>() { return _go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool inactive) { return _go.GetComponentsInChildren<T>(inactive); }
        public Component[] GetComponentsInChildren(Type t, bool inactive = false) { return _go.GetComponentsInChildren(t, inactive); }
        public T GetComponentInParent<T>() { return _go.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool inactive) { return _go.GetComponentInParent<T>(inactive); }
        public Component GetComponentInParent(Type t, bool inactive = false) { return _go.GetComponentInParent(t, inactive); }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled { get { return _enabled; } set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb) Life.Sync(mb); } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _onEnabled;
        public bool useGUILayout { get; set; } = true;
    }

    // The life cycle: messages found by name on the most derived type (private ones too), called like the engine does.
    internal static class Life
    {
        static readonly Dictionary<(Type, string), MethodInfo> _m = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> _order = new Dictionary<Type, int>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static MethodInfo Find(Type t, string name)
        {
            if (_m.TryGetValue((t, name), out var mi)) return mi;
            for (var tt = t; tt != null && tt != typeof(MonoBehaviour) && tt != typeof(ScriptableObject) && tt != typeof(object); tt = tt.BaseType)
            {
                mi = tt.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) break;
            }
            return _m[(t, name)] = mi;
        }
        internal static bool Has(object o, string name) { return Find(o.GetType(), name) != null; }
        internal static void Call(object o, string name)
        {
            var mi = Find(o.GetType(), name); if (mi == null) return;
            try { mi.Invoke(o, null); }
            catch (TargetInvocationException e) { Stubs.Driver.Error(e.InnerException ?? e, o, name); }
        }
        internal static int Order(Type t)
        {
            if (!_order.TryGetValue(t, out int o)) { var a = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true); _order[t] = o = a?.order ?? 0; }
            return o;
        }
        internal static List<MonoBehaviour> Sorted() { return Behaviours.Where(b => !b._destroyed).OrderBy(b => Order(b.GetType())).ThenBy(b => b._seq).ToList(); }
        internal static void Sync(Component c)
        {
            if (!(c is MonoBehaviour b) || b._destroyed) return;
            if (!Behaviours.Contains(b)) Behaviours.Add(b);
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b._awoken) { b._awoken = true; Call(b, "Awake"); if (b._destroyed) return; active = b.gameObject.activeInHierarchy; }
            bool on = active && b.enabled;
            if (on && !b._onEnabled) { b._onEnabled = true; Call(b, "OnEnable"); }
            else if (!on && b._onEnabled) { b._onEnabled = false; Call(b, "OnDisable"); }
        }
        internal static void SyncTree(GameObject g)
        {
            foreach (var c in g._comps.ToArray()) Sync(c);
            foreach (var ch in g.transform._children.ToArray()) SyncTree(ch.gameObject);
        }
        internal static void Disable(MonoBehaviour b) { if (b._onEnabled) { b._onEnabled = false; Call(b, "OnDisable"); } }
        internal static void Kill(Component c)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour b) { Disable(b); if (b._awoken) Call(b, "OnDestroy"); Behaviours.Remove(b); }
            c._destroyed = true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent; internal readonly List<Transform> _children = new List<Transform>();
        Vector3 _lp = Vector3.zero, _ls = Vector3.one; Quaternion _lr = Quaternion.identity;
        internal void CopyFrom(Transform o)
        {
            _lp = o._lp; _ls = o._ls; _lr = o._lr; _parent = o._parent; _children.Clear(); _children.AddRange(o._children);
            foreach (var ch in _children) ch._parent = this;
            if (_parent != null) { int i = _parent._children.IndexOf(o); if (i >= 0) _parent._children[i] = this; }
        }
        public Vector3 localPosition { get { return _lp; } set { _lp = value; } }
        public Quaternion localRotation { get { return _lr; } set { _lr = value.normalized; } }
        public Vector3 localScale { get { return _ls; } set { _ls = value; } }
        public Vector3 position { get { return _parent == null ? _lp : _parent.TransformPoint(_lp); } set { _lp = _parent == null ? value : _parent.InverseTransformPoint(value); } }
        public Quaternion rotation { get { return _parent == null ? _lr : _parent.rotation * _lr; } set { _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized; } }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int i) { return _children[i]; }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() { return _children.ToList().GetEnumerator(); }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            _parent?._children.Remove(this); _parent = p; p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { Vector3 ps = p.lossyScale; _ls = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0); } else _ls = ws;
            }
            if (gameObject != null) Life.SyncTree(gameObject);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform n = null; foreach (var c in t._children) if (c.name == part) { n = c; break; }
                if (n == null) return null; t = n;
            }
            return t;
        }
        public Vector3 TransformPoint(Vector3 p) { Vector3 l = _lp + _lr * Vector3.Scale(_ls, p); return _parent == null ? l : _parent.TransformPoint(l); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = _parent == null ? p : _parent.InverseTransformPoint(p); l = Quaternion.Inverse(_lr) * (l - _lp);
            return new Vector3(_ls.x != 0 ? l.x / _ls.x : 0, _ls.y != 0 ? l.y / _ls.y : 0, _ls.z != 0 ? l.z / _ls.z : 0);
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 TransformDirection(float x, float y, float z) { return rotation * new Vector3(x, y, z); }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 InverseTransformDirection(float x, float y, float z) { return InverseTransformDirection(new Vector3(x, y, z)); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Only BoxCollider overrides this, so rays never hit sphere or capsule colliders here.
        /// Unity's Physics queries test every collider shape.
        /// </summary>
        public virtual bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit) { hit = default(RaycastHit); return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        public override bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Transform t = transform; Quaternion r = t.rotation, ir = Quaternion.Inverse(r); Vector3 half = Vector3.Scale(t.lossyScale, size) * 0.5f;
            half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            Vector3 lo = ir * (o - t.TransformPoint(center)), ld = ir * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sgn = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > half[i]) return false; continue; }
                float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i], s = -1f;
                if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sgn = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0 || tmin > max || axis < 0) return false;
            Vector3 n = Vector3.zero; n[axis] = sgn;
            hit = new RaycastHit { point = o + d * tmin, normal = r * n, distance = tmin, collider = this }; return true;
        }
    }

    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1; }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = All(o, d, max, mask, q); int n = Math.Min(all.Count, results.Length); for (int i = 0; i < n; i++) results[i] = all[i]; return n;
        }
        static List<RaycastHit> All(Vector3 o, Vector3 d, float max, int mask, QueryTriggerInteraction q)
        {
            var res = new List<RaycastHit>(); if (d.sqrMagnitude < 1e-12f) return res; d = d.normalized;
            bool trig = q != QueryTriggerInteraction.Ignore;
            foreach (var c in Object.AllLive(typeof(Collider), false).Cast<Collider>())
                if (c.enabled && (trig || !c.isTrigger) && ((1 << c.gameObject.layer) & mask) != 0 && c.Ray(o, d, max, out var h)) res.Add(h);
            res.Sort((a, b) => a.distance.CompareTo(b.distance)); return res;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get { return velocity; } set { velocity = value; } }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        Vector3? _com;
        /// <summary>
        /// Unless set, this is a BoxCollider's center scaled by lossyScale, or the origin when
        /// there is no BoxCollider. Unity derives it from all of the body's colliders.
        /// </summary>
        public Vector3 centerOfMass
        {
            get { if (_com.HasValue) return _com.Value; var b = GetComponent<BoxCollider>(); return b != null ? Vector3.Scale(transform.lossyScale, b.center) : Vector3.zero; }
            set { _com = value; }
        }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        /// <summary>
        /// Only a BoxCollider shapes the tensor, as a solid box, and with none it is the mass on
        /// every axis. Unity derives it from all colliders and lets it be set.
        /// </summary>
        public Vector3 inertiaTensor
        {
            get
            {
                var b = GetComponent<BoxCollider>(); if (b == null) return new Vector3(mass, mass, mass);
                Vector3 s = Vector3.Scale(transform.lossyScale, b.size); float x = s.x * s.x, y = s.y * s.y, z = s.z * s.z;
                return new Vector3(y + z, x + z, x + y) * (mass / 12f);
            }
        }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        internal Vector3 _force, _torque, _dv, _dw;
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force)
        {
            switch (m)
            {
                case ForceMode.Force: _force += f; break;
                case ForceMode.Acceleration: _force += f * mass; break;
                case ForceMode.Impulse: _dv += f / mass; break;
                default: _dv += f; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode m = ForceMode.Force) { AddForce(new Vector3(x, y, z), m); }
        // Torques as world-space vectors; Acceleration / VelocityChange bypass the inertia tensor.
        public void AddTorque(Vector3 t, ForceMode m = ForceMode.Force)
        {
            switch (m)
            {
                case ForceMode.Force: _torque += t; break;
                case ForceMode.Acceleration: _torque += ApplyInertia(t); break;
                case ForceMode.Impulse: _dw += ApplyInvInertia(t); break;
                default: _dw += t; break;
            }
        }
        public void AddTorque(float x, float y, float z, ForceMode m = ForceMode.Force) { AddTorque(new Vector3(x, y, z), m); }
        Vector3 ApplyInvInertia(Vector3 t) { Quaternion r = transform.rotation; Vector3 l = Quaternion.Inverse(r) * t, I = inertiaTensor; return r * new Vector3(l.x / I.x, l.y / I.y, l.z / I.z); }
        Vector3 ApplyInertia(Vector3 a) { Quaternion r = transform.rotation; Vector3 l = Quaternion.Inverse(r) * a; return r * Vector3.Scale(l, inertiaTensor); }
        public Vector3 GetPointVelocity(Vector3 p) { return velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass); }
        // One semi-implicit Euler step about the centre of mass. No gravity is applied (useGravity is only stored): the game's own forces hold bodies up.
        internal void Step(float dt)
        {
            Vector3 f = _force, tq = _torque, dv = _dv, dw = _dw; _force = _torque = _dv = _dw = Vector3.zero;
            if (mass <= 0) return;
            Vector3 v = velocity + f / mass * dt + dv; v *= 1f / (1f + drag * dt);
            Vector3 w = angularVelocity + ApplyInvInertia(tq) * dt + dw; w *= 1f / (1f + angularDrag * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            velocity = v; angularVelocity = w;
            Vector3 com = worldCenterOfMass + v * dt; Quaternion r = transform.rotation; float a = w.magnitude * dt;
            if (a > 0) r = (Quaternion.AngleAxis(a * Mathf.Rad2Deg, w) * r).normalized;
            transform.rotation = r; transform.position = com - r * centerOfMass;
        }
    }
}
