// Stand-in for Unity's Transform (Unity can't be had here): a hierarchy of local TRS poses; world values are worked out through the parents.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Only Self is declared, unlike Unity's Space, which also has World = 0; Rotate treats any other
/// value, such as (Space)0, as world space.
/// </summary>
public enum Space { Self = 1 }

public class Transform : Component, IEnumerable
{
    internal static readonly List<Transform> s_Roots = new();   // live scene roots in sibling order
    internal Vector3 m_LocalPosition, m_LocalScale = Vector3.one;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Transform m_Parent;
    internal List<Transform> m_Children = new();

    protected Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 position
    {
        get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
        set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => m_LocalRotation = Quaternion.Normalize(m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value);
    }
    public Vector3 lossyScale
    {
        get
        {
            if (m_Parent == null) return m_LocalScale;
            var m = localToWorldMatrix; var inv = Quaternion.Inverse(rotation);
            return new Vector3((inv * (Vector3)m.GetColumn(0)).x, (inv * (Vector3)m.GetColumn(1)).y, (inv * (Vector3)m.GetColumn(2)).z);
        }
    }
    public Matrix4x4 localToWorldMatrix
    {
        get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent == null ? m : m_Parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

    static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
    public Vector3 TransformPoint(Vector3 p) { for (var t = this; t != null; t = t.m_Parent) p = t.m_LocalRotation * Vector3.Scale(p, t.m_LocalScale) + t.m_LocalPosition; return p; }
    public Vector3 InverseTransformPoint(Vector3 p) { if (m_Parent != null) p = m_Parent.InverseTransformPoint(p); return Div(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale); }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        var q = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = m_LocalRotation * q; else rotation = q * rotation;
    }
    public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
    public int childCount => m_Children.Count;
    public Transform GetChild(int i) => i >= 0 && i < m_Children.Count ? m_Children[i] : throw new UnityException("Transform child out of bounds");
    public bool IsChildOf(Transform p) { if (p == null) return false; for (var t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

    List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : Transform.s_Roots;
    public int GetSiblingIndex() => System.Math.Max(0, Siblings.IndexOf(this));
    public void SetSiblingIndex(int i) { var l = Siblings; if (!l.Remove(this)) return; l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    // Direct children by name; "a/b" walks a path of children.
    public Transform Find(string n)
    {
        var cur = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            cur = cur.m_Children.FirstOrDefault(c => !c.m_Destroyed && c.m_GameObject.m_Name == part);
            if (cur == null) return null;
        }
        return cur;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, m_Parent)) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot set the parent of '" + name + "' to itself or one of its children."); return; }
        var go = m_GameObject;
        bool was = go.Running;
        var before = was ? EngineLoop.ActiveComponents(go) : null;
        SetParentCore(p, worldPositionStays);
        if (was && !go.Running) EngineLoop.Deactivate(before);
        else if (!was && go.Running) EngineLoop.Activate(go);
    }

    // Relinks without any lifecycle calls (used while cloning and by SetParent).
    internal void SetParentCore(Transform p, bool worldPositionStays)
    {
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        if (m_Parent != null) m_Parent.m_Children.Remove(this); else s_Roots.Remove(this);
        m_Parent = p;
        if (p != null) p.m_Children.Add(this);
        else if (!m_GameObject.m_IsAsset) s_Roots.Add(this);
        if (!worldPositionStays) return;
        rotation = wr; position = wp;
        m_LocalScale = p == null ? ws : Div(ws, p.lossyScale);
    }
}
