// Stand-in for the engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject): a plain registry of live objects with the engine's lifetime rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>How FindObjectsByType orders its answer; the stand-in keeps creation order.</summary>
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Base of every engine object: a name, and a destroyed state that compares equal to null.</summary>
    public class Object
    {
        string _name = "";
        internal bool Destroyed;
        internal bool DestroyQueued;

        /// <summary>The object's name; a component shares its GameObject's.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value; }
        }

        /// <summary>Destroys the object at the end of the frame; null is ignored.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed || obj.DestroyQueued) return;
            obj.DestroyQueued = true;
            Engine.QueueDestroy(obj);
        }

        /// <summary>Destroys the object now.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            Engine.DestroyNow(obj);
        }

        /// <summary>Keeps the object's root GameObject through SceneManager.LoadScene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            go.transform.SetParent(null, true);
            go.KeepOnLoad = true;
        }

        /// <summary>The first live component of type T on an active GameObject, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.Destroyed && go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t && !c.Destroyed) return t;
            return null;
        }

        /// <summary>The first live component of type T on an active GameObject, or null.</summary>
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();

        /// <summary>Every live component of type T on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.All.ToArray())
                if (!go.Destroyed && go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t && !c.Destroyed) list.Add(t);
            return list.ToArray();
        }

        /// <summary>A copy of the object; a GameObject is copied with its children and components.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go)
            {
                var copy = go.Clone(null);
                copy.transform.localPosition = go.transform.position;
                copy.transform.localRotation = go.transform.rotation;
                return (T)(Object)Engine.Activated(copy);
            }
            if (original is Component c)
                return (T)(Object)Instantiate(c.gameObject).GetComponent(c.GetType());
            var o = (Object)original.MemberwiseClone();
            o.Destroyed = o.DestroyQueued = false;
            o._name = original._name + "(Clone)";
            // Arrays are copied so the copy's data can change without touching the original's.
            for (var t = o.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(o) is Array a) f.SetValue(o, a.Clone());
            return (T)o;
        }

        /// <summary>A copy of a GameObject placed under a parent, keeping its local values.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>A copy of a GameObject under a parent; worldPositionStays keeps its world placement.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is not GameObject go) return Instantiate(original);
            var copy = go.Clone(parent);
            if (worldPositionStays)
            {
                copy.transform.position = go.transform.position;
                copy.transform.rotation = go.transform.rotation;
            }
            return (T)(Object)Engine.Activated(copy);
        }

        /// <summary>A copy of a GameObject at a world position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        /// <summary>A copy of a GameObject under a parent, at a world position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (original is not GameObject go) return Instantiate(original);
            var copy = go.Clone(parent);
            copy.transform.SetPositionAndRotation(position, rotation);
            return (T)(Object)Engine.Activated(copy);
        }

        internal virtual Object CloneShallow()
        {
            var o = (Object)MemberwiseClone();
            o.Destroyed = o.DestroyQueued = false;
            return o;
        }

        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null, yn = y is null;
            if (xn && yn) return true;
            if (yn) return x.Destroyed;
            if (xn) return y.Destroyed;
            return ReferenceEquals(x, y);
        }

        /// <summary>See ==.</summary>
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>False when null or destroyed.</summary>
        public static implicit operator bool(Object exists) => exists != null;

        /// <inheritdoc/>
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();

        /// <inheritdoc/>
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        /// <summary>The GameObject this component is attached to.</summary>
        public GameObject gameObject { get; internal set; }

        /// <summary>The GameObject's Transform.</summary>
        public Transform transform => gameObject.transform;

        /// <summary>See GameObject.GetComponent.</summary>
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>See GameObject.GetComponent.</summary>
        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        /// <summary>See GameObject.TryGetComponent.</summary>
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        /// <summary>See GameObject.GetComponentInChildren.</summary>
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        /// <summary>See GameObject.GetComponentsInChildren.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>A component that can be switched off.</summary>
    public class Behaviour : Component
    {
        /// <summary>A disabled behaviour gets no Start, Update, LateUpdate or OnGUI.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>Enabled and on an active GameObject.</summary>
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Base of the client's scripts; the engine calls their message methods.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal int GuiDepth;

        /// <summary>Runs the routine up to its first yield now, then once per frame as it asks.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        /// <summary>Stops every coroutine this behaviour started.</summary>
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    /// <summary>A data object that lives outside any GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Makes a new instance.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>Which built-in shape CreatePrimitive makes.</summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>A node of the scene: a Transform and a list of components.</summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        bool _active = true;

        /// <summary>A new, active GameObject at the scene's root.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            All.Add(this);
        }

        /// <summary>A new GameObject named "New Game Object".</summary>
        public GameObject() : this("New Game Object") { }

        /// <summary>The GameObject's Transform.</summary>
        public Transform transform { get; }

        /// <summary>The tag; Camera.main looks for "MainCamera".</summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>The object's own active flag.</summary>
        public bool activeSelf => _active;

        /// <summary>Active itself and every parent active too.</summary>
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Sets activeSelf; becoming active runs the pending Awakes.</summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Engine.Activated(this);
        }

        /// <summary>Adds a component (and any it requires); Awake runs at once when the object is active.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the given type.</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.Behaviours.Add(mb);
                if (activeInHierarchy) Engine.Awake(mb);
            }
            return c;
        }

        /// <summary>The first component of type T, or null.</summary>
        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) return t;
            return default;
        }

        /// <summary>The first component of the given type, or null.</summary>
        public Component GetComponent(Type type)
        {
            foreach (var c in Components)
                if (type.IsInstanceOfType(c) && !c.Destroyed) return c;
            return null;
        }

        /// <summary>GetComponent that says whether it found one.</summary>
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>The first T on this object or its children, depth first, among active objects.</summary>
        public T GetComponentInChildren<T>()
        {
            var all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Every T on this object and its children, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) list.Add(t);
            foreach (var child in transform.Children)
                child.gameObject.Collect(list, includeInactive);
        }

        /// <summary>The first active GameObject with this name, or null.</summary>
        public static GameObject Find(string name)
        {
            foreach (var go in All.ToArray())
                if (!go.Destroyed && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        /// <summary>A GameObject with a built-in mesh, a renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        // Copies this object, its components and its children; the copy is not yet woken.
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)");
            copy.tag = tag;
            copy._active = _active;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            CopyInto(copy);
            return copy;
        }

        void CopyInto(GameObject copy)
        {
            foreach (var c in Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var cc = (Component)c.CloneShallow();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                if (cc is MonoBehaviour mb)
                {
                    mb.Awoken = mb.Started = false;
                    Engine.Behaviours.Add(mb);
                }
            }
            foreach (var child in transform.Children.ToArray())
            {
                var cg = new GameObject(child.gameObject.name) { tag = child.gameObject.tag, _active = child.gameObject._active };
                cg.transform.SetParent(copy.transform, false);
                cg.transform.localPosition = child.localPosition;
                cg.transform.localRotation = child.localRotation;
                cg.transform.localScale = child.localScale;
                child.gameObject.CopyInto(cg);
            }
        }
    }

    /// <summary>Makes AddComponent add a required component first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>The required type.</summary>
        public Type m_Type0;

        /// <summary>Requires one component type.</summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    /// <summary>When a [RuntimeInitializeOnLoadMethod] method runs.</summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>Marks a static method the engine calls once at start-up.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>When the method runs.</summary>
        public RuntimeInitializeLoadType loadType { get; }

        /// <summary>Runs after the first scene loads.</summary>
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }

        /// <summary>Runs at the given point.</summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    /// <summary>Base of what a coroutine may yield.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool AtEndOfFrame, Done;
        internal int WaitFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    /// <summary>Resumes a coroutine after this frame's OnGUI.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
}
