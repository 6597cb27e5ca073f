// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// EngineLoop is NOT a Unity API: it is the stand-in's driver, which the Player program calls once a frame to do
// the engine's part (time, Start/Update/LateUpdate/OnGUI, pending destroys, the main-thread synchronization context).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static FrameContext s_context;

        /// <summary>Makes the calling thread the frame thread: installs the single-threaded synchronization context there.
        /// The Player calls it before it builds the scene, so that `async void Awake` continues in the frame thread.</summary>
        public static void Install()
        {
            s_context ??= new FrameContext();
            s_context.main = Thread.CurrentThread;
            if (SynchronizationContext.Current != s_context) SynchronizationContext.SetSynchronizationContext(s_context);
        }

        /// <summary>Destroys every object and restarts time and the frame count, for a new scene in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
            GameObject.all.Clear();
            s_behaviours.Clear();
            s_destroys.Clear();
            Time.Reset();
            GUI.BeginFrame();
            GUI.EndFrame();
        }

        /// <summary>Runs one frame of <paramref name="deltaTime"/> real seconds.</summary>
        public static void Frame(float deltaTime)
        {
            Install();
            Time.Advance(deltaTime);
            foreach (var b in Snapshot())
                if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            s_context.Pump();
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            GUI.BeginFrame();
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Send(b, "OnGUI");
            GUI.EndFrame();
            RunDestroys();
        }

        /// <summary>Raises OnApplicationPause / OnApplicationFocus / OnApplicationQuit on the active behaviours.</summary>
        public static void SendApplicationPause(bool paused) => Broadcast("OnApplicationPause", paused);
        public static void SendApplicationFocus(bool focused) { Application.isFocused = focused; Broadcast("OnApplicationFocus", focused); }
        public static void SendApplicationQuit() => Broadcast("OnApplicationQuit");

        /// <summary>What the IMGUI calls drew in the last frame (labels, boxes and buttons, in drawing order).</summary>
        public static IReadOnlyList<GuiRecord> GuiRecords => GUI.lastFrame;

        /// <summary>Queues a click on the IMGUI button whose label contains <paramref name="label"/>; GUI.Button returns
        /// true for it in the next frame. False when no such button was drawn in the last frame.</summary>
        public static bool ClickGuiButton(string label)
        {
            foreach (var r in GUI.lastFrame)
                if (r.Kind == "button" && r.Text != null && r.Text.Contains(label)) { GUI.pendingClick = r.Text; return true; }
            return false;
        }

        private static void Broadcast(string message, params object[] args)
        {
            foreach (var b in Snapshot()) if (b.isActiveAndEnabled) Send(b, message, args);
        }

        private static MonoBehaviour[] Snapshot()
        {
            s_behaviours.RemoveAll(b => b.destroyed);
            return s_behaviours.ToArray();
        }

        /// <summary>Keeps behaviours in DefaultExecutionOrder order, then in the order they were added.</summary>
        internal static void Register(MonoBehaviour b)
        {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder));
            b.order = attr?.order ?? 0;
            int i = s_behaviours.FindLastIndex(x => x.order <= b.order);
            s_behaviours.Insert(i + 1, b);
        }

        internal static void ScheduleDestroy(Object obj, float due) => s_destroys.Add((obj, due));

        private static void RunDestroys()
        {
            // OnDestroy may destroy more objects; those go in the same frame.
            for (var due = Due(); due.Count > 0; due = Due())
                foreach (var d in due) if (d.obj) d.obj.DestroyNow();
        }

        private static List<(Object obj, float due)> Due()
        {
            var due = s_destroys.FindAll(d => d.due <= Time.time);
            s_destroys.RemoveAll(d => d.due <= Time.time);
            return due;
        }

        /// <summary>Calls an engine message (private ones too) if the object's class has it; an exception is logged, as in Unity.</summary>
        internal static void Send(Object target, string message, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), message, args.Length);
            if (m == null) return;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Find(Type type, string message, int argCount)
        {
            if (s_methods.TryGetValue((type, message), out var found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    int n = m.GetParameters().Length;
                    if (m.Name == message && (n == 0 || n == argCount)) { found = m; break; }
                }
                if (found != null) break;
            }
            s_methods[(type, message)] = found;
            return found;
        }

        /// <summary>Continuations posted from any thread run on the frame thread when the loop pumps them.</summary>
        private sealed class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal Thread main;

            public override SynchronizationContext CreateCopy() => this;
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == main) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            /// <summary>Runs what was queued before this pump; what those callbacks post waits for the next frame.</summary>
            public void Pump()
            {
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
