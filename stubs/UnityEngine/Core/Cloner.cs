// Stand-in for Unity's Object.Instantiate (Unity can't be had here): copies a hierarchy (or an asset) field by field by Unity's
// serialization rules, remapping references inside the copy, before any Awake runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine;

internal static class Cloner
{
    sealed class RefEq : IEqualityComparer<object>
    {
        internal static readonly RefEq I = new RefEq();
        bool IEqualityComparer<object>.Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly HashSet<Type> s_Stops = new HashSet<Type> { typeof(object), typeof(ValueType), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject), typeof(GameObject) };
    static readonly Dictionary<Type, FieldInfo[]> s_Plans = new();
    static readonly Dictionary<Type, bool> s_HasRefs = new();

    internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
    {
        if (Object.Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
        if (ReferenceEquals(srcGo, null)) return CloneAsset(original);
        var map = new Dictionary<object, object>(RefEq.I);
        var pairs = new List<KeyValuePair<Component, Component>>();
        var copy = CloneTree(srcGo, map, pairs);
        copy.m_Name = srcGo.m_Name + "(Clone)";
        foreach (var p in pairs)
        {
            if (p.Key is Behaviour b) ((Behaviour)p.Value).m_Enabled = b.m_Enabled;
            CopyFields(p.Key, p.Value, map);
        }
        Transform src = srcGo.T, t = copy.T;
        if (pos.HasValue) { t.SetParentCore(parent, false); t.position = pos.Value; t.rotation = rot.Value; }
        else if (parent != null && !worldStays) t.SetParentCore(parent, false);
        else
        {
            t.SetParentCore(null, false);
            t.m_LocalPosition = src.position; t.m_LocalRotation = src.rotation;
            if (parent != null) { t.m_LocalScale = src.lossyScale; t.SetParentCore(parent, true); }
        }
        if (copy.Running) EngineLoop.Activate(copy);
        return (Object)map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
    {
        Transform st = src.T;
        var g = new GameObject(src.m_Name, st.GetType(), false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
        g.m_ActiveSelf = src.m_ActiveSelf;
        Transform dt = g.T;
        dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
        map[src] = g; map[st] = dt;
        pairs.Add(new KeyValuePair<Component, Component>(st, dt));
        foreach (var c in src.m_Components.Skip(1))
        {
            if (c.m_Destroyed) continue;
            var n = Component.Create(c.GetType(), g);
            g.m_Components.Add(n);
            EngineLoop.Register(n);
            map[c] = n;
            pairs.Add(new KeyValuePair<Component, Component>(c, n));
        }
        foreach (var ch in st.m_Children)
        {
            if (ch.m_Destroyed) continue;
            var cg = CloneTree(ch.m_GameObject, map, pairs);
            cg.T.m_Parent = dt; dt.m_Children.Add(cg.T);
        }
        return g;
    }

    // ScriptableObjects and engine assets (Mesh, Material, Texture2D, ...): a new object with the fields copied.
    static Object CloneAsset(Object original)
    {
        var t = original.GetType();
        var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        Object n;
        if (ctor != null) n = (Object)ctor.Invoke(null);
        else { n = (Object)FormatterServices.GetUninitializedObject(t); n.Register(); }
        CopyFields(original, n, new Dictionary<object, object>(RefEq.I) { [original] = n });
        n.m_Name = original.m_Name + "(Clone)";
        n.hideFlags = original.hideFlags;
        if (n is ScriptableObject) { Life.Call(n, Life.Awake); Life.Call(n, Life.OnEnable); }
        return n;
    }

    static bool Engine(Type t) { var ns = t.Namespace ?? ""; return ns == "UnityEngine" || ns.StartsWith("UnityEngine.") || ns == "TMPro" || ns.StartsWith("TMPro."); }
    static bool SystemType(Type t) => (t.Namespace ?? "").StartsWith("System");
    static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
    static bool Element(Type e) => !e.IsArray && !IsList(e) && Serializable(e);
    static bool Serializable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Element(t.GetElementType());
        if (IsList(t)) return Element(t.GetGenericArguments()[0]);
        if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || SystemType(t)) return false;
        return Engine(t) || (t.Attributes & TypeAttributes.Serializable) != 0;
    }

    // Fields to copy: all of them for engine types (UnityEngine/TMPro), else public or [SerializeField] ones of serializable
    // types, not readonly; never [NonSerialized], delegates, or the core bases' own state.
    static FieldInfo[] Plan(Type type)
    {
        if (s_Plans.TryGetValue(type, out var plan)) return plan;
        var l = new List<FieldInfo>();
        for (var k = type; k != null && !s_Stops.Contains(k); k = k.BaseType)
            foreach (var f in k.GetFields(Fields))
                if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                    && (Engine(k) || ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && Serializable(f.FieldType))))
                    l.Add(f);
        return s_Plans[type] = l.ToArray();
    }

    static bool HasRefs(Type t)
    {
        if (s_HasRefs.TryGetValue(t, out bool r)) return r;
        s_HasRefs[t] = false;
        r = Plan(t).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasRefs(f.FieldType)));
        return s_HasRefs[t] = r;
    }

    static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        foreach (var f in Plan(src.GetType())) f.SetValue(dst, Value(f.GetValue(src), map));
    }

    static object Value(object v, Dictionary<object, object> map)
    {
        // A null in a field of a plain [Serializable] class stays null in the copy here. Unity's
        // serializer, which its Instantiate goes through, gives such a field a new default
        // instance.
        if (v == null) return null;
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        if (v is Delegate || v is MemberInfo) return v;
        // Plain objects, lists and arrays already copied during this call are reused, so two
        // fields that shared one instance end up sharing one copy. Unity's serializer gives each
        // such field its own copy unless the field is marked [SerializeReference].
        if (map.TryGetValue(v, out var done)) return done;
        if (v is Array a)
        {
            if (a.Rank != 1) return a.Clone();
            var n = Array.CreateInstance(t.GetElementType(), a.Length);
            map[v] = n;
            for (int i = 0; i < a.Length; i++) n.SetValue(Value(a.GetValue(i), map), i);
            return n;
        }
        if (t.IsGenericType)
        {
            var g = t.GetGenericTypeDefinition();
            if (g == typeof(List<>)) { var n = (IList)Activator.CreateInstance(t); map[v] = n; foreach (var e in (IList)v) n.Add(Value(e, map)); return n; }
            if (g == typeof(Dictionary<,>) || g == typeof(HashSet<>))
            {
                var n = Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = n;
                if (n is IDictionary d) foreach (DictionaryEntry e in (IDictionary)v) d[Value(e.Key, map)] = Value(e.Value, map);
                else { var add = t.GetMethod("Add"); foreach (var e in (IEnumerable)v) add.Invoke(n, new[] { Value(e, map) }); }
                return n;
            }
        }
        if (t.IsValueType)
        {
            if (!HasRefs(t)) return v;
            var box = RuntimeHelpers.GetObjectValue(v);
            CopyFields(v, box, map);
            return box;
        }
        // The copy keeps the value's runtime type, so a base-class field holding a derived
        // instance stays derived. Unity's default serialization rebuilds such a field as the
        // declared type and drops the derived fields.
        if (Engine(t) || ((t.Attributes & TypeAttributes.Serializable) != 0 && !SystemType(t)))
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var n = ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
        return v;
    }
}
