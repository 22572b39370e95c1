// Stand-in for Unity's MonoBehaviour, coroutines and yield instructions (Unity can't be had here): run by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Only StartCoroutine with an IEnumerator and StopCoroutine with a Coroutine are given here;
/// Unity's MonoBehaviour also has StopAllCoroutines, Invoke and the string forms of StartCoroutine.
/// </summary>
public class MonoBehaviour : Behaviour
{
    internal bool m_Started;
    internal readonly int m_Order;
    public MonoBehaviour() => m_Order = Life.Order(GetType());

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_Destroyed || !m_GameObject.Running)
        {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        var c = new Coroutine(this, routine);
        EngineLoop.s_Coroutines.Add(c);
        c.Advance();
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
}

public class YieldInstruction { }
public sealed class WaitForEndOfFrame : YieldInstruction { }

// A derived operation either calls Complete() when done or overrides IsDoneNow.
public class AsyncOperation : YieldInstruction
{
    bool m_Done;
    internal virtual bool IsDoneNow => m_Done;
    /// <summary>
    /// isDone is the only state given here; Unity's AsyncOperation also has progress, priority,
    /// allowSceneActivation and a completed event.
    /// </summary>
    public bool isDone => IsDoneNow;
    internal void Complete() => m_Done = true;
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_Owner;
    readonly Stack<IEnumerator> m_Stack = new();
    object m_Wait;
    int m_Frame;
    double m_Until;
    internal bool m_Done, m_EndOfFrame;

    internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_Owner = owner; m_Stack.Push(root); }
    internal void Stop() { m_Done = true; m_Stack.Clear(); m_Wait = null; }

    internal bool Ready => Time.frameCount >= m_Frame && Time.timeAsDouble + 1e-6 >= m_Until
        && (!(m_Wait is Coroutine c) || c.m_Done) && (!(m_Wait is AsyncOperation op) || op.isDone);

    // Runs until the next yield that waits; nested IEnumerators run inline as sub-coroutines.
    internal void Advance()
    {
        while (!m_Done)
        {
            if (m_Stack.Count == 0) { Stop(); return; }
            var top = m_Stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { EngineLoop.Report(e, m_Owner); Stop(); return; }
            if (m_Done) return;
            if (!more) { m_Stack.Pop(); continue; }
            object y = top.Current;
            m_Wait = null; m_Until = 0; m_EndOfFrame = false; m_Frame = Time.frameCount + 1;
            switch (y)
            {
                case IEnumerator e: m_Stack.Push(e); continue;
                case Coroutine _: case AsyncOperation _: m_Wait = y; return;
                case WaitForEndOfFrame _: m_EndOfFrame = true; m_Frame = EngineLoop.InFrame ? Time.frameCount : Time.frameCount + 1; return;
                default: return;
            }
        }
    }
}

// Reflection over the script messages (private ones too), cached per type.
internal static class Life
{
    internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, FixedUpdate = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;
    static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "FixedUpdate", "LateUpdate", "OnDisable", "OnDestroy" };
    static readonly Dictionary<Type, MethodInfo[]> s_Methods = new();
    static readonly Dictionary<Type, int> s_Order = new();

    internal static MethodInfo Method(Type t, string name)
    {
        for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
        {
            var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }
    internal static bool Has(Object o, int which) => Methods(o.GetType())[which] != null;
    static MethodInfo[] Methods(Type t)
    {
        if (!s_Methods.TryGetValue(t, out var a)) s_Methods[t] = a = Array.ConvertAll(Names, n => Method(t, n));
        return a;
    }
    internal static int Order(Type t)
    {
        if (!s_Order.TryGetValue(t, out int o))
            s_Order[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true) is object[] a && a.Length > 0) ? ((DefaultExecutionOrder)a[0]).order : 0;
        return o;
    }
    // Calls the message if the type has it; exceptions are logged (as Unity does) and kept in EngineLoop.Exceptions.
    internal static object Call(Object target, int which)
    {
        var m = Methods(target.GetType())[which];
        if (m == null) return null;
        try { return m.Invoke(target, null); }
        catch (TargetInvocationException e) { EngineLoop.Report(e.InnerException ?? e, target); return null; }
    }
}
