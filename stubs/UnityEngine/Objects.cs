// Stand-in for Unity (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Instantiate cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory: each GameObject keeps a component list with its
    /// Transform first, lifecycle calls go through EngineLoop, and Instantiate clones a whole
    /// hierarchy with Cloner, remapping references that point inside it to the clones. Its
    /// PrimitiveType lacks Unity's Plane and Quad values.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Object
    {
        internal bool destroyed;
        string objName;
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName ?? "";
        internal virtual void SetName(string value) => objName = value;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && destroyed);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        // A destroyed object compares equal to null and is false, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an || bn) return an && bn || (bn ? a.destroyed : b.destroyed);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object obj) { if (obj) EngineLoop.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineLoop.DestroyNow(obj); }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Assets that are not GameObjects or components, such as ScriptableObjects, are
                // copied shallowly here, so their lists and class instances stay shared with the
                // original; Unity copies their serialized data instead.
                var copy = (Object)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                copy.AfterAssetClone();
                return copy;
            }
            var go = Cloner.CloneHierarchy(source, out var map);
            go.name = source.name + "(Clone)";
            if (parent != null) go.transform.Attach(parent, worldStays);
            if (pose is (Vector3 p, Quaternion q)) go.transform.SetPositionAndRotation(p, q);
            if (parent != null ? parent.gameObject.inScene : !EngineLoop.BuildingPrefabs) EngineLoop.MoveScene(go, true);
            return original is Component c ? (Object)map[c] : go;
        }
        internal virtual void AfterAssetClone() { }

        /// <summary>
        /// Only components are searched here, so FindObjectsOfType&lt;GameObject&gt;() comes back
        /// empty, whereas Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene, activeSelfFlag = true;
        Transform tr;
        public int layer;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            inScene = !EngineLoop.BuildingPrefabs;
            SetTransform(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            if (inScene) EngineLoop.Register(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform t) { this.name = name; SetTransform(t); }
        internal void SetTransform(Transform t) { tr = t; t.go = this; components.Insert(0, t); }

        public Transform transform => tr;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (tr.parentT == null || tr.parentT.go.activeInHierarchy);
        internal bool Live => inScene && !destroyed && activeInHierarchy;
        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            activeSelfFlag = value;
            EngineLoop.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // Awake (and OnEnable when active) run at once on a live object.
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type)) return tr;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (inScene) c.EnterScene();
            if (Live) EngineLoop.Activate(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        internal Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => Walk(false).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).OfType<T>().ToArray();
        /// <summary>
        /// Internal here, while Unity exposes GameObject.GetComponentInParent publicly.
        /// </summary>
        internal T GetComponentInParent<T>()
        {
            for (var t = tr; t != null; t = t.parentT)
                if (t.go.activeInHierarchy) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal IEnumerable<Component> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray()) if (!c.destroyed) yield return c;
            foreach (var child in tr.children.ToArray())
                foreach (var c in child.go.Walk(includeInactive)) yield return c;
        }
        internal IEnumerable<GameObject> Hierarchy() => new[] { this }.Concat(tr.children.ToArray().SelectMany(c => c.go.Hierarchy()));

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(go.GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal virtual void EnterScene() { }
        internal virtual void LeaveScene() { }
        internal virtual void EngineAwake() { }
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
        internal virtual void EngineDestroy() { }
        internal virtual void AfterClone() { }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true, enabledState;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (go != null && go.Live && awoken) EngineLoop.SetEnabledState(this, value);
            }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && go.Live;
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    // Lifecycle methods (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy,
    // OnApplicationQuit) are found by name, any access, and run by EngineLoop.
    public class MonoBehaviour : Behaviour
    {
        internal bool started, startQueued;
        internal Action[] calls;
        internal int seq;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        internal override void EnterScene() => EngineLoop.AddBehaviour(this);
        internal override void LeaveScene() => EngineLoop.RemoveBehaviour(this);
        internal override void EngineAwake() => EngineLoop.Call(this, Lifecycle.Awake);
        internal override void EngineEnable() { EngineLoop.Call(this, Lifecycle.OnEnable); EngineLoop.QueueStart(this); }
        internal override void EngineDisable() => EngineLoop.Call(this, Lifecycle.OnDisable);
        internal override void EngineDestroy() { EngineLoop.StopCoroutines(this); EngineLoop.Call(this, Lifecycle.OnDestroy); }
        internal override void AfterClone() { started = startQueued = false; calls = null; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls the new instance's
        /// Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        internal static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    // Clones a hierarchy as Instantiate does: components copied field by field, references into the cloned
    // hierarchy remapped to the clones; arrays, lists, structs and [Serializable] classes copied along the way.
    static class Cloner
    {
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Type[] engineTypes = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(object), typeof(ValueType) };
        static readonly Type[] plain = { typeof(string), typeof(decimal), typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion), typeof(Color), typeof(Color32), typeof(Rect), typeof(Matrix4x4), typeof(Bounds), typeof(IntPtr) };

        internal static GameObject CloneHierarchy(GameObject source, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<Component>();
            var root = CloneObject(source, null, map, pairs);
            var visited = new Dictionary<object, object>(RefEq.Instance);
            foreach (var c in pairs) RemapFields(c, map, visited);
            foreach (var c in pairs) c.AfterClone();
            return root;
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map, List<Component> pairs)
        {
            var st = source.transform;
            var t = st is RectTransform srt ? new RectTransform { sizeDelta = srt.sizeDelta, pivot = srt.pivot } : new Transform();
            var go = new GameObject(source.name, t) { layer = source.layer, activeSelfFlag = source.activeSelfFlag };
            t.lp = st.lp; t.lr = st.lr; t.ls = st.ls;
            map[source] = go; map[st] = t;
            if (parent != null) { t.parentT = parent; parent.children.Add(t); }
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                // Every field is copied here, private and non-serialized ones included, and a
                // field holding something like a Dictionary keeps pointing at the original's
                // instance; Unity's Instantiate copies only serialized fields and leaves the rest
                // at their initial values.
                var copy = (Component)memberwise.Invoke(c, null);
                copy.go = go; copy.awoken = false;
                if (copy is Behaviour b) b.enabledState = false;
                go.components.Add(copy);
                map[c] = copy; pairs.Add(copy);
            }
            foreach (var child in st.children) CloneObject(child.go, t, map, pairs);
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; !engineTypes.Contains(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(fi => MayHoldReference(fi.FieldType)));
            return fieldCache[type] = list.ToArray();
        }

        static bool MayHoldReference(Type t) => !(t.IsPrimitive || t.IsEnum || t.IsPointer || plain.Contains(t) || typeof(Delegate).IsAssignableFrom(t));

        static void RemapFields(object target, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                var v = f.GetValue(target);
                var nv = Remap(v, map, visited);
                if (!ReferenceEquals(v, nv) || f.FieldType.IsValueType) f.SetValue(target, nv);
            }
        }

        static object Remap(object v, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            var t = v.GetType();
            if (!MayHoldReference(t)) return v;
            if (!t.IsValueType && visited.TryGetValue(v, out var seen)) return seen;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone(); visited[v] = copy;
                if (arr.Rank == 1 && MayHoldReference(t.GetElementType()))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, visited), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t); visited[v] = list;
                foreach (var e in (IList)v) list.Add(Remap(e, map, visited));
                return list;
            }
            bool system = t.Namespace != null && t.Namespace.StartsWith("System");
            if (t.IsValueType) { if (!system) RemapFields(v, map, visited); return v; } // boxed: fields set in place
            if (t.IsSerializable && !system && !(v is IEnumerable))
            {
                var copy = memberwise.Invoke(v, null); visited[v] = copy;
                RemapFields(copy, map, visited);
                return copy;
            }
            return v;
        }
    }
}
