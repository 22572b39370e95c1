// Stand-in for Unity's Mathf, Bounds, Rect, Color/Color32, Random, AnimationCurve and LayerMask (Unity can't be had here).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI * 2f / 360f, Rad2Deg = 1f / Deg2Rad;
    public static readonly float Epsilon = float.Epsilon;
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Log(float f, float b) => (float)Math.Log(f, b);
    public static float Abs(float f) => Math.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Floor(float f) => (float)Math.Floor(f);
    public static float Ceil(float f) => (float)Math.Ceiling(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
    public static float MoveTowards(float cur, float target, float maxDelta) => Math.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    public static float DeltaAngle(float cur, float target) { float d = Repeat(target - cur, 360f); if (d > 180f) d -= 360f; return d; }
    public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
}

[Serializable]
public struct Bounds
{
    Vector3 m_Center, m_Extents;
    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
    public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
    public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 lo, Vector3 hi) { m_Extents = (hi - lo) * 0.5f; m_Center = lo + m_Extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
    public override bool Equals(object o) => o is Bounds q && m_Center.Equals(q.m_Center) && m_Extents.Equals(q.m_Extents);
    public override int GetHashCode() => m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
    public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
}

[Serializable]
public struct Rect
{
    float m_XMin, m_YMin, m_Width, m_Height;
    public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
    public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
    public float x { get => m_XMin; set => m_XMin = value; }
    public float y { get => m_YMin; set => m_YMin = value; }
    public float width { get => m_Width; set => m_Width = value; }
    public float height { get => m_Height; set => m_Height = value; }
    public Vector2 min => new Vector2(xMin, yMin);
    public float xMin => m_XMin;
    public float yMin => m_YMin;
    public float xMax => m_Width + m_XMin;
    public float yMax => m_Height + m_YMin;
    public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    public override bool Equals(object o) => o is Rect q && m_XMin.Equals(q.m_XMin) && m_YMin.Equals(q.m_YMin) && m_Width.Equals(q.m_Width) && m_Height.Equals(q.m_Height);
    public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}

[Serializable]
public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new Color(1, 1, 1);
    public static Color black => new Color(0, 0, 0);
    public static Color clear => new Color(0, 0, 0, 0);
    public float maxColorComponent => Math.Max(Math.Max(r, g), b);
    public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
    public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);
    public static Color HSVToRGB(float H, float S, float V, bool hdr)
    {
        float F(float n) { float k = (n + H * 6f) % 6f; if (k < 0) k += 6f; float c = V - V * S * Math.Max(0f, Math.Min(Math.Min(k, 4f - k), 1f)); return hdr ? c : Mathf.Clamp01(c); }
        return new Color(F(5f), F(3f), F(1f));
    }
    public override bool Equals(object o) => o is Color q && r.Equals(q.r) && g.Equals(q.g) && b.Equals(q.b) && a.Equals(q.a);
    public override int GetHashCode() => ((Vector4)this).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

[Serializable]
public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
}

// Seeded from the clock at start; InitState gives a fixed sequence.
public static class Random
{
    static System.Random s_R = new System.Random();
    /// <summary>
    /// A given seed gives System.Random's sequence, so the numbers differ from what Unity returns
    /// for the same seed.
    /// </summary>
    public static void InitState(int seed) => s_R = new System.Random(seed);
    public static float value => (float)s_R.Next(0, 16777217) / 16777216f;
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => min == max ? min : min < max ? s_R.Next(min, max) : max + 1 + s_R.Next(0, min - max);
}

[Serializable]
public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) : this(time, value, 0, 0) { }
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

// Hermite segments between keys, clamped outside the key range.
[Serializable]
public class AnimationCurve
{
    List<Keyframe> m_Keys = new();
    public AnimationCurve(params Keyframe[] keys) { if (keys != null) m_Keys.AddRange(keys); Sort(); }
    void Sort() => m_Keys.Sort((p, q) => p.time.CompareTo(q.time));
    public float Evaluate(float t)
    {
        int n = m_Keys.Count;
        if (n == 0) return 0f;
        if (t <= m_Keys[0].time) return m_Keys[0].value;
        if (t >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
        int i = 1; while (m_Keys[i].time < t) i++;
        Keyframe k0 = m_Keys[i - 1], k1 = m_Keys[i];
        float dt = k1.time - k0.time;
        if (dt <= 0f || float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
        float s = (t - k0.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2 * s3 - 3 * s2 + 1) * k0.value + (s3 - 2 * s2 + s) * dt * k0.outTangent + (-2 * s3 + 3 * s2) * k1.value + (s3 - s2) * dt * k1.inTangent;
    }
    public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => t0 == t1 ? new AnimationCurve(new Keyframe(t0, v0)) : new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
}

[Serializable]
public struct LayerMask
{
    static readonly string[] names = new string[32];
    /// <summary>
    /// The layer names are a fixed table here, whereas Unity reads them from the project's Tags and
    /// Layers settings; any name not in this table gives -1 and adds no bit to GetMask.
    /// </summary>
    static LayerMask() { names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; names[16] = "PhysGrabObject"; names[17] = "Player"; names[18] = "Enemy"; }
    public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);
    public static int GetMask(params string[] layers)
    {
        int m = 0;
        if (layers == null) throw new ArgumentNullException(nameof(layers));
        foreach (var n in layers) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }
}
