// Stand-in for Unity (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId;
        internal static int NextId() => ++nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string objName;
        public HideFlags hideFlags;
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName ?? "";
        internal virtual void SetName(string value) => objName = value;
        internal bool Alive => !destroyed;
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && destroyed);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.destroyed;
            if (an) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) EngineLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void OnDestroyAsset() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId; copy.destroyed = false; copy.name = original.name + "(Clone)";
                copy.AfterAssetClone();
                return copy;
            }
            var go = Cloner.CloneHierarchy(source, out var map);
            go.name = source.name + "(Clone)";
            var t = go.transform;
            if (parent != null) t.Attach(parent, worldStays);
            if (pose is (Vector3 p, Quaternion q)) t.SetPositionAndRotation(p, q);
            EngineLoop.Place(go, parent != null ? parent.gameObject.inScene : !EngineLoop.BuildingPrefabs);
            return original is Component c ? (Object)map[c] : go;
        }
        internal virtual void AfterAssetClone() { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var go in EngineLoop.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (var c in go.components) if (type.IsInstanceOfType(c) && !c.destroyed) list.Add(c);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene, activeSelfFlag = true;
        Transform tr;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            inScene = !EngineLoop.BuildingPrefabs;
            bool rect = types != null && types.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this; components.Add(tr);
            if (inScene) EngineLoop.Register(this);
            if (types != null) foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(bool forClone, string name) { this.name = name; }
        internal void SetTransform(Transform t) { tr = t; t.go = this; components.Insert(0, t); }

        public GameObject gameObject => this;
        public Transform transform => tr;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (tr.parentT == null || tr.parentT.go.activeInHierarchy);
        internal bool Live => inScene && !destroyed && activeInHierarchy;
        public bool isStatic { get; set; }
        public GameObject scene => null;
        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            activeSelfFlag = value;
            EngineLoop.Refresh(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(tr is RectTransform)) tr.ReplaceWith(new RectTransform());
                return tr;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (inScene) c.EnterScene();
            if (Live) EngineLoop.Activate(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in components) if (!c.destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (var c in Walk(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Walk(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = tr; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy)
                { var c = t.go.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = tr; t != null; t = t.parentT) if (includeInactive || t.go.activeInHierarchy) list.AddRange(t.go.GetComponents<T>());
            return list.ToArray();
        }
        internal IEnumerable<Component> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray()) if (!c.destroyed) yield return c;
            foreach (var child in tr.children.ToArray())
                foreach (var c in child.go.Walk(includeInactive)) yield return c;
        }
        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (var child in tr.children.ToArray())
                foreach (var g in child.go.Hierarchy()) yield return g;
        }
        public static GameObject Find(string name)
        {
            foreach (var go in EngineLoop.SceneObjects())
                if (go.activeInHierarchy && go.name == name && !name.Contains("/")) return go;
            foreach (var go in EngineLoop.SceneObjects())
                if (go.transform.parent == null && go.activeInHierarchy && name.Contains("/") && name.StartsWith(go.name + "/"))
                { var t = go.transform.Find(name.Substring(go.name.Length + 1)); if (t) return t.gameObject; }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10, 0, 10); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in components.ToArray())
            {
                var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }
    }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => go.CompareTag(t);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(method, value, options);
        internal virtual void EnterScene() { }
        internal virtual void LeaveScene() { }
        internal virtual void EngineAwake() { }
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
        internal virtual void EngineDestroy() { }
        internal virtual void AfterClone() { }
        internal virtual bool EnabledFlag => true;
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
        internal override bool EnabledFlag => enabledFlag;
        public bool isActiveAndEnabled => enabledFlag && go != null && go.Live;
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menu) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName, fileName; }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class PropertyAttribute : Attribute { }
    public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    public sealed class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    public sealed class SpaceAttribute : PropertyAttribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute() { } public TextAreaAttribute(int min, int max) { } }
    public sealed class MultilineAttribute : PropertyAttribute { }
    public sealed class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    public class MonoBehaviour : Behaviour
    {
        internal bool started, startQueued;
        internal Action[] calls;
        internal int seq;
        public bool useGUILayout = true;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine, null);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, null, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutine(this, null, null);
        public void Invoke(string methodName, float time) => StartCoroutine(Delayed(methodName, time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StartCoroutine(Delayed(methodName, time, repeatRate));
        public void CancelInvoke() => EngineLoop.StopCoroutine(this, null, null, true);
        public bool IsInvoking(string methodName) => EngineLoop.HasInvoke(this, methodName);
        internal IEnumerator Delayed(string method, float time, float repeat)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            yield return new WaitForSeconds(time);
            do { m?.Invoke(this, null); if (repeat >= 0) yield return new WaitForSeconds(repeat); } while (repeat >= 0);
        }
        public static void print(object message) => Debug.Log(message);
        internal override void EnterScene() => EngineLoop.AddBehaviour(this);
        internal override void LeaveScene() => EngineLoop.RemoveBehaviour(this);
        internal override void EngineAwake() => EngineLoop.Call(this, Lifecycle.Awake);
        internal override void EngineEnable() { EngineLoop.Call(this, Lifecycle.OnEnable); EngineLoop.QueueStart(this); }
        internal override void EngineDisable() => EngineLoop.Call(this, Lifecycle.OnDisable);
        internal override void EngineDestroy() { EngineLoop.StopCoroutine(this, null, null); EngineLoop.Call(this, Lifecycle.OnDestroy); }
        internal override void AfterClone() { started = startQueued = false; calls = null; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            foreach (var n in new[] { "Awake", "OnEnable" })
                for (var t = type; t != null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    var m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { m.Invoke(so, null); break; }
                }
            return so;
        }
    }

    // Clones a hierarchy the way Instantiate does: fields copied member by member, references into the
    // cloned hierarchy remapped to the clones, serialised arrays, lists, structs and plain classes copied.
    sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    static class Cloner
    {
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> engineTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        internal static GameObject CloneHierarchy(GameObject source, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            var root = CloneObject(source, null, map, pairs);
            var visited = new Dictionary<object, object>(RefEq.Instance);
            foreach (var (src, dst) in pairs) RemapFields(dst, map, visited);
            foreach (var (src, dst) in pairs) dst.AfterClone();
            return root;
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(true, source.name) { layer = source.layer, tag = source.tag, activeSelfFlag = source.activeSelfFlag, hideFlags = source.hideFlags };
            map[source] = go;
            var st = source.transform;
            var t = st is RectTransform srt ? new RectTransform { anchorMin = srt.anchorMin, anchorMax = srt.anchorMax, anchoredPosition = srt.anchoredPosition, sizeDelta = srt.sizeDelta, pivot = srt.pivot } : new Transform();
            go.SetTransform(t);
            t.lp = st.lp; t.lr = st.lr; t.ls = st.ls;
            map[st] = t;
            if (parent != null) { t.parentT = parent; parent.children.Add(t); }
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)memberwise.Invoke(c, null);
                copy.id = Object.NextId(); copy.destroyed = false; copy.go = go; copy.awoken = false;
                if (copy is Behaviour b) b.enabledState = false;
                go.components.Add(copy);
                map[c] = copy; pairs.Add((c, copy));
            }
            foreach (var child in st.children) CloneObject(child.go, t, map, pairs);
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && !engineTypes.Contains(t) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (MayHoldReference(fi.FieldType)) list.Add(fi);
                return fieldCache[type] = list.ToArray();
            }
        }

        static bool MayHoldReference(Type t) =>
            !(t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4)
              || t == typeof(Quaternion) || t == typeof(Color) || t == typeof(Color32) || t == typeof(Rect) || t == typeof(Matrix4x4) || t == typeof(Bounds)
              || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t == typeof(IntPtr));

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
                if (MayHoldReference(t.GetElementType()) && arr.Rank == 1)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, visited), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t); visited[v] = list;
                bool deep = MayHoldReference(t.GetGenericArguments()[0]);
                foreach (var e in (IList)v) list.Add(deep ? Remap(e, map, visited) : e);
                return list;
            }
            if (t.IsValueType)
            {
                if (t.IsGenericType || t.Namespace == "System") return v;
                RemapFields(v, map, visited); // v is boxed: fields are set in place
                return v;
            }
            if (t.IsSerializable && !(v is IEnumerable) && t.Namespace != "System" && !t.FullName.StartsWith("System."))
            {
                var copy = memberwise.Invoke(v, null); visited[v] = copy;
                RemapFields(copy, map, visited);
                return copy;
            }
            return v;
        }
    }
}
