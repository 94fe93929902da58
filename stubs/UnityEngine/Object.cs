// Stand-in for the Unity engine (UnityEngine.CoreModule): objects, game objects, components, the
// frame loop and coroutines, with the plain behaviour the plug-in and the other stand-ins rely on.
// Not the engine: no scene, physics or rendering. EngineLoop.Step is what the engine's player loop
// would do each frame; the example and the tests call it. Transforms keep world poses only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();

        private int _id = ++_nextId;
        private string _name = "";
        internal bool awoken, started, destroyed;

        protected Object()
        {
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        public override string ToString() => name;

        /// <summary>Clones the prefab with its components and children at that pose; the clone is active.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unlike Unity, the clone is always active, even when the source prefab is inactive,
            // and it keeps the source's name without the "(Clone)" suffix Unity adds.
            var map = new Dictionary<object, object>(new SameObject());
            var clone = CloneTree(original, null, map);
            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.IsInitOnly || field.FieldType.IsValueType ? null : field.GetValue(component);
                        if (value != null && map.TryGetValue(value, out var copy))
                        {
                            field.SetValue(component, copy);
                        }
                    }
                }
            }

            clone.transform.SetPositionAndRotation(position, rotation);
            foreach (var component in map.Values.OfType<Component>().ToList())
            {
                EngineLoop.Awake(component);
            }

            return clone;
        }

        private static GameObject CloneTree(GameObject source, Transform? parent, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            go.transform.SetParent(parent);
            foreach (var component in source.components.Where(c => !(c is Transform)))
            {
                // The copy is shallow and takes every field, private ones included. Arrays and
                // lists that are not remapped below stay shared with the prefab, whereas Unity
                // copies serialized fields and resets the rest. Only MonoBehaviour's coroutine
                // list is replaced, in OnCloned.
                var copy = (Component)component.MemberwiseClone();
                copy._id = ++_nextId;
                copy.awoken = copy.started = copy.destroyed = false;
                copy.gameObject = go;
                copy.OnCloned();
                Live.Add(copy);
                go.components.Add(copy);
                map[component] = copy;
            }

            foreach (var child in source.transform.children.ToList())
            {
                CloneTree(child.gameObject, go.transform, map);
            }

            return go;
        }

        /// <summary>Destroys at once (the engine waits for the end of the frame), calling OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed)
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                {
                    Destroy(child.gameObject);
                }

                foreach (var component in go.components.ToList())
                {
                    Destroy(component);
                }

                go.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component.awoken)
                {
                    EngineLoop.Call(component, "OnDestroy");
                }
            }

            obj.destroyed = true;
            Live.Remove(obj);
        }
    }

    internal sealed class SameObject : IEqualityComparer<object>
    {
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);

        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The default name is "GameObject" here, while Unity's parameterless constructor uses "New
        /// Game Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>Components of an inactive object (a prefab) are neither awoken nor updated.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                components.ToList().ForEach(EngineLoop.Awake);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf)
            {
                EngineLoop.Awake(component);
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Searches inactive children too, whereas Unity's overload without arguments skips
        /// inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            return own != null ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        internal virtual void OnCloned()
        {
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this only sets the flag; Unity also calls OnEnable or OnDisable when it
        /// changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield now, then once a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            if (!coroutine.Step())
            {
                coroutines.Remove(coroutine);
            }

            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            coroutines.Remove(routine);
        }

        internal override void OnCloned()
        {
            coroutines = new List<Coroutine>();
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _resumeAt;

        internal Coroutine(IEnumerator routine)
        {
            _stack.Push(routine);
        }

        /// <summary>Returns false once the routine has ended.</summary>
        internal bool Step()
        {
            if (Time.time < _resumeAt)
            {
                return true;
            }

            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }

                if (top.Current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }

                if (top.Current is WaitForSeconds wait)
                {
                    _resumeAt = Time.time + wait.seconds;
                }

                return true;
            }

            return false;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() => Object.Live.OfType<T>().ToArray();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        private Transform()
        {
        }

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Transform? parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform? newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    /// <summary>
    /// Not part of Unity's API: the engine's player loop. Step advances Time, calls Start once
    /// before a behaviour's first Update, then Update, moves navigation agents, calls LateUpdate and
    /// steps coroutines. An exception in a callback is logged and the frame goes on, as in Unity.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo?> Methods = new Dictionary<(Type, string), MethodInfo?>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = Object.Live.OfType<Behaviour>().ToList();
            foreach (var behaviour in behaviours.Where(Runs))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }

            behaviours.Where(Runs).ToList().ForEach(b => Call(b, "Update"));
            behaviours.OfType<AI.NavMeshAgent>().Where(Runs).ToList().ForEach(a => a.Tick());
            behaviours.Where(Runs).ToList().ForEach(b => Call(b, "LateUpdate"));
            // Coroutines resume after LateUpdate here, while Unity resumes those waiting on null
            // or WaitForSeconds after Update and before LateUpdate.
            foreach (var behaviour in behaviours.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.gameObject.activeSelf))
            {
                foreach (var coroutine in behaviour.coroutines.ToList())
                {
                    if (behaviour.coroutines.Contains(coroutine) && !coroutine.Step())
                    {
                        behaviour.coroutines.Remove(coroutine);
                    }
                }
            }
        }

        /// <summary>
        /// Only the object's own activeSelf is checked, so a child of an inactive parent still
        /// runs, unlike Unity, which stops everything under an inactive parent.
        /// </summary>
        private static bool Runs(Behaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeSelf;

        internal static void Awake(Component component)
        {
            if (!component.awoken && !component.destroyed)
            {
                component.awoken = true;
                Call(component, "Awake");
            }
        }

        internal static void Call(Component component, string method)
        {
            var type = component.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; info == null && t != null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Methods[(type, method)] = info;
            }

            try
            {
                info?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
