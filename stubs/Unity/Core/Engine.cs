// Stand-in for Unity's engine: the player loop that starts the game and runs its frames.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Holds the scene and runs frames in Unity's order: Start for new behaviours, coroutines,
    /// Update, LateUpdate, async continuations, the IMGUI passes, then the end of the frame
    /// (WaitForEndOfFrame, deferred destroys).
    /// </summary>
    public static class Engine
    {
        public const float FrameStep = 1f / 60f;

        static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Coroutine> endOfFrame = new List<Coroutine>();
        static readonly MainLoopContext context = new MainLoopContext();

        /// <summary>Every log line, for tests that look for errors.</summary>
        public static readonly List<string> Log = new List<string>();

        internal static void Register(GameObject go) => scene.Add(go);
        internal static void Unregister(GameObject go) => scene.Remove(go);
        internal static IEnumerable<GameObject> LiveObjects() => scene.Where(g => !g.destroyed && !g.InAsset).ToList();

        /// <summary>Every live object at the top of the tree, in creation order.</summary>
        public static IEnumerable<GameObject> Roots() => LiveObjects().Where(g => g.transform.parent == null);

        /// <summary>
        /// Starts the game: sets the data folder and screen, then runs every
        /// [RuntimeInitializeOnLoadMethod] of the game assembly (BeforeSceneLoad first).
        /// </summary>
        public static void Boot(Assembly game, string dataPath, int width = 1920, int height = 1080)
        {
            Reset();
            UseDataPath(dataPath);
            Screen.width = width;
            Screen.height = height;
            SynchronizationContext.SetSynchronizationContext(context);
            var starts = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null)
                .OrderBy(x => x.attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1)
                .ToList();
            foreach (var start in starts)
            {
                try { start.method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        /// <summary>The folder Application.persistentDataPath names (the player's --data option).</summary>
        public static void UseDataPath(string dataPath)
        {
            Directory.CreateDirectory(dataPath);
            Application.persistentDataPath = Path.GetFullPath(dataPath);
        }

        /// <summary>Empties the scene and the loop's state, so a test starts from nothing.</summary>
        public static void Reset()
        {
            foreach (GameObject go in scene.ToList()) if (!go.destroyed && go.transform.parent == null) go.DestroyNow();
            scene.Clear();
            pendingDestroys.Clear();
            coroutines.Clear();
            endOfFrame.Clear();
            Log.Clear();
            Time.Reset();
            context.Clear();
            InputFeed.Reset();
            GuiPump.Reset();
        }

        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(FrameStep);
            InputFeed.BeginFrame();

            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour b in live)
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                b.Send("Start");
            }
            foreach (Coroutine c in coroutines.ToList())
            {
                // A coroutine ends with its object (destroyed or deactivated), as in Unity.
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else if (!c.done) Step(c);
            }
            Physics.Step(FrameStep);
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) b.Send("Update");
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
            context.Drain();
            GuiPump.Run(LiveBehaviours().Where(b => b.isActiveAndEnabled && b.Has("OnGUI")).ToList(), InputFeed.GuiEvents);

            foreach (Coroutine c in endOfFrame.ToList()) { endOfFrame.Remove(c); if (!c.done) Step(c); }
            foreach (var d in pendingDestroys.ToList())
            {
                if (d.at > Time.time) continue;
                pendingDestroys.Remove(d);
                d.target.DestroyNow();
            }
            coroutines.RemoveAll(c => c.done);
        }

        static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in LiveObjects())
                foreach (Component c in go.components.ToList())
                    if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            return list;
        }

        // A later call can bring a timed destroy forward (Destroy(obj) after Destroy(obj, 8f)), never put it off.
        internal static void ScheduleDestroy(Object target, float delay)
        {
            float at = Time.time + delay;
            if (pendingDestroys.Any(d => ReferenceEquals(d.target, target) && d.at <= at)) return;
            pendingDestroys.RemoveAll(d => ReferenceEquals(d.target, target));
            pendingDestroys.Add((target, at));
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            // Unity runs a new coroutine at once, up to its first yield.
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner)) c.done = true; }

        /// <summary>Runs the routine until it yields something that is not yet done.</summary>
        static void Step(Coroutine c)
        {
            while (c.stack.Count > 0 && !c.done)
            {
                IEnumerator top = c.stack.Peek();
                if (top.Current is not null && !Ready(top.Current, c)) return;
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForEndOfFrame: endOfFrame.Add(c); return;
                    default: if (!Ready(y, c)) return; continue;
                }
            }
            c.done = true;
        }

        static bool Ready(object y, Coroutine c)
        {
            switch (y)
            {
                case WaitForEndOfFrame: return !endOfFrame.Contains(c);
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        /// <summary>Runs async continuations on the loop's thread, once a frame.</summary>
        sealed class MainLoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;

            public void Drain()
            {
                int count = queue.Count;
                for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }

            public void Clear() { while (queue.TryDequeue(out _)) { } }
        }
    }
}
