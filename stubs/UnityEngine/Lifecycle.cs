// Stand-in for the engine's player loop: message methods, coroutines, deferred destroys, scene
// reloads and frame pacing, driven one frame at a time by the Player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>The frame loop the Player drives.</summary>
    public static partial class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<Object> DestroyQueue = new List<Object>();
        static readonly Dictionary<Type, Messages> MessageCache = new Dictionary<Type, Messages>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _lastFrame = -1;
        internal static bool SceneLoadPending;

        /// <summary>Set by Application.Quit; the Player stops after the frame.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>The code Application.Quit asked for.</summary>
        public static int ExitCode { get; internal set; }

        sealed class Messages
        {
            /// <summary>
            /// Only these six messages are ever sent here; Unity also sends OnEnable, OnDisable,
            /// FixedUpdate and other messages, which never run in this loop.
            /// </summary>
            public MethodInfo Awake, Start, Update, LateUpdate, OnGUI, OnDestroy;
        }

        static Messages For(Type type)
        {
            if (MessageCache.TryGetValue(type, out var m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), Start = Find(type, "Start"), Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"), OnGUI = Find(type, "OnGUI"), OnDestroy = Find(type, "OnDestroy"),
            };
            return MessageCache[type] = m;
        }

        // Message methods may be private and declared on any class between the script and MonoBehaviour.
        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        // A throwing script is logged and the frame goes on, as in the engine.
        static object Call(MonoBehaviour mb, MethodInfo mi)
        {
            if (mi == null) return null;
            try { return mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.Awoken) return;
            mb.Awoken = true;
            Call(mb, For(mb.GetType()).Awake);
        }

        // Wakes every behaviour under an object that has just become active.
        internal static GameObject Activated(GameObject go)
        {
            if (!go.activeInHierarchy) return go;
            foreach (var c in go.Components.ToArray())
                if (c is MonoBehaviour mb && !mb.Destroyed) Awake(mb);
            foreach (var child in go.transform.Children.ToArray())
                Activated(child.gameObject);
            return go;
        }

        static bool Live(MonoBehaviour mb) => !mb.Destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, OnGUI, end-of-frame coroutines, destroys.</summary>
        public static void RunFrame()
        {
            Pace();
            InputSystem.InputHub.BeginFrame();
            var list = Behaviours.ToArray();
            foreach (var mb in list)
                if (Live(mb) && mb.Awoken && !mb.Started)
                {
                    mb.Started = true;
                    if (Call(mb, For(mb.GetType()).Start) is IEnumerator e) StartCoroutine(mb, e);
                }
            foreach (var mb in list)
                if (Live(mb) && mb.Started) Call(mb, For(mb.GetType()).Update);
            Resume(false);
            foreach (var mb in list)
                if (Live(mb) && mb.Started) Call(mb, For(mb.GetType()).LateUpdate);
            RunGui();
            Resume(true);
            FlushDestroys();
            if (SceneLoadPending)
            {
                SceneLoadPending = false;
                SceneManager.Reload();
            }
            Behaviours.RemoveAll(b => b.Destroyed);
            Routines.RemoveAll(r => r.Done);
        }

        // Waits out the rest of the frame's time slot, then advances Time.
        static void Pace()
        {
            // A targetFrameRate of zero or less paces at 60 frames a second here, whereas Unity on
            // desktop then runs unthrottled or at the vSync rate.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double now = Clock.Elapsed.TotalSeconds;
            if (_lastFrame >= 0)
            {
                double due = _lastFrame + 1.0 / fps;
                if (due > now)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(due - now));
                    now = Clock.Elapsed.TotalSeconds;
                }
                Time.unscaledDeltaTime = (float)(now - _lastFrame);
                // deltaTime is never multiplied by a time scale here, while Unity's Time.deltaTime
                // is scaled by Time.timeScale.
                Time.deltaTime = MathF.Min(Time.unscaledDeltaTime, 1f / 3f);
            }
            else
            {
                Time.unscaledDeltaTime = Time.deltaTime = 1f / fps;
            }
            _lastFrame = now;
            Time.unscaledTime = (float)now;
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        // OnGUI: once per queued input event, then once as Repaint; lower GUI.depth sees events first.
        static void RunGui()
        {
            var owners = new List<MonoBehaviour>();
            foreach (var mb in Behaviours.ToArray())
                if (Live(mb) && mb.Started && For(mb.GetType()).OnGUI != null) owners.Add(mb);
            owners.Sort((a, b) => a.GuiDepth.CompareTo(b.GuiDepth));
            // No Layout event is sent here, whereas Unity calls OnGUI with a Layout event ahead of
            // each input event and ahead of Repaint.
            foreach (var e in GUI.TakeEvents())
            {
                foreach (var mb in owners)
                    if (Live(mb)) GuiCall(mb, e);
            }
            GUI.BeginRepaint();
            for (int i = owners.Count - 1; i >= 0; i--)
                if (Live(owners[i])) GuiCall(owners[i], new Event { type = EventType.Repaint, mousePosition = GUI.RawMouse });
            Event.current = null;
        }

        static void GuiCall(MonoBehaviour mb, Event e)
        {
            GUI.ResetState(e, mb);
            Call(mb, For(mb.GetType()).OnGUI);
            mb.GuiDepth = GUI.depth;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            Routines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in Routines)
                if (co.Owner == owner) co.Done = true;
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var co in Routines.ToArray())
            {
                if (co.Done || co.AtEndOfFrame != endOfFrame || (!endOfFrame && co.WaitFrame >= Time.frameCount)) continue;
                Step(co);
            }
        }

        // Runs a coroutine to its next yield: a nested IEnumerator runs to completion first.
        static void Step(Coroutine co)
        {
            if (co.Owner.Destroyed || !co.Owner.gameObject.activeInHierarchy)
            {
                co.Done = true;
                return;
            }
            co.AtEndOfFrame = false;
            while (co.Stack.Count > 0)
            {
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Done = true;
                    return;
                }
                if (!moved)
                {
                    co.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator inner)
                {
                    co.Stack.Push(inner);
                    continue;
                }
                // Any yielded value other than WaitForEndOfFrame or an IEnumerator resumes on the
                // next frame here, including WaitForSeconds and a yielded Coroutine, while Unity
                // waits out the seconds or the nested coroutine.
                if (top.Current is WaitForEndOfFrame) co.AtEndOfFrame = true;
                else co.WaitFrame = Time.frameCount;
                return;
            }
            co.Done = true;
        }

        internal static void QueueDestroy(Object obj) => DestroyQueue.Add(obj);

        static void FlushDestroys()
        {
            while (DestroyQueue.Count > 0)
            {
                var batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        // Destroys now: a GameObject takes its children and components with it; OnDestroy runs for woken behaviours.
        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.Components.ToArray())
                    if (c is not Transform) DestroyNow(c);
                go.transform.Detach();
                go.Destroyed = go.transform.Destroyed = true;
                GameObject.All.Remove(go);
                return;
            }
            if (obj is Transform) return;
            obj.Destroyed = true;
            if (obj is MonoBehaviour mb && mb.Awoken) Call(mb, For(mb.GetType()).OnDestroy);
            if (obj is Component comp) comp.gameObject.Components.Remove(comp);
        }

        /// <summary>Destroys every GameObject (running OnDestroy), as when the program closes.</summary>
        public static void Shutdown()
        {
            FlushDestroys();
            foreach (var go in GameObject.All.ToArray())
                if (go.transform.parent is null) DestroyNow(go);
        }
    }
}
