// Stand-in for Unity's GameObject, Component, Behaviour and scenes (Unity can't be had here): components, activation, lookups, primitives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Unity's PrimitiveType also has Quad, which this stub leaves out. The other values keep Unity's
/// order.
/// </summary>
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane }

public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new();
    internal bool m_ActiveSelf = true, m_IsAsset, m_DontDestroy, m_Dying;
    /// <summary>
    /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for any other
    /// value.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here. Unity throws when the tag is not defined in the tag manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject(string name) : this(name, typeof(Transform), true) { }
    internal GameObject(string name, Type transformType, bool sceneRoot)
    {
        m_Name = name ?? "";
        var t = (Transform)Component.Create(transformType, this);
        m_Components.Add(t);
        EngineLoop.Register(t);
        if (sceneRoot) Transform.s_Roots.Add(t);
    }

    public Transform transform { get { Check(); return (Transform)m_Components[0]; } }
    internal Transform T => (Transform)m_Components[0];
    Transform Tr => T;
    void Check() { if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it."); }

    internal GameObject Root { get { var t = T; while (t.m_Parent != null) t = t.m_Parent; return t.m_GameObject; } }
    internal bool IsLive => !m_Destroyed && !Root.m_IsAsset;
    public bool activeSelf { get { Check(); return m_ActiveSelf; } }
    public bool activeInHierarchy { get { for (var t = T; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false; return true; } }
    internal bool Running => IsLive && activeInHierarchy;

    public void SetActive(bool value)
    {
        Check();
        if (m_ActiveSelf == value) return;
        bool was = Running;
        var before = was ? EngineLoop.ActiveComponents(this) : null;
        m_ActiveSelf = value;
        if (was && !Running) EngineLoop.Deactivate(before);
        else if (!was && Running) EngineLoop.Activate(this);
    }

    public Scene scene => m_Destroyed || Root.m_IsAsset ? default : new Scene(Root.m_DontDestroy ? 2 : 1);
    public bool CompareTag(string t) => tag == t;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        Check();
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("AddComponent: '" + type + "' is not a non-abstract Component type"); return null; }
        if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
        if (type.IsDefined(typeof(DisallowMultipleComponent), true) && m_Components.Any(c => c.GetType() == type))
        { Debug.LogWarning("Can't add component '" + type.Name + "' to " + m_Name + " because such a component is already added to the game object!"); return null; }
        foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var need in new[] { rc.m_Type0 })
                if (need != null && !need.IsAbstract && GetComponent(need) == null) AddComponent(need);
        var comp = Component.Create(type, this);
        m_Components.Add(comp);
        EngineLoop.Register(comp);
        if (Running) EngineLoop.Wake(comp);
        return comp;
    }

    // Adding a RectTransform (or another Transform subclass) replaces the Transform in place, keeping pose and links.
    Component ReplaceTransform(Type type)
    {
        var old = T;
        if (type.IsInstanceOfType(old)) return old;
        if (!old.GetType().IsAssignableFrom(type)) return null;
        var n = (Transform)Component.Create(type, this);
        n.m_LocalPosition = old.m_LocalPosition; n.m_LocalRotation = old.m_LocalRotation; n.m_LocalScale = old.m_LocalScale;
        n.m_Parent = old.m_Parent; n.m_Children = old.m_Children; old.m_Children = new List<Transform>();
        foreach (var c in n.m_Children) c.m_Parent = n;
        var list = n.m_Parent != null ? n.m_Parent.m_Children : Transform.s_Roots;
        int i = list.IndexOf(old); if (i >= 0) list[i] = n;
        m_Components[0] = n;
        old.MarkDead();
        EngineLoop.Register(n);
        if (Running) EngineLoop.Wake(n);
        return n;
    }

    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
    public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

    // Depth first from this object; without includeInactive only objects active in the hierarchy count.
    internal void Walk(bool includeInactive, List<Component> into)
    {
        void Go(GameObject g, bool active)
        {
            active &= g.m_ActiveSelf;
            if (!active && !includeInactive) return;
            foreach (var c in g.m_Components) if (!c.m_Destroyed) into.Add(c);
            foreach (var ch in g.T.m_Children.ToArray()) Go(ch.m_GameObject, active);
        }
        var p = T.m_Parent;
        Go(this, p == null || p.m_GameObject.activeInHierarchy);
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) { var l = new List<Component>(); Walk(includeInactive, l); return l.OfType<T>().FirstOrDefault(); }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<Component>(); Walk(includeInactive, l); return l.OfType<T>().ToArray(); }
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var r = new List<T>();
        for (var t = Tr; t != null; t = t.m_Parent)
            if (includeInactive || t.m_GameObject.activeInHierarchy) r.AddRange(t.m_GameObject.GetComponents<T>());
        return r.ToArray();
    }
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

    // A real mesh (built once, kept as an asset), a MeshRenderer with the default material and Unity's collider for the shape.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
        go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            default: go.AddComponent<MeshCollider>().sharedMesh = Primitives.Get(type); break;
        }
        return go;
    }
}

public class Component : Object
{
    [ThreadStatic] static GameObject s_Owner;
    static int s_Seq;
    internal GameObject m_GameObject;
    internal int m_Seq;
    internal bool m_Awoken, m_EnabledCalled;

    public Component() { m_GameObject = s_Owner; m_Seq = ++s_Seq; }

    // Creates a component already bound to its GameObject, so constructors can see gameObject.
    internal static Component Create(Type type, GameObject owner)
    {
        var prev = s_Owner; s_Owner = owner;
        try { return (Component)Activator.CreateInstance(type, true); }
        catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        finally { s_Owner = prev; }
    }

    public GameObject gameObject { get { if (m_Destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it."); return m_GameObject; } }
    public Transform transform => gameObject.transform;
    internal virtual bool WantsEnable => true;

    // Hooks for engine (non-script) components, called at the same points as Awake/OnEnable/OnDisable/OnDestroy, and each frame.
    internal virtual void EngineAwake() { }
    internal virtual void EngineOnEnable() { }
    internal virtual void EngineOnDisable() { }
    internal virtual void EngineOnDestroy() { }
    internal virtual void EngineTick(float dt) { }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;
    internal override bool WantsEnable => m_Enabled;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (m_Destroyed || !m_Awoken || !m_GameObject.Running) return;
            if (value && !m_EnabledCalled) EngineLoop.Enable(this);
            else if (!value && m_EnabledCalled) EngineLoop.Disable(this);
        }
    }
}
