/*
 * Stand-in for the game engine's player loop, written for this project: activation (Awake,
 * OnEnable, OnDisable), Start before the first Update, Update, coroutines with their yield kinds,
 * Destroy and Instantiate. EngineHost drives it frame by frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal double resumeAt;
        internal int steppedFrame;
        internal bool done;
    }

    internal static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, double>> toDestroy = new List<KeyValuePair<Object, double>>();
        internal static readonly List<Action> beforeFrame = new List<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static double time;

        internal static GameObject Root(GameObject go)
        {
            var t = go.transform;
            while (t.parent != null)
                t = t.parent;
            return t.gameObject;
        }

        internal static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.children.ToList())
                foreach (var g in Tree(child.gameObject))
                    yield return g;
        }

        internal static bool Live(GameObject go) => !go.destroyed && go.activeInHierarchy && !Root(go).prefab;

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(Live).ToList();

        private static IEnumerable<MonoBehaviour> Behaviours(GameObject go) => go.components.OfType<MonoBehaviour>().ToList();

        /// <summary>
        /// Any message method that returns an IEnumerator is run as a coroutine here, Awake and
        /// Update included; Unity does not run Awake or Update as coroutines.
        /// </summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null)
                return;
            try
            {
                if (method.Invoke(b, null) is IEnumerator routine)
                    b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal static void Refresh(GameObject go, bool wholeTree = true)
        {
            foreach (var g in wholeTree ? Tree(go).ToList() : new List<GameObject> { go })
            {
                bool live = Live(g);
                foreach (var b in Behaviours(g))
                {
                    if (live && !b.awoken)
                    {
                        b.awoken = true;
                        Send(b, "Awake");
                    }
                    bool want = live && b.enabled && !b.destroyed && Live(g);
                    if (want && !b.running)
                    {
                        b.running = true;
                        Send(b, "OnEnable");
                    }
                    else if (!want && b.running)
                    {
                        b.running = false;
                        Send(b, "OnDisable");
                    }
                    if (!Live(g))
                        StopCoroutines(b);
                }
            }
        }

        internal static void Frame(float deltaTime)
        {
            time += deltaTime;
            Time.deltaTime = Time.smoothDeltaTime = deltaTime;
            Time.frameCount++;
            foreach (var action in beforeFrame.ToList())
                action();
            beforeFrame.Clear();
            foreach (var b in LiveObjects().SelectMany(Behaviours).Where(b => b.running && !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            foreach (var b in LiveObjects().SelectMany(Behaviours).Where(b => b.running && b.started))
                Send(b, "Update");
            // As in the engine, a coroutine resumes at the earliest on the frame after the one it last ran
            // in (one started in this frame's Start or Update waits for the next frame).
            foreach (var c in coroutines.ToList())
                if (!c.done && c.steppedFrame < Time.frameCount && Ready(c))
                    Step(c);
            coroutines.RemoveAll(c => c.done);
            foreach (var pair in toDestroy.Where(p => p.Value <= time + 1e-6).ToList())
            {
                toDestroy.Remove(pair);
                DestroyNow(pair.Key);
            }
            Input.EndFrame();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!Live(owner.gameObject))
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.Where(c => c.owner == (object)owner))
                c.done = true;
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.waitFor)
            {
                case Coroutine other: return other.done;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case WaitForSeconds _: return time >= c.resumeAt - 1e-6;
                default: return true;
            }
        }

        private static void Step(Coroutine c)
        {
            c.steppedFrame = Time.frameCount;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    c.done = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                c.waitFor = top.Current;
                if (top.Current is WaitForSeconds wait)
                    c.resumeAt = time + wait.seconds;
                if (top.Current is IEnumerator nested && !(top.Current is CustomYieldInstruction))
                    c.stack.Push(nested);
                else
                    return;
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (!(obj is null))
                toDestroy.Add(new KeyValuePair<Object, double>(obj, time + t));
        }

        /// <summary>
        /// Scripts get OnDisable through Refresh but no OnDestroy message, which Unity sends to
        /// scripts that were awake. Passing a Transform marks only that Transform destroyed and
        /// leaves its GameObject in place, where Unity refuses to destroy a Transform and logs an
        /// error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;
            if (obj is GameObject go)
            {
                var tree = Tree(go).ToList();
                go.active = false;
                Refresh(go);
                go.transform.parentTransform?.children.Remove(go.transform);
                foreach (var g in tree)
                {
                    g.destroyed = true;
                    g.components.ForEach(c => c.destroyed = true);
                    objects.Remove(g);
                }
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is Behaviour b)
                    b.enabled = false;
                if (c is MonoBehaviour mb)
                    StopCoroutines(mb);
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else
                obj.destroyed = true;
        }

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<object, object>();
            var clone = CloneTree(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from)
                    CopyFields(from, pair.Value, from.GetType(), map);
            clone.name = source.name + "(Clone)";
            // The root clone has no parent when its copied local position, rotation and scale are
            // read, so for an original that has a parent they are taken as world values; Unity
            // keeps the original's world placement.
            clone.transform.SetParent(parent, worldPositionStays);
            return original is GameObject ? (T)(object)clone : (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var clone = new GameObject(source.name, false) { tag = source.tag };
            map[source] = clone;
            foreach (var c in source.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = copy;
                if (c is Behaviour b)
                    ((Behaviour)copy).enabled = b.enabled;
            }
            foreach (var child in source.transform.children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.transform.parentTransform = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            clone.active = source.active;
            return clone;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Inside a nested serializable object, every field is copied, private ones
                    // included, and a public field of a type Unity does not serialize, such as a
                    // Dictionary, gets the original's own instance back from Copy; Unity leaves
                    // such fields as the clone's constructor sets them.
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField)) || t.Assembly == typeof(PlayerLoop).Assembly || !(from is Component);
                    if (serialized && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, Copy(f.GetValue(from), map));
                }
        }

        // As the engine's serializer leaves them: serialized strings, arrays, lists and serializable
        // classes of a new script are empty, never null.
        internal static void FillSerialized(object target, int depth = 0)
        {
            for (var t = target.GetType(); depth < 4 && t != typeof(object) && t.Assembly != typeof(PlayerLoop).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var type = f.FieldType;
                    if (f.GetValue(target) != null || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || typeof(Object).IsAssignableFrom(type))
                        continue;
                    if (type == typeof(string))
                        f.SetValue(target, string.Empty);
                    else if (type.IsArray)
                        f.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                    else if (type.IsSerializable && !type.IsAbstract && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    {
                        var value = Activator.CreateInstance(type, true);
                        f.SetValue(target, value);
                        if (type.Assembly != typeof(object).Assembly)
                            FillSerialized(value, depth + 1);
                    }
                }
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++)
                        newArray.SetValue(Copy(array.GetValue(i), map), i);
                    return newArray;
            }
            var type = value.GetType();
            if (type.IsValueType || type == typeof(string))
                return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(Copy(item, map));
                return list;
            }
            if (!type.IsSerializable || type.Assembly == typeof(object).Assembly)
                return value;
            var copy = FormatterServices.GetUninitializedObject(type);
            CopyFields(value, copy, type, map);
            return copy;
        }

        internal static void Reset()
        {
            foreach (var go in objects.ToList())
                DestroyNow(go);
            objects.Clear();
            coroutines.Clear();
            toDestroy.Clear();
            beforeFrame.Clear();
            time = 0;
            Time.frameCount = 0;
        }
    }
}
