// Stand-in for Unity's player loop: runs the game's frames and messages in Unity's order
// (Awake, OnEnable, Start, Update, coroutines, LateUpdate, OnGUI per event, end of frame, destroy).
// The player program and the tests drive it, and feed it input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double lastFrameAt;

        public static bool QuitRequested { get; internal set; }

        // Like Unity's, awaits that start on the main thread continue there, at the next frame.
        sealed class MainThreadContext : System.Threading.SynchronizationContext
        {
            internal readonly System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> Posted =
                new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) => Posted.Enqueue((d, state));
            public override System.Threading.SynchronizationContext CreateCopy() => this;
        }
        static readonly MainThreadContext mainThread = new MainThreadContext();

        // Runs the [RuntimeInitializeOnLoadMethod] methods of an assembly whose load type is one of those given.
        public static void RunInitializers(Assembly assembly, params RuntimeInitializeLoadType[] loadTypes)
        {
            foreach (RuntimeInitializeLoadType phase in loadTypes)
                foreach (Type type in assembly.GetTypes())
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == phase)
                            m.Invoke(null, null);
        }

        // Boots like Unity's player: initializers before the scene, the scene's objects, then those after it.
        public static void Boot(Assembly assembly, Action loadScene)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(mainThread);
            RunInitializers(assembly, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            loadScene();
            RunInitializers(assembly, RuntimeInitializeLoadType.AfterSceneLoad);
            lastFrameAt = clock.Elapsed.TotalSeconds;
        }

        // One frame. Without a step the frame takes the real time since the last one.
        public static void Frame(float? step = null)
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.Advance(step ?? (float)(now - lastFrameAt));
            lastFrameAt = now;
            System.Threading.SynchronizationContext.SetSynchronizationContext(mainThread);
            for (int pending = mainThread.Posted.Count; pending > 0 && mainThread.Posted.TryDequeue(out var work); pending--)
            {
                try { work.Item1(work.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
            Input.BeginFrame();
            foreach (MonoBehaviour b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour b in Live()) foreach (Coroutine c in b.coroutines.ToArray()) if (b.gameObject.activeInHierarchy) c.Step(false);
            foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            GUI.RunFrame(Live().Where(b => b.started && b.isActiveAndEnabled && Find(b.GetType(), "OnGUI") != null).ToList(), Input.TakeEvents());
            foreach (MonoBehaviour b in Live()) foreach (Coroutine c in b.coroutines.ToArray()) if (b.gameObject.activeInHierarchy) c.Step(true);
            FlushDestroyed();
        }

        // Ends the game: quitting is raised and every object destroyed.
        public static void Shutdown()
        {
            Application.RaiseQuitting();
            foreach (MonoBehaviour b in Live()) Send(b, "OnApplicationQuit");
            foreach (GameObject g in GameObject.All.ToArray()) g.DestroyNow();
            behaviours.Clear();
            destroyQueue.Clear();
            Input.Clear();
            Time.Reset();
            QuitRequested = false;
        }

        static List<MonoBehaviour> Live() => behaviours.Where(b => !b.destroyed && b.awoken).ToList();

        internal static void Register(MonoBehaviour b)
        {
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }
        static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.destroyed) Send(b, "OnEnable");
        }
        internal static void ActiveChanged(GameObject g, bool active)
        {
            foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!b.enabled && b.awoken) continue;
                if (active && b.gameObject.activeInHierarchy) Wake(b);
                else if (!active && b.awoken) { Send(b, "OnDisable"); b.StopAllCoroutines(); }
            }
        }
        internal static void Unregister(MonoBehaviour b, bool wasActive)
        {
            if (b.awoken && wasActive && b.enabled) Send(b, "OnDisable");
            if (b.awoken) Send(b, "OnDestroy");
            b.StopAllCoroutines();
            behaviours.Remove(b);
        }

        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }
        static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                Object o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (o is MonoBehaviour b && !b.destroyed) Unregister(b, b.gameObject.activeInHierarchy);
                o.DestroyNow();
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }
        internal static void Send(MonoBehaviour b, string message) => Invoke(b, message);
        internal static void Invoke(object target, string message)
        {
            MethodInfo m = Find(target.GetType(), message);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour b) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
