// Stand-in for Unity's Object, ScriptableObject, Resources, Debug, Application, Screen and the script attributes (Unity can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Only DontUnloadUnusedAsset of Unity's hide flags is defined, with Unity's value 32.
/// </summary>
[Flags]
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
/// <summary>
/// Unity's LogType also has Assert = 1, which is not defined here; the other values match Unity's
/// numbers.
/// </summary>
public enum LogType { Error, Warning = 2, Log, Exception }

public class UnityException : SystemException { public UnityException(string m) : base(m) { } }
public class MissingReferenceException : SystemException { public MissingReferenceException(string m) : base(m) { } }

public class Object
{
    static int s_NextId;
    internal static readonly Dictionary<int, Object> s_Live = new();
    int m_InstanceID;
    internal string m_Name;
    internal bool m_Destroyed;
    public HideFlags hideFlags { get; set; }

    public Object() => Register();
    internal void Register() { m_InstanceID = ++s_NextId; m_Name = m_Name ?? ""; s_Live[m_InstanceID] = this; }
    internal void MarkDead() { m_Destroyed = true; s_Live.Remove(m_InstanceID); }

    public string name
    {
        get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name;
        set { if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value; else m_Name = value; }
    }

    internal static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
    public static bool operator ==(Object a, Object b) { bool x = Dead(a), y = Dead(b); return x || y ? x && y : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => (o is null || o is Object) && this == (Object)o;
    public override int GetHashCode() => m_InstanceID;
    public override string ToString() => Dead(this) ? "null" : name + " (" + GetType().FullName + ")";

    public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
    public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, false, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

    // Destroy happens at the end of the frame (or of the first frame t seconds on); the object stays != null until then.
    public static void Destroy(Object obj, float t = 0f)
    {
        if (Dead(obj)) return;
        if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
        EngineLoop.ScheduleDestroy(obj, t);
    }
    /// <summary>
    /// allowDestroyingAssets is ignored in this stub; Unity refuses to destroy an asset unless it
    /// is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
    {
        if (obj is Transform tr && !Dead(tr)) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
        EngineLoop.DestroyNow(obj);
    }
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (Dead(go)) return;
        // Here a child's root is kept; Unity only warns and keeps nothing unless the target is a
        // root GameObject or on one.
        go.transform.root.gameObject.m_DontDestroy = true;
    }

    // Loaded objects: not assets, active unless asked for inactive ones too; creation order.
    internal static List<Object> Find(Type t, bool includeInactive, bool assetsToo)
    {
        var r = new List<Object>();
        foreach (var o in s_Live.OrderBy(p => p.Key).Select(p => p.Value))
        {
            if (o.m_Destroyed || !t.IsInstanceOfType(o)) continue;
            var go = o as GameObject ?? (o as Component)?.m_GameObject;
            if (!ReferenceEquals(go, null) && !assetsToo && (!go.IsLive || (!includeInactive && !go.activeInHierarchy))) continue;
            r.Add(o);
        }
        return r;
    }
    public static T[] FindObjectsOfType<T>() where T : Object => Find(typeof(T), false, false).Cast<T>().ToArray();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Life.Call(so, Life.Awake); Life.Call(so, Life.OnEnable);
        return so;
    }
}

public static class Resources
{
    static readonly Dictionary<string, Object> s_Assets = new(StringComparer.OrdinalIgnoreCase);
    static string Key(string p) => (p ?? "").Replace('\\', '/').Trim('/');

    // Stub-only: makes the object loadable at path. A GameObject becomes an asset (no scene, behaviours never run).
    public static void Register(string path, Object asset)
    {
        if (asset is GameObject go) EngineLoop.MakeAsset(go);
        s_Assets[Key(path)] = asset;
    }
    internal static void Clear() => s_Assets.Clear();
    public static Object Load(string path, Type type)
    {
        if (!s_Assets.TryGetValue(Key(path), out var o) || Object.Dead(o)) return null;
        if (type.IsInstanceOfType(o)) return o;
        return o is GameObject g && typeof(Component).IsAssignableFrom(type) ? g.GetComponent(type) : null;
    }
    public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find(typeof(T), true, true).Cast<T>().ToArray();
}

public static class Debug
{
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    /// <summary>
    /// context is ignored here; Unity uses it to highlight the object in the editor.
    /// </summary>
    public static void LogException(Exception e, Object context) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);

    // Printed as BepInEx shows Unity's log, and raised on Application.logMessageReceived.
    static void Write(LogType type, object message, string stack = "")
    {
        string text = message?.ToString() ?? "Null";
        string level = type == LogType.Log ? "Info   " : type == LogType.Warning ? "Warning" : "Error  ";
        Console.WriteLine("[" + level + ": Unity Log] " + text + (type == LogType.Exception && !string.IsNullOrEmpty(stack) ? "\n" + stack : ""));
        Application.Raise(text, stack ?? "", type);
    }
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    internal static void Raise(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);
}

public static class Screen
{
    /// <summary>
    /// Settable and 1920 by 1080 here; Unity's width and height are read-only and give the real
    /// window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
    internal static void Reset() { width = 1920; height = 1080; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) => this.order = order; public int order { get; } }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    /// <summary>
    /// Only one type is taken; Unity's RequireComponent also has m_Type1 and m_Type2 and
    /// constructors for two and three types.
    /// </summary>
    public Type m_Type0;
    public RequireComponent(Type t) => m_Type0 = t;
}
