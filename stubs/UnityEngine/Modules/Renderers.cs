// Stand-in for Unity's renderer components (Unity can't be had here): Renderer and kin, MeshFilter, Light, Camera, Animator/Animation markers.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer components keep their own material slots and give a world-space box from a mesh's
    /// bounds carried through a transform by the shared Geometry helper. Cameras enter a static
    /// list while enabled so that main can search it. LightType here has only Spot and Point, while
    /// Unity's also has Directional, with the value 1.
    /// </summary>
    public enum LightType { Spot, Point = 2 }
    public enum LightShadows { None }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = new Material[0];
        bool[] m_Own = new bool[0];   // slots holding this renderer's own copy (made by reading material)
        public int sortingOrder;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) { m_Materials = new Material[1]; m_Own = new bool[1]; }
                m_Materials[0] = value; m_Own[0] = false;
            }
        }

        // Reading gives the renderer its own copy of each shared material, once.
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        void Instance(int i)
        {
            if (i >= m_Materials.Length || m_Own[i] || m_Materials[i] == null) return;
            m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
            m_Own[i] = true;
        }

        internal virtual Mesh BoundsMesh => null;
        internal virtual Transform BoundsSpace => transform;

        // World-space box around the mesh bounds carried through the transform.
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                Transform t = BoundsSpace;
                if (m == null) return new Bounds(t.position, Vector3.zero);
                return Geometry.WorldBounds(t.localToWorldMatrix, m.bounds.center, m.bounds.extents);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        internal override Mesh BoundsMesh => sharedMesh;
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }

    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f, spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public float fieldOfView = 60f;

        internal override void EngineOnEnable() { if (!all.Contains(this)) all.Add(this); }
        internal override void EngineOnDisable() => all.Remove(this);
        internal override void EngineOnDestroy() => all.Remove(this);

        static bool Live(Camera c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                return all.Find(c => Live(c) && c.gameObject.CompareTag("MainCamera"));
            }
        }
    }

    public class Animator : Behaviour { }

    public sealed class Animation : Behaviour { }

    static class Geometry
    {
        // Axis-aligned world box around a local box carried by a matrix.
        internal static Bounds WorldBounds(Matrix4x4 m, Vector3 c, Vector3 e)
        {
            Vector3 wc = m.MultiplyPoint3x4(c);
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 we = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(wc, we * 2f);
        }
    }
}
