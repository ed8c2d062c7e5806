// Stands in for the engine's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == follows the engine (a destroyed object equals null); Equals stays identity
    /// <summary>
    /// Keeps every created engine object in a registry that Find and FindObjectsOfType search, and
    /// treats a destroyed object as equal to null. Destroy only queues an object. DestroyDoomed,
    /// run when the clock starts the next frame, carries the queue out. For a GameObject it sends
    /// OnDestroy to each component of the object and its children before any of them is marked
    /// dead. Instantiate copies a GameObject with its components and children, then points each
    /// copy's references at the matching copies.
    /// </summary>
    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every object made and not destroyed, in the order made.</summary>
        private static readonly List<Object> live = new List<Object>();
        /// <summary>Objects handed to Destroy this frame; they go when the clock starts the next frame.</summary>
        private static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<Type, MethodInfo> onDestroy = new Dictionary<Type, MethodInfo>();

        private string objectName = "";
        private bool destroyed;

        public Object() { Enlist(); }

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => (int)((long)Pointer / 16);

        private protected virtual void Enlist() => live.Add(this);

        private protected virtual void Delist() => live.Remove(this);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        /// <summary>Destroys the object at the end of the frame (when the clock next advances).</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !doomed.Contains(obj)) doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Component c) DestroyComponent(c);
            else Kill(obj);
        }

        /// <summary>Carries out the Destroy calls of the frame that ended.</summary>
        internal static void DestroyDoomed()
        {
            Object[] due = doomed.ToArray();
            doomed.Clear();
            foreach (Object obj in due) DestroyImmediate(obj);
        }

        private static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray()) SendOnDestroy(c);
            Transform t = go.transform;
            if (!(t.parent is null)) t.SetParent(null, true);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components) Kill(c);
                Kill(g);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i).gameObject, into);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Transform) return;         // the engine never destroys a Transform on its own
            SendOnDestroy(c);
            c.gameObject?.components.Remove(c);
            Kill(c);
        }

        private protected static void Kill(Object obj)
        {
            if (obj.destroyed) return;
            obj.destroyed = true;
            obj.Delist();
        }

        /// <summary>Calls the component's parameterless OnDestroy method, if its class has one (as the engine's message does).</summary>
        private static void SendOnDestroy(Component c)
        {
            // The message goes to any component whose class declares OnDestroy, even one whose
            // GameObject was never active, while the engine sends it only to objects that have
            // been active.
            Type type = c.GetType();
            if (!onDestroy.TryGetValue(type, out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                onDestroy[type] = m;
            }
            m?.Invoke(c, null);
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in live)
                if (o is T t && (!(o is Component c) || c.gameObject is null || c.gameObject.activeInHierarchy)
                    && (!(o is GameObject g) || g.activeInHierarchy)) found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        internal static T[] AllOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in live) if (o is T t) found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        private static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var own = new Dictionary<object, object>();
                T copy = (T)original.Copy(own);
                RemapFields(copy, own);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>();
            GameObject root = CopyHierarchy(source, map);
            foreach (object made in new List<object>(map.Values)) RemapFields(made, map);
            root.name = source.name + "(Clone)";
            Transform rt = root.transform;
            rt.DetachForCopy();
            if (worldStays)
            {
                rt.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                rt.localScale = source.transform.lossyScale;
            }
            rt.SetParent(parent, worldStays);
            return (T)map[original];
        }

        /// <summary>A field-by-field copy with an id of its own, listed as a live object.</summary>
        private Object Copy(Dictionary<object, object> map)
        {
            // Every field is copied, serialized or not, where the engine clones through
            // serialization, so there a non-serialized field of the clone starts at its initial
            // value.
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            copy.destroyed = false;
            copy.Enlist();
            map[this] = copy;
            return copy;
        }

        private static GameObject CopyHierarchy(GameObject go, Dictionary<object, object> map)
        {
            var copy = (GameObject)go.Copy(map);
            copy.components = new List<Component>();
            foreach (Component c in go.components)
            {
                var cc = (Component)c.Copy(map);
                copy.components.Add(cc);
            }
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++) CopyHierarchy(t.GetChild(i).gameObject, map);
            return copy;
        }

        /// <summary>Points a copy's references at the copies of what it referred to inside the copied hierarchy.</summary>
        private static void RemapFields(object made, Dictionary<object, object> map)
        {
            object Map(object v) => v != null && map.TryGetValue(v, out object m) ? m : v;
            for (Type t = made.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(made);
                    if (v == null) continue;
                    if (v is IRemapCopy r) f.SetValue(made, r.CopyRemapped(Map));
                    else if (v is Array a)
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++) na.SetValue(Map(na.GetValue(i)), i);
                        f.SetValue(made, na);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object item in list) nl.Add(Map(item));
                        f.SetValue(made, nl);
                    }
                    else f.SetValue(made, Map(v));
                }
        }
    }
#pragma warning restore CS0660, CS0661

    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner is null ? base.name : owner.name;
            set { if (owner is null) base.name = value; else owner.name = value; }
        }

        public string tag { get => owner?.tag; set { if (!(owner is null)) owner.tag = value; } }

        internal void AttachTo(GameObject go) => owner = go;

        public T GetComponent<T>() where T : Component => owner?.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => owner?.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : Component => owner?.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => owner?.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => owner?.GetComponentInParent<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => owner?.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => owner?.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: setting it sends no OnEnable or OnDisable, unlike the engine.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, while the engine also calls Awake and OnEnable on the
        /// new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// Holds only Cylinder, of the engine's six primitive shapes.
    /// </summary>
    public enum PrimitiveType { Cylinder }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private Transform ownTransform;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = new Transform();
            Attach(ownTransform);
        }

        public Transform transform => ownTransform;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (ownTransform.parent is null || ownTransform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable messages reach this object or its
        /// children, unlike the engine.
        /// </summary>
        public void SetActive(bool value) => active = value;

        /// <summary>A shape with its collider and renderer (a cylinder gets a capsule collider, as in the engine).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 2f;
            // A bare Renderer with no mesh, where the engine adds a MeshFilter and a MeshRenderer.
            go.AddComponent<Renderer>();
            return go;
        }

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name)
        {
            // Matches the whole name only, so a slash-separated path finds nothing, unlike the
            // engine's Find, which walks such paths.
            foreach (GameObject go in AllOfType<GameObject>())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) return null;
            // Only the constructor runs here, while the engine calls Awake and OnEnable on a
            // MonoBehaviour added to an active object.
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            return c;
        }

        private void Attach(Component c)
        {
            c.AttachTo(this);
            components.Add(c);
            if (c is UI.Graphic && !(ownTransform is RectTransform)) UseRectTransform();
        }

        /// <summary>A UI part turns the object's Transform into a RectTransform, keeping its place in the hierarchy.</summary>
        private void UseRectTransform()
        {
            var rect = new RectTransform();
            rect.AttachTo(this);
            ownTransform.MoveTo(rect);
            components[components.IndexOf(ownTransform)] = rect;
            Transform old = ownTransform;
            ownTransform = rect;
            Kill(old);
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
        {
            var found = new List<T>();
            foreach (Component c in components) if (c is T t) found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return null;
            T own = GetComponent<T>();
            if (!(own is null)) return own;
            for (int i = 0; i < ownTransform.childCount; i++)
            {
                T found = ownTransform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (!(found is null)) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : Component => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) where T : Component
        {
            for (Transform t = ownTransform; !(t is null); t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (!(found is null)) return found;
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) found.Add(t);
            for (int i = 0; i < ownTransform.childCount; i++)
                ownTransform.GetChild(i).gameObject.CollectInChildren(found, includeInactive);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.AllOfType<T>());
    }
}
