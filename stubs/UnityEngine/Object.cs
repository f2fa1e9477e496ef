// Stand-in for the Unity engine: objects, game objects, components and behaviours, with Unity's
// destroyed-equals-null identity, the MonoBehaviour messages, Instantiate and DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        string objectName;
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            PlayerLoop.QueueDestroy(obj, Time.time + Mathf.Max(0, t));
        }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>Moves the object's root into the scene that loading another scene alone never closes.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.MoveToScene(SceneManager.Kept());
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        /// <summary>
        /// The sortMode argument is ignored: results follow the creation order of objects, then
        /// each object's component order, whereas Unity sorts by instance ID when given InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var map0 = new Dictionary<Object, Object>();
                Object copy = (Object)Cloner.NewInstance(original.GetType());
                Cloner.CopyFields(original, copy, map0, true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneShell(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform))
                    Cloner.CopyFields(from, pair.Value, map, from.GetType().Assembly == typeof(Object).Assembly);
            foreach (Object copy in map.Values) if (copy is Component c && !(c is Transform)) c.Attached();
            clone.name = source.name + "(Clone)";
            bool active = clone.activeSelf;
            clone.selfActive = false;
            Transform t = clone.transform;
            t.SetParent(parent, false);
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
            if (!parent) clone.objectScene = SceneManager.GetActiveScene();
            clone.SetActive(active);
            return original is GameObject ? clone : map[original];
        }
    }

    static class Cloner
    {
        public static object NewInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        static IEnumerable<FieldInfo> Fields(Type type, Type stop)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static bool Serialized(FieldInfo f, bool builtIn)
        {
            if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (builtIn) return true;
            if (f.IsInitOnly) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            // A jagged array or a list of lists counts as serializable here, and so does any
            // generic collection marked [Serializable], such as Dictionary; Unity's serializer
            // skips nested containers and dictionaries, so such fields are copied by Instantiate
            // here but would not survive a Unity clone.
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsInterface && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t);
        }

        public static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool builtIn)
        {
            Type stop = from is Component ? typeof(Component) : from is Object ? typeof(Object) : null;
            foreach (FieldInfo f in Fields(from.GetType(), stop))
                if (Serialized(f, builtIn)) f.SetValue(to, Copy(f.GetValue(from), map, builtIn));
        }

        static object Copy(object value, Dictionary<Object, Object> map, bool builtIn)
        {
            switch (value)
            {
                // A null field of a [Serializable] class stays null in the copy; Unity's
                // serializer does not keep null for custom classes and gives the clone a new
                // default instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || t.Assembly == typeof(Object).Assembly && t.IsValueType) return value;
            if (value is Array array)
            {
                // For built-in component types, an array of non-Object values, and below any other
                // reference value, is handed over as the same instance, so original and clone
                // share it; in Unity a clone of a built-in component gets its own copy of that
                // data.
                if (builtIn && !typeof(Object).IsAssignableFrom(t.GetElementType())) return array;
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, builtIn), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object item in (System.Collections.IList)value) list.Add(Copy(item, map, builtIn));
                return list;
            }
            if (builtIn || (t.Attributes & TypeAttributes.Serializable) == 0) return value;
            object clone = t.IsValueType ? value : NewInstance(t);
            if (t.IsValueType) clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(value, clone, map, false);
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity sends Awake and OnEnable to a ScriptableObject when it is created; this stub only
        /// constructs it and names it, with no message.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Cloner.NewInstance(typeof(T));
            instance.name = typeof(T).Name;
            return instance;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T found && c) return found;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.Descendants(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var results = new List<T>();
            GetComponentsInParent(includeInactive, results);
            return results.ToArray();
        }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T found && c) results.Add(found);
        }

        /// <summary>Called once the component sits on its object (and, for a clone, holds its copied fields).</summary>
        internal virtual void Attached() { }
        internal virtual void ActiveChanged(bool active) { }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            owner.components.Remove(this);
            Detached();
            destroyed = true;
        }
        internal virtual void Detached() { }
    }

    public class Behaviour : Component
    {
        internal bool behaviourEnabled = true;
        public bool enabled
        {
            get => behaviourEnabled;
            set
            {
                if (behaviourEnabled == value) return;
                behaviourEnabled = value;
                if (owner && owner.activeInHierarchy) EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled => this && behaviourEnabled && owner.activeInHierarchy;
        internal virtual void EnabledChanged(bool enabledNow) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabledCalled;
        internal int order, sequence;
        static int nextSequence;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        CancellationTokenSource destroySource;
        public CancellationToken destroyCancellationToken => (destroySource ??= new CancellationTokenSource()).Token;

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod);
                if (found != null) break;
            }
            return messages[(type, name)] = found;
        }

        /// <summary>The behaviour whose message runs now.</summary>
        internal static MonoBehaviour Running { get; private set; }

        internal bool Send(string message, object argument = null)
        {
            MethodInfo method = Message(GetType(), message);
            if (method == null) return false;
            MonoBehaviour outer = Running;
            Running = this;
            try { method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { argument }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, this); }
            finally { Running = outer; }
            return true;
        }

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            order = GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            sequence = nextSequence++;
            PlayerLoop.Register(this);
            Send("Awake");
        }

        internal override void EnabledChanged(bool enabledNow)
        {
            if (!awoken) return;
            if (enabledNow && !onEnabledCalled) { onEnabledCalled = true; Send("OnEnable"); }
            else if (!enabledNow && onEnabledCalled) { onEnabledCalled = false; Send("OnDisable"); }
        }

        internal override void ActiveChanged(bool active)
        {
            if (active)
            {
                Wake();
                if (this && owner.activeInHierarchy && behaviourEnabled) EnabledChanged(true);
            }
            else if (behaviourEnabled) EnabledChanged(false);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (onEnabledCalled) { onEnabledCalled = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
            destroySource?.Cancel();
            PlayerLoop.Unregister(this);
            base.DestroyNow();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        Transform objectTransform;
        internal bool selfActive = true;
        internal Scene objectScene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, SceneManager.GetActiveScene(), components) { }
        internal GameObject(string name, Scene scene, params Type[] types)
        {
            this.name = name;
            objectScene = scene;
            All.Add(this);
            Type transformType = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            objectTransform = (Transform)Cloner.NewInstance(transformType);
            objectTransform.owner = this;
            this.components.Add(objectTransform);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => objectTransform;
        public Scene scene => transform.parent ? transform.root.gameObject.scene : objectScene;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => this && selfActive && (transform.parent ? transform.parent.gameObject.activeInHierarchy : objectScene.isLoaded);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Cloner.NewInstance(type);
            component.owner = this;
            components.Add(component);
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in require.Types)
                    if (needed != null && !components.Any(c => needed.IsInstanceOfType(c))) AddComponent(needed);
            component.Attached();
            if (activeInHierarchy) component.ActiveChanged(true);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T found && c) return found;
            return default;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).OfType<T>().ToArray();

        internal IEnumerable<Component> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components.ToArray()) if (c) yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.gameObject.Descendants(includeInactive)) yield return c;
        }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool before = activeInHierarchy;
            selfActive = value;
            if (before != activeInHierarchy) Activated(activeInHierarchy);
        }

        /// <summary>Sends activation or deactivation through the hierarchy: Awake and OnEnable, or OnDisable.</summary>
        internal void Activated(bool active)
        {
            if (active != activeInHierarchy) return;
            var behaviours = new List<Component>();
            Collect(this, behaviours, true);
            if (active)
                behaviours = behaviours.OrderBy(c => c is MonoBehaviour m ? m.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0 : 0).ToList();
            foreach (Component c in behaviours) if (c) c.ActiveChanged(active);
        }

        static void Collect(GameObject go, List<Component> into, bool root)
        {
            if (!root && !go.selfActive) return;
            into.AddRange(go.components);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, into, false);
        }

        internal void MoveToScene(Scene target)
        {
            if (transform.parent) return;
            bool before = activeInHierarchy;
            objectScene = target;
            if (before != activeInHierarchy) Activated(activeInHierarchy);
        }

        internal static GameObject CloneShell(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, default(Scene), source.transform.GetType());
            clone.selfActive = source.selfActive;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.SetLocalPositionAndRotation(source.transform.localPosition, source.transform.localRotation);
            clone.transform.localScale = source.transform.localScale;
            clone.transform.CopyFrom(source.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Cloner.NewInstance(c.GetType());
                copy.owner = clone;
                clone.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
                CloneShell(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, new Vector3(1, 2, 1)) };
            // Every primitive type gets the same mesh bounds of 1 by 2 by 1 and a capsule collider
            // of radius 0.5 and height 2; Unity builds each shape's own mesh and gives a cube a
            // BoxCollider, a sphere a SphereCollider, and a plane or quad a MeshCollider.
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = .5f;
            capsule.height = 2;
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy)
                foreach (Component c in components.ToArray()) if (c is MonoBehaviour m && m.onEnabledCalled) { m.onEnabledCalled = false; m.Send("OnDisable"); }
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.Detach();
            transform.destroyed = true;
            components.Clear();
            All.Remove(this);
            destroyed = true;
        }
    }

    /// <summary>Plays nothing: the audio service's emitters hold one.</summary>
    public class AudioSource : Behaviour { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) => this.order = order; }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;
        public RequireComponent(Type requiredComponent) => Types = new[] { requiredComponent };
        public RequireComponent(Type requiredComponent, Type requiredComponent2) => Types = new[] { requiredComponent, requiredComponent2 };
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// These attributes discard their arguments; Unity's versions keep them in readonly fields
    /// (header, tooltip, min and max) that editor code reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
}

namespace UnityEngine.Scripting
{
    public sealed class PreserveAttribute : System.Attribute { }
}

namespace UnityEngine.Serialization
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class FormerlySerializedAsAttribute : System.Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}
