// Stand-in for Unity's rendering assets (Unity can't be had here): Shader with property lists, Material, Texture2D, Mesh.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Shaders come from a static cache filled by Find, with property lists taken from a fixed
    /// table. A Material built on a shader seeds a slot for each property, and its colours, floats
    /// and textures then live in parallel lists keyed by name through Slot. Texture2D and Mesh keep
    /// CPU-side arrays that their getters and setters copy, and both can drop that copy, after
    /// which further access is refused or reads as empty. ShaderPropertyType lacks Unity's Vector
    /// value, 1.
    /// </summary>
    public enum ShaderPropertyType { Color, Float = 2, Range, Texture }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();
        const ShaderPropertyType C = ShaderPropertyType.Color, T = ShaderPropertyType.Texture, F = ShaderPropertyType.Float;
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> known = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Standard"] = new[] { ("_Color", C), ("_MainTex", T), ("_EmissionColor", C), ("_EmissionMap", T),
                ("_Metallic", ShaderPropertyType.Range), ("_Glossiness", F), ("_BumpMap", T) },
            ["Game/Lit"] = new[] { ("_BaseColor", C), ("_BaseTexture", T), ("_EmissionColor", C), ("_EmissionTexture", T),
                ("_NormalTexture", T), ("_Metallic", F), ("_Smoothness", F), ("_NormalStrength", F), ("_TilingX", F),
                ("_TilingY", F), ("_OffsetX", F), ("_OffsetY", F), ("_FresnelColor", C) },
        };
        (string name, ShaderPropertyType type)[] props = Array.Empty<(string, ShaderPropertyType)>();

        Shader() { }

        // Never null: an unknown name gives a shader with no properties.
        public static Shader Find(string name)
        {
            name ??= "";
            if (cache.TryGetValue(name, out Shader s) && s != null) return s;
            // Unity's Shader.Find returns null for a name it does not know, but this stub caches
            // and returns an empty shader, so a null check after Find never fires here.
            s = new Shader { name = name };
            if (known.TryGetValue(name, out var p)) s.props = p;
            return cache[name] = s;
        }

        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        public int FindPropertyIndex(string n) => Array.FindIndex(props, p => p.name == n);
    }

    public class Material : Object
    {
        Shader m_Shader;
        List<string> m_Names = new List<string>();
        List<Color> m_Colors = new List<Color>();   // colours and floats (in r) share one list
        List<Texture> m_Texs = new List<Texture>();
        List<string> m_Keywords = new List<string>();

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
            for (int i = 0; i < (shader != null ? shader.GetPropertyCount() : 0); i++)
            {
                string n = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    // Starting values here come from the property's name and type: white colours,
                    // black for emission colours, 1 for tiling floats and 0 otherwise. Unity
                    // instead uses the defaults the shader declares.
                    case ShaderPropertyType.Color: SetColor(n, n.Contains("Emission") ? Color.black : Color.white); break;
                    case ShaderPropertyType.Texture: SetTexture(n, null); break;
                    default: SetFloat(n, n.StartsWith("_Tiling") ? 1f : 0f); break;
                }
            }
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            m_Names = new List<string>(source.m_Names);
            m_Colors = new List<Color>(source.m_Colors);
            m_Texs = new List<Texture>(source.m_Texs);
            m_Keywords = new List<string>(source.m_Keywords);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        public bool HasProperty(string n) => m_Shader != null && m_Shader.FindPropertyIndex(n) >= 0;

        int Slot(string n)
        {
            int i = m_Names.IndexOf(n);
            if (i < 0) { m_Names.Add(n); m_Colors.Add(default); m_Texs.Add(null); i = m_Names.Count - 1; }
            return i;
        }

        public void SetColor(string n, Color c) => m_Colors[Slot(n)] = c;
        public Color GetColor(string n) { int i = m_Names.IndexOf(n); return i < 0 ? default : m_Colors[i]; }
        public void SetFloat(string n, float v) => m_Colors[Slot(n)] = new Color(v, 0f, 0f, 0f);
        public void SetTexture(string n, Texture t) => m_Texs[Slot(n)] = t;

        public void EnableKeyword(string k) { if (!m_Keywords.Contains(k)) m_Keywords.Add(k); }
    }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        bool m_Readable = true;
        public TextureFormat format;
        static Texture2D white, black;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            m_Width = width; m_Height = height; format = textureFormat;
            m_Pixels = new Color32[width * height];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color32(205, 205, 205, 255); // Unity's fresh-texture grey
        }

        public static Texture2D whiteTexture => white != null ? white : (white = Solid("UnityWhite", new Color32(255, 255, 255, 255)));
        public static Texture2D blackTexture => black != null ? black : (black = Solid("UnityBlack", new Color32(0, 0, 0, 255)));
        static Texture2D Solid(string n, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < 16; i++) t.m_Pixels[i] = c;
            return t;
        }

        void Readable()
        {
            if (!m_Readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        public Color32[] GetPixels32(int miplevel = 0) { Readable(); return (Color32[])m_Pixels.Clone(); }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            Readable();
            if (colors == null || colors.Length != m_Pixels.Length)
                throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            Readable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
                throw new ArgumentException("Texture2D.SetPixels32: block is out of the texture's bounds");
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            for (int r = 0; r < blockHeight; r++) Array.Copy(colors, r * blockWidth, m_Pixels, (y + r) * m_Width + x, blockWidth);
        }

        // Uploads; makeNoLongerReadable drops the CPU copy, after which reads and writes throw.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) { m_Readable = false; m_Pixels = new Color32[0]; }
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Vector4[] m_Tangents = new Vector4[0];
        int[] m_Triangles = new int[0];
        int m_VertexCount, m_IndexCount;
        Bounds m_Bounds;
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        bool m_Readable = true;

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        // A mesh freed by UploadMeshData(true) reads as empty, as Unity's does (it logs an error there).
        T[] Get<T>(T[] a) => m_Readable ? (T[])a.Clone() : new T[0];
        T[] Put<T>(T[] a)
        {
            if (!m_Readable) throw new UnityException("Not allowed to access mesh data on mesh '" + name + "' (isReadable is false)");
            return a == null ? new T[0] : (T[])a.Clone();
        }

        public Vector3[] vertices { get => Get(m_Vertices); set { m_Vertices = Put(value); m_VertexCount = m_Vertices.Length; } }
        public Vector3[] normals { get => Get(m_Normals); set => m_Normals = Put(value); }
        public Vector2[] uv { get => Get(m_Uv); set => m_Uv = Put(value); }
        public int[] triangles
        {
            get => Get(m_Triangles);
            set
            {
                int[] t = Put(value);
                foreach (int i in t)
                    if (i < 0 || i >= m_VertexCount) throw new UnityException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                m_Triangles = t;
                m_IndexCount = t.Length;
            }
        }

        // Still answers once the CPU copy is freed, as Unity's does.
        public uint GetIndexCount(int submesh) => (uint)m_IndexCount;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is kept. Unity stores channels 1 and up as further uv sets, which this
        /// stub drops.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored, so each call replaces the single index list, whereas
        /// Unity keeps a list for each submesh. GetIndexCount likewise ignores its submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (!m_Readable) return;
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = lo;
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Per-vertex tangents from positions, normals and uvs (w is the bitangent sign).
        public void RecalculateTangents()
        {
            if (!m_Readable) return;
            int vc = m_VertexCount;
            if (m_Normals.Length != vc || m_Uv.Length != vc) { m_Tangents = new Vector4[0]; return; }
            var t1 = new Vector3[vc]; var t2 = new Vector3[vc];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                Vector2 d1 = m_Uv[b] - m_Uv[a], d2 = m_Uv[c] - m_Uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 s = (e1 * d2.y - e2 * d1.y) * r, u = (e2 * d1.x - e1 * d2.x) * r;
                t1[a] += s; t1[b] += s; t1[c] += s;
                t2[a] += u; t2[b] += u; t2[c] += u;
            }
            var tan = new Vector4[vc];
            for (int i = 0; i < vc; i++)
            {
                Vector3 n = m_Normals[i];
                Vector3 t = t1[i] - n * Vector3.Dot(n, t1[i]);
                if (t.sqrMagnitude < 1e-20f) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), t2[i]) < 0f ? -1f : 1f;
                tan[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = tan;
        }

        // Frees the CPU copy when asked: vertex data then reads as empty and writes throw; bounds stay.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            m_Readable = false;
            m_Vertices = m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Tangents = new Vector4[0]; m_Triangles = new int[0];
        }
    }
}
