// Stand-in for Unity's player loop (Unity can't be had here): EngineLoop (stub-only) steps frames; lifecycle, destroys, Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class EngineLoop
{
    internal static readonly List<Component> s_Components = new();        // creation order
    internal static readonly List<MonoBehaviour> s_Behaviours = new();  // [DefaultExecutionOrder], then creation
    internal static readonly List<Coroutine> s_Coroutines = new();
    static readonly List<KeyValuePair<Object, double>> s_Destroys = new();
    static double s_FixedAcc;
    internal static bool InFrame;
    // Stub-only: exceptions thrown by scripts and engine hooks (logged as Unity does, and kept here).
    public static readonly List<Exception> Exceptions = new();

    public static void Run(float seconds, float dt = 1f / 60f) { for (int i = 0, n = (int)Math.Ceiling(seconds / dt - 1e-4); i < n; i++) Step(dt); }

    public static void Step(float dt = 1f / 60f)
    {
        if (InFrame) throw new InvalidOperationException("EngineLoop.Step called inside a frame");
        InFrame = true;
        try
        {
            Time.BeginFrame(dt);
            Input.BeginFrame();
            for (bool more = true; more;)
            {
                more = false;
                foreach (var mb in s_Behaviours.ToArray())
                    if (Runs(mb) && !mb.m_Started)
                    {
                        mb.m_Started = more = true;
                        if (Life.Call(mb, Life.Start) is IEnumerator e && Runs(mb)) mb.StartCoroutine(e);
                    }
            }
            s_FixedAcc += Time.deltaTime;
            // Fixed steps run until the accumulator is drained, however many that takes. Unity
            // stops once maximumDeltaTime of fixed time has been simulated in one frame.
            while (Time.fixedDeltaTime > 0 && s_FixedAcc >= Time.fixedDeltaTime - 1e-7)
            {
                s_FixedAcc -= Time.fixedDeltaTime;
                Time.BeginFixed();
                try { Each(Life.FixedUpdate); Physics.Simulate(Time.fixedDeltaTime); }
                finally { Time.EndFixed(); }
            }
            foreach (var c in s_Components.ToArray())
                if (c.m_EnabledCalled && !c.m_Destroyed)
                    try { c.EngineTick(Time.deltaTime); } catch (Exception e) { Report(e, c); }
            Each(Life.Update);
            Resume(false);
            Each(Life.LateUpdate);
            Resume(true);
            FlushDestroys();
            s_Components.RemoveAll(c => c.m_Destroyed);
            s_Behaviours.RemoveAll(c => c.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done);
        }
        finally { Input.EndFrame(); InFrame = false; }
    }

    static bool Runs(MonoBehaviour mb) => mb.m_EnabledCalled && !mb.m_Destroyed;
    static void Each(int which) { foreach (var mb in s_Behaviours.ToArray()) if (mb.m_Started && Runs(mb) && Life.Has(mb, which)) Life.Call(mb, which); }

    static void Resume(bool endOfFrame)
    {
        foreach (var c in s_Coroutines.ToArray())
        {
            if (c.m_Done || c.m_EndOfFrame != endOfFrame) continue;
            if (Object.Dead(c.m_Owner) || !c.m_Owner.m_GameObject.Running) c.Stop();
            else if (c.Ready) c.Advance();
        }
    }

    internal static void Report(Exception e, Object context) { Exceptions.Add(e); Debug.LogException(e, context); }
    static void Guard(Action a, Object ctx) { try { a(); } catch (Exception e) { Report(e, ctx); } }

    internal static void Register(Component c)
    {
        s_Components.Add(c);
        if (!(c is MonoBehaviour mb)) return;
        int i = s_Behaviours.Count;
        while (i > 0 && s_Behaviours[i - 1].m_Order > mb.m_Order) i--;
        s_Behaviours.Insert(i, mb);
    }

    // Lifecycle steps: engine hook first, then the script message.
    static void Awake(Component c) { if (c.m_Awoken) return; c.m_Awoken = true; Guard(c.EngineAwake, c); if (c is MonoBehaviour) Life.Call(c, Life.Awake); }
    internal static void Enable(Component c) { c.m_EnabledCalled = true; Guard(c.EngineOnEnable, c); if (c is MonoBehaviour) Life.Call(c, Life.OnEnable); }
    internal static void Disable(Component c) { c.m_EnabledCalled = false; Guard(c.EngineOnDisable, c); if (c is MonoBehaviour) Life.Call(c, Life.OnDisable); }
    static void Destroyed(Component c) { Guard(c.EngineOnDestroy, c); if (c is MonoBehaviour) Life.Call(c, Life.OnDestroy); }

    // A component added to a running object: Awake, then OnEnable when enabled.
    internal static void Wake(Component c)
    {
        Awake(c);
        if (!c.m_Destroyed && c.WantsEnable && !c.m_EnabledCalled && c.m_GameObject.Running) Enable(c);
    }

    // An object that became active in a live hierarchy: engine components first, then scripts by execution order.
    internal static void Activate(GameObject root)
    {
        var list = new List<Component>();
        root.Walk(false, list);
        var ordered = list.Where(c => !(c is MonoBehaviour)).Concat(list.OfType<MonoBehaviour>().OrderBy(m => m.m_Order).ThenBy(m => m.m_Seq)).ToList();
        foreach (var c in ordered) if (!c.m_Destroyed && c.m_GameObject.Running) Wake(c);
    }

    internal static List<Component> ActiveComponents(GameObject go) { var l = new List<Component>(); go.Walk(false, l); return l; }

    // Components that were running before a deactivation: OnDisable, and their coroutines stop.
    internal static void Deactivate(List<Component> before)
    {
        foreach (var c in before)
        {
            if (c.m_Destroyed || c.m_GameObject.Running) continue;
            if (c.m_EnabledCalled) Disable(c);
            if (c is MonoBehaviour mb) StopCoroutines(mb);
        }
    }
    static void StopCoroutines(MonoBehaviour mb) { foreach (var c in s_Coroutines) if (ReferenceEquals(c.m_Owner, mb)) c.Stop(); }

    internal static void MakeAsset(GameObject go)
    {
        var before = go.Running ? ActiveComponents(go) : null;
        go.m_IsAsset = true;
        var t = go.T;
        if (t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
        Transform.s_Roots.Remove(t);
        if (before != null) Deactivate(before);
    }

    internal static void ScheduleDestroy(Object o, float t) => s_Destroys.Add(new KeyValuePair<Object, double>(o, Time.timeAsDouble + Math.Max(0f, t)));

    static void FlushDestroys()
    {
        for (int round = 0; round < 16; round++)
        {
            double now = Time.timeAsDouble + 1e-6;
            var due = s_Destroys.Where(p => p.Value <= now).Select(p => p.Key).ToList();
            if (due.Count == 0) return;
            s_Destroys.RemoveAll(p => p.Value <= now);
            foreach (var o in due) DestroyNow(o);
        }
    }

    internal static void DestroyNow(Object o)
    {
        if (Object.Dead(o)) return;
        if (o is GameObject go) { KillTree(go); return; }
        if (o is Component c && !ReferenceEquals(c.m_GameObject, null))
        {
            // Destroying a Transform destroys its whole GameObject here. Unity refuses to destroy
            // a Transform component and logs an error instead.
            if (c is Transform) { KillTree(c.m_GameObject); return; }
            if (c.m_EnabledCalled) Disable(c);
            if (c.m_Awoken) Destroyed(c);
            Unhook(c);
            c.m_GameObject.m_Components.Remove(c);
            return;
        }
        if (o is ScriptableObject) { Life.Call(o, Life.OnDisable); Life.Call(o, Life.OnDestroy); }
        o.MarkDead();
    }

    static void Unhook(Component c)
    {
        if (c is MonoBehaviour mb) StopCoroutines(mb);
        c.MarkDead();
    }

    // Whole hierarchy: OnDisable for the running ones, OnDestroy for the woken ones (parents first), then unlinked and dead.
    static void KillTree(GameObject go)
    {
        if (go.m_Dying) return;
        var all = new List<GameObject>();
        void Collect(GameObject g) { all.Add(g); g.m_Dying = true; foreach (var ch in g.T.m_Children) Collect(ch.m_GameObject); }
        Collect(go);
        foreach (var g in all) foreach (var c in g.m_Components.ToArray()) if (!c.m_Destroyed && c.m_EnabledCalled) Disable(c);
        foreach (var g in all) foreach (var c in g.m_Components.ToArray()) if (!c.m_Destroyed && c.m_Awoken) Destroyed(c);
        var t = go.T;
        if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t); else Transform.s_Roots.Remove(t);
        t.m_Parent = null;
        foreach (var g in all) { foreach (var c in g.m_Components) Unhook(c); g.MarkDead(); }
    }

    // Stub-only: destroys everything (scene, DontDestroyOnLoad, assets), clears Resources, Input, Time and pending work.
    public static void Reset()
    {
        if (InFrame) throw new InvalidOperationException("EngineLoop.Reset called inside a frame");
        foreach (var t in Transform.s_Roots.ToArray()) DestroyNow(t.m_GameObject);
        foreach (var o in Object.s_Live.Values.ToArray()) if (o is GameObject g && g.T.m_Parent == null) DestroyNow(g);
        foreach (var o in Object.s_Live.Values.ToArray()) if (o is Component) o.MarkDead(); else DestroyNow(o);
        Object.s_Live.Clear(); Transform.s_Roots.Clear();
        s_Components.Clear(); s_Behaviours.Clear(); s_Coroutines.Clear(); s_Destroys.Clear();
        s_FixedAcc = 0;
        Resources.Clear(); Input.Reset(); Time.Reset(); Screen.Reset();
        Exceptions.Clear();
    }
}

public static class Time
{
    static double s_Time, s_Unscaled, s_Fixed;
    static float s_Delta, s_UDelta;
    static bool s_InFixed;
    public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
    public static float unscaledDeltaTime => s_InFixed ? fixedDeltaTime : s_UDelta;
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble => s_InFixed ? s_Fixed : s_Time;
    public static float unscaledTime => (float)s_Unscaled;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float maximumDeltaTime { get; set; } = 0.3333333f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    /// <summary>
    /// dt is used whole, so deltaTime is never capped at maximumDeltaTime here. Unity caps
    /// Time.deltaTime at that value.
    /// </summary>
    internal static void BeginFrame(float dt) { frameCount++; s_UDelta = dt; s_Delta = dt * timeScale; s_Time += s_Delta; s_Unscaled += dt; }
    internal static void BeginFixed() { s_InFixed = true; s_Fixed += fixedDeltaTime; }
    internal static void EndFixed() => s_InFixed = false;
    internal static void Reset() { s_Time = s_Unscaled = s_Fixed = 0; s_Delta = s_UDelta = 0; s_InFixed = false; frameCount = 0; fixedDeltaTime = 0.02f; timeScale = 1f; maximumDeltaTime = 0.3333333f; }
}
