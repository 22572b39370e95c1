using UnityEngine;

namespace DistractionGrenade
{
    // A rectangle in the shared model atlas, mapping unit coordinates into it.
    internal struct UvRect
    {
        public float u0, v0, u1, v1;
        public UvRect(float u0, float v0, float u1, float v1)
        {
            this.u0 = u0; this.v0 = v0; this.u1 = u1; this.v1 = v1;
        }
        /// <summary>
        /// Linear in s and t, and values outside 0..1 extrapolate past the rect. For example,
        /// (0.52, 0.78, 0.60, 0.86).Map(0.5, 0.5) gives (0.56, 0.82).
        /// </summary>
        public Vector2 Map(float s, float t)
        {
            return new Vector2(u0 + (u1 - u0) * s, v0 + (v1 - v0) * t);
        }
        public Vector2 Center { get { return Map(0.5f, 0.5f); } }
    }
}
