// Stand-in for Unity's UI (Unity can't be had here): RectTransform anchored layout inside the parent's rect (a root
// screen-space-overlay canvas covers the screen, world units = pixels), Canvas, CanvasScaler, Graphic, Image.
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// RectTransform setters first take in any localPosition change made elsewhere (Sync), then
    /// store the value and lay out the subtree (Layout). Each node is placed at its anchor
    /// reference point in the parent's rect plus anchoredPosition. A root overlay canvas covers the
    /// screen divided by scaleFactor, which Canvas reads from a CanvasScaler on the same object.
    /// RenderMode has only the overlay value, unlike Unity's, which also has camera and world-space
    /// modes.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f), m_Pos;
        Vector2 m_Ref;        // anchor reference point (parent space) of the last layout
        Vector3 m_Written;    // localPosition the last layout wrote, to notice writes from elsewhere
        bool m_Laid;

        public Vector2 anchorMin { get => m_AnchorMin; set { Sync(); m_AnchorMin = value; Layout(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Sync(); m_AnchorMax = value; Layout(); } }
        public Vector2 pivot { get => m_Pivot; set { Sync(); m_Pivot = value; Layout(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { Sync(); m_SizeDelta = value; Layout(); } }
        public Vector2 anchoredPosition { get { Sync(); return m_Pos; } set { Sync(); m_Pos = value; Layout(); } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { Vector2 d = value - offsetMin; Sync(); m_SizeDelta -= d; m_Pos += Vector2.Scale(d, Vector2.one - m_Pivot); Layout(); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { Vector2 d = value - offsetMax; Sync(); m_SizeDelta += d; m_Pos += Vector2.Scale(d, m_Pivot); Layout(); }
        }

        // The rect in this transform's own space (the pivot at the origin).
        public Rect rect
        {
            get
            {
                Apply();
                Vector2 size = Size();
                return new Rect(-Vector2.Scale(size, m_Pivot), size);
            }
        }

        Canvas RootOverlay()
        {
            Canvas c = GetComponent<Canvas>();
            return c != null && c.enabled && c.renderMode == RenderMode.ScreenSpaceOverlay && !(parent is RectTransform) ? c : null;
        }

        Vector2 Size()
        {
            Canvas c = RootOverlay();
            if (c != null) return new Vector2(Screen.width, Screen.height) / c.scaleFactor;
            if (parent is RectTransform p) return Vector2.Scale(m_AnchorMax - m_AnchorMin, p.Size()) + m_SizeDelta;
            return m_SizeDelta;
        }

        Vector2 RefPoint()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Vector2 ps = p.Size(), pmin = -Vector2.Scale(ps, p.m_Pivot);
            Vector2 a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pmin + Vector2.Scale(ps, a);
        }

        // Takes in a localPosition written by other code (as Unity turns it into anchoredPosition).
        void Sync()
        {
            Vector3 lp = localPosition;
            if (!m_Laid) { m_Laid = true; m_Ref = RefPoint(); m_Pos = new Vector2(lp.x, lp.y) - m_Ref; m_Written = lp; return; }
            if (lp.x != m_Written.x || lp.y != m_Written.y) m_Pos += new Vector2(lp.x - m_Written.x, lp.y - m_Written.y);
            m_Written = lp;
        }

        // Places this transform from its anchors (or over the screen for a root overlay canvas).
        void Apply()
        {
            Sync();
            Canvas c = RootOverlay();
            if (c != null)
            {
                float s = c.scaleFactor;
                localScale = new Vector3(s, s, s);
                rotation = Quaternion.identity;
                position = new Vector3(Screen.width * m_Pivot.x, Screen.height * m_Pivot.y, 0f);
                m_Written = localPosition;
                return;
            }
            m_Ref = RefPoint();
            Vector2 p = m_Ref + m_Pos;
            localPosition = m_Written = new Vector3(p.x, p.y, localPosition.z);
        }

        // Lays out this rect and everything under it.
        internal void Layout()
        {
            Apply();
            for (int i = 0; i < childCount; i++) if (GetChild(i) is RectTransform r) r.Layout();
        }

        internal void LayoutFromRoot()
        {
            RectTransform top = this;
            while (top.parent is RectTransform p) top = p;
            top.Layout();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        float m_ScaleFactor = 1f;

        public bool isRootCanvas => !(transform.parent != null && transform.parent.GetComponentInParent<Canvas>() != null);

        // From the CanvasScaler on the same object when there is one.
        public float scaleFactor
        {
            get
            {
                CanvasScaler s = GetComponent<CanvasScaler>();
                if (s == null || !s.enabled) return m_ScaleFactor;
                if (s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return s.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize ? s.scaleFactor : 1f;
                float w = Screen.width / Mathf.Max(1f, s.referenceResolution.x), h = Screen.height / Mathf.Max(1f, s.referenceResolution.y);
                switch (s.screenMatchMode)
                {
                    case CanvasScaler.ScreenMatchMode.Expand: return Mathf.Min(w, h);
                    case CanvasScaler.ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                    default: return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), s.matchWidthOrHeight));
                }
            }
            set => m_ScaleFactor = value;
        }

        // A root canvas lays out its tree each frame (screen size or parents may have changed).
        internal override void EngineTick(float dt) { if (isRootCanvas && transform is RectTransform r) r.Layout(); }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases: world units are screen pixels, so the point is carried into the rect's space.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        /// <summary>
        /// The cam argument is passed on but never used. This matches Unity only for overlay
        /// canvases, where cam is expected to be null.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = default;
            if (rect == null) return false;
            rect.LayoutFromRoot();
            Vector3 l = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] ScreenMatchMode m_ScreenMatchMode;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] float m_MatchWidthOrHeight, m_ScaleFactor = 1f;
        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// An Image here has only Graphic's color and raycastTarget. Unlike Unity's Image, it holds no
    /// sprite and draws nothing.
    /// </summary>
    public class Image : MaskableGraphic { }
}
