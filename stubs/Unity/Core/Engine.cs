// Stand-in for the Unity engine: the player loop. It keeps the scene's objects, sends the lifecycle
// messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), runs coroutines and
// carries out Destroy at the end of the frame. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Transform> Roots = new List<Transform>();
        static readonly List<(Object target, float time)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static bool loading;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void AddRoot(Transform t) => Roots.Add(t);
        internal static void RemoveRoot(Transform t) => Roots.Remove(t);

        internal static IEnumerable<GameObject> AllObjects() => objects.Where(g => !g.destroyed).ToList();
        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.destroyed && g.inScene).ToList();
        internal static IEnumerable<GameObject> SceneRoots() => Roots.Select(t => t.gameObject).Where(g => !g.destroyed && g.inScene).ToList();

        static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();

        static int ExecutionOrder(Type t)
        {
            if (!executionOrder.TryGetValue(t, out int order))
                executionOrder[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        static IEnumerable<Behaviour> LiveBehaviours() =>
            objects.Where(g => !g.destroyed && g.IsLive).SelectMany(g => g.components).OfType<Behaviour>()
                .Where(b => !b.destroyed && b.enabled && b.awoken).OrderBy(b => ExecutionOrder(b.GetType())).ToList();

        internal static void Clear()
        {
            foreach (GameObject g in objects)
            {
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
            }
            objects.Clear();
            Roots.Clear();
            destroyQueue.Clear();
            loading = false;
        }

        // ---- Messages ----

        static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                if (found != null) break;
            }
            messages[(type, name)] = found;
            return found;
        }

        internal static object Send(Component target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        /// <summary>Awake (once), then OnEnable if enabled: what a component gets when it goes live.</summary>
        internal static void Wake(Component c)
        {
            if (loading || !(c is Behaviour b) || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.enabled && !b.enableSent && !b.destroyed && b.gameObjectRef.IsLive)
                SendEnable(b);
        }

        internal static void SendEnable(Behaviour b)
        {
            b.enableSent = true;
            Send(b, "OnEnable");
        }

        internal static void SendDisable(Behaviour b)
        {
            b.enableSent = false;
            Send(b, "OnDisable");
        }

        /// <summary>After an activation or a parent change: wakes what went live, disables what did not stay.</summary>
        internal static void ApplyLiveChanges(List<GameObject> subtree, List<bool> before)
        {
            for (int i = 0; i < subtree.Count; i++)
            {
                GameObject g = subtree[i];
                bool now = g.IsLive;
                if (now == before[i] || g.destroyed) continue;
                foreach (Component c in g.components.ToList())
                {
                    if (now)
                    {
                        if (g.IsLive) Wake(c);
                    }
                    else if (c is Behaviour b)
                    {
                        if (b.enableSent) SendDisable(b);
                        (b as MonoBehaviour)?.StopAllCoroutines();
                    }
                }
            }
        }

        /// <summary>Ends scene loading: everything live gets Awake and OnEnable, in creation order.</summary>
        internal static void EndLoading()
        {
            loading = false;
            foreach (GameObject g in objects.ToList())
                if (!g.destroyed && g.IsLive)
                    foreach (Component c in g.components.ToList())
                        if (g.IsLive) Wake(c);
        }

        // ---- Destroy ----

        internal static void QueueDestroy(Object target, float delay) => destroyQueue.Add((target, Time.time + delay));

        internal static void DestroyNow(Object target)
        {
            if (target == null) return;
            switch (target)
            {
                case GameObject go:
                    List<GameObject> subtree = go.Subtree().ToList();
                    foreach (GameObject g in subtree)
                        foreach (Behaviour b in g.components.OfType<Behaviour>().ToList())
                        {
                            if (b.enableSent) SendDisable(b);
                            (b as MonoBehaviour)?.StopAllCoroutines();
                        }
                    foreach (GameObject g in subtree)
                        foreach (Component c in g.components.ToList())
                            DestroyComponent(c, false);
                    Transform t = go.transformComponent;
                    if (t.parentTransform != null) t.parentTransform.children.Remove(t);
                    else Roots.Remove(t);
                    foreach (GameObject g in subtree)
                    {
                        g.destroyed = true;
                        objects.Remove(g);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    c.gameObjectRef.components.Remove(c);
                    break;
                default:
                    target.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c, bool disable)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (disable && b.enableSent) SendDisable(b);
                (b as MonoBehaviour)?.StopAllCoroutines();
                if (b.awoken) Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        // ---- The frame ----

        internal static void Frame()
        {
            Time.Advance();
            InputSystem.InputHost.BeginFrame();

            foreach (Behaviour b in LiveBehaviours())
            {
                if (b.started || b.destroyed || !b.enabled || !b.gameObjectRef.IsLive) continue;
                b.started = true;
                if (Send(b, "Start") is System.Collections.IEnumerator routine && b is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
            }

            // The frame sends only Start, Update and LateUpdate to behaviours; Unity also sends
            // FixedUpdate on its fixed timestep before Update, and no message of that kind is sent
            // here.
            RunPhase("Update");
            foreach (Coroutine c in LiveCoroutines())
                if (c.ReadyInUpdate()) c.Advance();
            RunPhase("LateUpdate");

            foreach (Coroutine c in LiveCoroutines().Where(c => c.wait == Coroutine.Wait.EndOfFrame).ToList())
                if (!c.done) c.Advance();

            var due = destroyQueue.Where(d => d.time <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.time <= Time.time);
            foreach (var d in due) Object.DestroyImmediate(d.target);
        }

        static void RunPhase(string message)
        {
            foreach (Behaviour b in LiveBehaviours())
                if (b.started && !b.destroyed && b.enabled && b.gameObjectRef.IsLive)
                    Send(b, message);
        }

        static List<Coroutine> LiveCoroutines() =>
            objects.Where(g => !g.destroyed && g.IsLive).SelectMany(g => g.components).OfType<MonoBehaviour>()
                .SelectMany(m => m.coroutines).ToList();
    }
}
