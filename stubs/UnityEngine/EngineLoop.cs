// Stand-in for the engine's player loop. Stand-in API for hosts, examples and tests: Step runs one
// frame (Start, FixedUpdate, triggers, Update, coroutines, animators, LateUpdate, end-of-frame
// destroys), Run steps for a span of simulated time, Quit sends OnApplicationQuit, Clear empties the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> scene = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<(Component, Component)> touching = new HashSet<(Component, Component)>();
        private static System.Threading.Thread mainThread;

        /// <summary>Engine calls that the engine allows only on the main thread (the one stepping the
        /// frames) throw elsewhere, as the engine's do.</summary>
        internal static void CheckMainThread(string member)
        {
            if (mainThread != null && mainThread != System.Threading.Thread.CurrentThread)
                throw new InvalidOperationException(member + " can only be called from the main thread.");
        }

        internal static void Register(GameObject go) { lock (scene) scene.Add(go); }

        /// <summary>Live objects outside assets, in creation order.</summary>
        internal static GameObject[] SceneObjects()
        {
            lock (scene) return scene.Where(g => !g.destroyed && !g.transform.root.gameObject.isAsset).ToArray();
        }

        private static MonoBehaviour[] LiveBehaviours() =>
            SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.ComponentsSnapshot()).OfType<MonoBehaviour>()
                .Where(b => b.enabled && !b.destroyed).ToArray();

        public static void Step(float dt = 0.02f)
        {
            mainThread = System.Threading.Thread.CurrentThread;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (MonoBehaviour b in LiveBehaviours()) StartIfNeeded(b);
            // FixedUpdate runs exactly once per Step, with Time.deltaTime left at dt. Unity
            // instead runs it zero or more times a frame on its fixed time step and reports
            // fixedDeltaTime inside it.
            ForEachLive("FixedUpdate");
            CheckTriggers();
            ForEachLive("Update");
            // A disabled behaviour's coroutines are skipped here but kept until it is enabled
            // again. In Unity, disabling the component leaves its coroutines running, and only
            // deactivating the object or destroying the behaviour stops them.
            foreach (MonoBehaviour b in LiveBehaviours())
                foreach (Coroutine co in b.coroutines.ToArray())
                    if (b.isActiveAndEnabled && b.coroutines.Contains(co)) Advance(b, co);
            foreach (GameObject go in SceneObjects())
                if (go.activeInHierarchy)
                    foreach (Animator a in go.GetComponents<Animator>()) a.Tick(dt);
            ForEachLive("LateUpdate");
            ProcessDestroys(dt);
        }

        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in LiveBehaviours()) Call(b, "OnApplicationQuit");
        }

        /// <summary>Destroys every object at once and resets time (for tests).</summary>
        public static void Clear()
        {
            lock (scene)
            {
                foreach (GameObject go in scene)
                {
                    go.destroyed = true;
                    foreach (Component c in go.ComponentsSnapshot()) c.destroyed = true;
                }
                scene.Clear();
            }
            lock (pendingDestroys) pendingDestroys.Clear();
            touching.Clear();
            mainThread = null;
            Time.time = 0;
            Time.frameCount = 0;
        }

        private static void ForEachLive(string message)
        {
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (!b.isActiveAndEnabled) continue;
                StartIfNeeded(b);
                Call(b, message);
            }
        }

        private static void StartIfNeeded(MonoBehaviour b)
        {
            if (b.started || !b.isActiveAndEnabled) return;
            b.started = true;
            Call(b, "Start");
        }

        private static MethodInfo Find(Type type, string name, int args)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name + args), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
                return messages[(type, name + args)] = m;
            }
        }

        /// <summary>Calls a message method if the behaviour has one; the method's exception is logged as the engine does.</summary>
        internal static void Call(Component c, string name, object arg = null)
        {
            MethodInfo m = Find(c.GetType(), name, 0);
            object[] args = null;
            if (m == null && arg != null)
            {
                m = Find(c.GetType(), name, 1);
                args = new[] { arg };
            }
            if (m == null || (args != null && !m.GetParameters()[0].ParameterType.IsInstanceOfType(arg))) return;
            try
            {
                m.Invoke(c, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Send(GameObject go, string name, object arg)
        {
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>()) Call(b, name, arg);
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour b) || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.isActiveAndEnabled) Call(b, "OnEnable");
        }

        internal static List<KeyValuePair<GameObject, bool>> ActiveStates(GameObject go) =>
            go.transform.SelfAndDescendants().Select(t => new KeyValuePair<GameObject, bool>(t.gameObject, t.gameObject.activeInHierarchy)).ToList();

        /// <summary>Sends Awake/OnEnable to what became active and OnDisable to what stopped being active.</summary>
        internal static void ApplyActiveChanges(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var pair in before)
            {
                GameObject go = pair.Key;
                bool now = go.activeInHierarchy;
                if (now == pair.Value) continue;
                foreach (Component c in go.ComponentsSnapshot())
                {
                    if (!(c is MonoBehaviour b)) continue;
                    if (now)
                    {
                        if (!b.awoken) Awaken(b);
                        else if (b.enabled) Call(b, "OnEnable");
                    }
                    else if (b.awoken)
                    {
                        b.coroutines.Clear();
                        if (b.enabled) Call(b, "OnDisable");
                    }
                }
            }
        }

        internal static void Advance(MonoBehaviour b, Coroutine co)
        {
            if (co.Waiting()) return;
            bool more;
            try
            {
                more = co.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more) b.coroutines.Remove(co);
            else co.Wait(co.routine.Current);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (pendingDestroys) pendingDestroys.Add(new KeyValuePair<Object, float>(obj, delay));
        }

        private static void ProcessDestroys(float dt)
        {
            List<Object> due;
            lock (pendingDestroys)
            {
                due = pendingDestroys.Where(p => p.Value <= 0).Select(p => p.Key).ToList();
                var later = pendingDestroys.Where(p => p.Value > 0).Select(p => new KeyValuePair<Object, float>(p.Key, p.Value - dt)).ToList();
                pendingDestroys.Clear();
                pendingDestroys.AddRange(later);
            }
            foreach (Object o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour b && b.awoken)
                {
                    if (b.isActiveAndEnabled) Call(b, "OnDisable");
                    Call(b, "OnDestroy");
                }
                c.destroyed = true;
                lock (c.gameObject.components) c.gameObject.components.Remove(c);
                return;
            }
            GameObject go = obj is GameObject g ? g : ((Component)obj).gameObject;
            var all = go.transform.SelfAndDescendants().Select(t => t.gameObject).ToList();
            foreach (GameObject x in all)
            {
                bool wasActive = x.activeInHierarchy;
                foreach (MonoBehaviour b in x.GetComponents<MonoBehaviour>())
                {
                    if (!b.awoken) continue;
                    if (wasActive && b.enabled) Call(b, "OnDisable");
                    Call(b, "OnDestroy");
                }
            }
            go.transform.DetachFromParent();
            foreach (GameObject x in all)
            {
                x.destroyed = true;
                foreach (Component comp in x.ComponentsSnapshot()) comp.destroyed = true;
            }
            lock (scene) scene.RemoveAll(x => x.destroyed);
        }

        /// <summary>Trigger colliders send OnTriggerEnter(2D) to both objects when another collider comes
        /// within reach, by plain distance.</summary>
        private static void CheckTriggers()
        {
            // Overlap is a plain distance test between centres against the summed reach. No
            // Rigidbody is needed, and there is no OnTriggerStay or OnTriggerExit, unlike Unity's
            // physics, which needs a Rigidbody and sends all three messages.
            var colliders = SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.ComponentsSnapshot())
                .Where(c => (c is Collider c3 && c3.enabled) || (c is Collider2D c2 && c2.enabled)).ToArray();
            var now = new HashSet<(Component, Component)>();
            foreach (Component trigger in colliders)
            {
                bool is3D = trigger is Collider;
                if (!(is3D ? ((Collider)trigger).isTrigger : ((Collider2D)trigger).isTrigger)) continue;
                foreach (Component other in colliders)
                {
                    if (other == trigger || other.gameObject == trigger.gameObject || (other is Collider) != is3D) continue;
                    if (!Touches(trigger, other, is3D)) continue;
                    now.Add((trigger, other));
                    if (touching.Contains((trigger, other))) continue;
                    string message = is3D ? "OnTriggerEnter" : "OnTriggerEnter2D";
                    Send(trigger.gameObject, message, other);
                    Send(other.gameObject, message, trigger);
                }
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        private static bool Touches(Component trigger, Component other, bool is3D)
        {
            Vector3 a = Center(trigger), b = Center(other);
            if (!is3D) { a.z = 0; b.z = 0; }
            return Vector3.Distance(a, b) <= Reach(trigger) + Reach(other);
        }

        private static Vector3 Center(Component c) => c is Collider c3 ? c3.WorldCenter : c.transform.TransformPoint(((Collider2D)c).offset);

        private static float Reach(Component c)
        {
            // Only the x of lossyScale scales the reach. A box counts as a sphere of half its
            // smallest side, and any other collider type reaches zero, whereas Unity tests the
            // real scaled shapes.
            float scale = Mathf.Abs(c.transform.lossyScale.x);
            switch (c)
            {
                case SphereCollider s: return s.radius * scale;
                case CircleCollider2D s: return s.radius * scale;
                case BoxCollider s: return Mathf.Min(s.size.x, Mathf.Min(s.size.y, s.size.z)) * 0.5f * scale;
                case BoxCollider2D s: return Mathf.Min(s.size.x, s.size.y) * 0.5f * scale;
                default: return 0;
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator routine;
        private float resumeAt = float.MinValue;
        private Coroutine nested;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal void Wait(object yielded)
        {
            nested = null;
            resumeAt = float.MinValue;
            // Any other yielded value, such as WaitForEndOfFrame, WaitUntil or a
            // CustomYieldInstruction, resumes on the next frame here. Unity honours what each of
            // these waits for.
            if (yielded is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            else if (yielded is Coroutine c) nested = c;
        }

        internal bool Waiting() => Time.time < resumeAt - 1e-5f || (nested != null && nested.owner != null && nested.owner.coroutines.Contains(nested));

        internal MonoBehaviour owner;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
