// Stand-in of the Unity engine (UnityEngine): the player loop.
//
// HOST HOOK (not Unity API). The host drives the engine only through these members:
//   EngineLoop.Step(float dt)        run one frame: Start of new scripts, FixedUpdate (+ physics) at
//                                    Time.fixedDeltaTime steps, Update, animators, LateUpdate, coroutines and
//                                    Invoke calls, OnGUI (KeyDown events, then one Repaint pass), deferred Destroy.
//   EngineLoop.Drawn                 what IMGUI drew in the last frame, one line per control: "Kind: caption [= value]".
//   EngineLoop.Click(caption)        the next frame, the Button/Toggle/Toolbar/SelectionGrid entry with this caption is clicked
//                                    (a button or toggle drawn with no caption is listed as "Toggle[#N]" and clicked as "#N").
//   EngineLoop.Type(text)            the next frame, the focused text field (else the first one drawn) gets this text.
//   EngineLoop.DataFolder            folder behind Application.persistentDataPath.
//   EngineLoop.QuitRequested         set once Application.Quit was called (EngineLoop.ExitCode holds its code).
//   Input.SetKey(key, down), Input.SetMousePosition(pos), Input.SetMouseMotion(delta)   player input (Input.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // ---- host API ----
        public static string DataFolder { get; set; }
        public static IReadOnlyList<string> Drawn => GUI.s_LastDrawn;
        public static void Click(string caption) => GUI.s_PendingClicks.Add(caption);
        public static void Type(string text) => GUI.s_PendingText.Add(text);
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        public static void Step(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.BeginFrame(dt);
            Input.BeginFrame();

            RunStarts();
            s_FixedAccumulator += Time.deltaTime;
            int steps = 0;
            float fdt = Time.fixedDeltaTime;
            // Catch-up is capped at 50 fixed steps in one frame. When the cap is reached, the
            // leftover accumulated time is discarded rather than carried over. Unity bounds
            // catch-up through Time.maximumDeltaTime instead.
            while (fdt > 0f && s_FixedAccumulator >= fdt && steps < 50)
            {
                s_FixedAccumulator -= fdt;
                steps++;
                Time.s_InFixed = true;
                Time.s_FixedTime += fdt;
                try
                {
                    RunMessage("FixedUpdate");
                    Physics.AutoSimulate(fdt);
                }
                finally { Time.s_InFixed = false; }
            }
            if (steps == 50) s_FixedAccumulator = 0f;

            RunStarts();
            RunMessage("Update");
            Animator.UpdateAll(Time.deltaTime);
            ParticleSystem.UpdateAll(Time.deltaTime);
            RunMessage("LateUpdate");
            RunInvokes();
            // In this stub, coroutines resume after LateUpdate and after the Invoke calls. In
            // Unity, coroutines that yielded null or a WaitForSeconds resume after Update and
            // before LateUpdate.
            RunCoroutines();
            GUI.RunFrame();
            RunDestroys();
        }

        // ---- lifecycle ----
        static readonly List<MonoBehaviour> s_Behaviours = new();
        static long s_Seq;
        static float s_FixedAccumulator;

        internal static void Registered(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.m_Sequence = ++s_Seq;
                s_Behaviours.Add(mb);
            }
        }

        internal static void Activate(Component c)
        {
            if (c is ParticleSystem ps) { if (ps.m_PlayOnAwake && !ps.isPlaying) ps.Play(false); return; }
            if (c is not MonoBehaviour mb) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                SendMessage(mb, "Awake");
            }
            if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                SendMessage(mb, "OnEnable");
            }
        }

        internal static void Deactivate(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                SendMessage(mb, "OnDisable");
            }
            if (mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) StopAll(mb, invokesToo: false);
        }

        internal static void EngineComponentDestroyed(Component c)
        {
            if (c is MonoBehaviour mb) s_Behaviours.Remove(mb);
        }

        static readonly Dictionary<Type, int> s_Order = new();
        static int OrderOf(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o))
            {
                o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_Order[t] = o;
            }
            return o;
        }

        static List<MonoBehaviour> Snapshot()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.Where(b => b.m_OnEnableCalled && b.m_Enabled && b.m_GameObject.activeInHierarchy)
                .OrderBy(b => OrderOf(b.GetType())).ThenBy(b => b.m_Sequence).ToList();
        }

        static void RunStarts()
        {
            for (int guard = 0; guard < 10; guard++)
            {
                var todo = Snapshot().Where(b => !b.m_Started).ToList();
                if (todo.Count == 0) return;
                foreach (MonoBehaviour b in todo)
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    SendMessage(b, "Start");
                }
            }
        }

        internal static void RunMessage(string message)
        {
            foreach (MonoBehaviour b in Snapshot())
                if (b.m_Started && !b.m_Destroyed && b.isActiveAndEnabled) SendMessage(b, message);
        }

        internal static IEnumerable<MonoBehaviour> GuiBehaviours() =>
            Snapshot().Where(b => b.m_Started && Find(b.GetType(), "OnGUI", 0) != null);

        // ---- message dispatch ----
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new();
        internal static MethodInfo Find(Type t, string name, int argc)
        {
            var key = (t, name, argc);
            if (s_Methods.TryGetValue(key, out MethodInfo m)) return m;
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject) && c != typeof(object); c = c.BaseType)
            {
                m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            s_Methods[key] = m;
            return m;
        }

        internal static bool SendMessage(Object target, string name, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), name, 0);
            object[] args = null;
            if (m == null && arg != null)
            {
                m = Find(target.GetType(), name, 1);
                args = new[] { arg };
            }
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, args);
                if (r is IEnumerator e && target is MonoBehaviour mb && mb.isActiveAndEnabled) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is ExitGUIException) { }
            catch (TargetInvocationException tie)
            {
                Debug.LogException(tie.InnerException ?? tie, target);
            }
            return true;
        }

        // ---- coroutines ----
        sealed class Until { public double time; }
        static readonly List<Coroutine> s_Coroutines = new();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Routine = routine };
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            bool more;
            try { more = c.m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.m_Owner); more = false; }
            if (!more || c.m_Done) { c.m_Done = true; s_Coroutines.Remove(c); return; }
            object y = c.m_Routine.Current;
            switch (y)
            {
                case WaitForSeconds w: c.m_Waiting = new Until { time = Time.timeAsDouble + w.m_Seconds }; break;
                case Coroutine other: c.m_Waiting = other; break;
                case IEnumerator nested:
                    c.m_Waiting = c.m_Owner ? StartCoroutine(c.m_Owner, nested) : null;
                    break;
                // Any other yielded value, null included, resumes on the next frame's coroutine
                // pass. Unity resumes WaitForFixedUpdate after the physics step and
                // WaitForEndOfFrame after rendering, and this stub gives neither its own resume
                // point.
                default: c.m_Waiting = null; break;
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (!c.m_Owner || !c.m_Owner.gameObject.activeInHierarchy) { c.m_Done = true; s_Coroutines.Remove(c); continue; }
                switch (c.m_Waiting)
                {
                    case Until u when Time.timeAsDouble < u.time: continue;
                    case Coroutine other when !other.m_Done: continue;
                }
                Advance(c);
            }
        }

        internal static void StopAll(MonoBehaviour owner, bool invokesToo = true)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (ReferenceEquals(c.m_Owner, owner)) { c.m_Done = true; s_Coroutines.Remove(c); }
            if (invokesToo) s_Invokes.RemoveAll(i => ReferenceEquals(i.owner, owner));
        }

        // ---- Invoke ----
        sealed class PendingInvoke { public MonoBehaviour owner; public string name; public double next; public float repeat; }
        static readonly List<PendingInvoke> s_Invokes = new();

        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float repeat)
        {
            s_Invokes.Add(new PendingInvoke { owner = owner, name = name, next = Time.timeAsDouble + Math.Max(0f, time), repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string name) =>
            s_Invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (name == null || i.name == name));

        static void RunInvokes()
        {
            foreach (PendingInvoke i in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(i)) continue;
                if (!i.owner) { s_Invokes.Remove(i); continue; }
                if (Time.timeAsDouble < i.next) continue;
                if (!i.owner.gameObject.activeInHierarchy) continue;
                if (i.repeat > 0f) i.next += i.repeat; else s_Invokes.Remove(i);
                SendMessage(i.owner, i.name);
            }
        }

        // ---- deferred destruction ----
        static readonly List<(Object obj, double at)> s_Destroys = new();

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            double at = Time.timeAsDouble + Math.Max(0f, delay);
            s_Destroys.Add((obj, at));
        }

        static void RunDestroys()
        {
            for (int pass = 0; pass < 4; pass++)
            {
                var due = s_Destroys.Where(d => d.at <= Time.timeAsDouble).ToList();
                if (due.Count == 0) return;
                s_Destroys.RemoveAll(d => d.at <= Time.timeAsDouble);
                foreach (var d in due) Object.DestroyNow(d.obj);
            }
        }
    }
}
