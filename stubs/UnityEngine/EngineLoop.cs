// Stand-in for Unity (UnityEngine): the player loop (EngineLoop driver), lifecycle, destruction, coroutines, Time, Input, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal enum Lifecycle { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit }

    public static class EngineLoop
    {
        static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double time)> destroyQueue = new List<(Object, double)>();
        static readonly Dictionary<Type, (MethodInfo[] methods, int order)> typeInfo = new Dictionary<Type, (MethodInfo[], int)>();
        static readonly int lifecycleCount = Enum.GetValues(typeof(Lifecycle)).Length;
        static bool sortDirty;
        static int seq, prefabDepth;

        // Objects made inside `using (EngineLoop.Prefabs())` stay out of the scene: no lifecycle, not found, not hit.
        public static IDisposable Prefabs() { prefabDepth++; return new Scope(); }
        sealed class Scope : IDisposable { bool done; public void Dispose() { if (!done) { done = true; prefabDepth--; } } }
        internal static bool BuildingPrefabs => prefabDepth > 0;
        public static void MakePrefab(GameObject go) { if (go) MoveScene(go, false); }
        public static bool IsPrefab(GameObject go) => go != null && !go.inScene;
        public static T InstantiatePrefab<T>(T original) where T : Object { using (Prefabs()) return Object.Instantiate(original); }

        public static void Frame(float deltaTime)
        {
            Input.BeginFrame();
            Time.BeginFrame(deltaTime);
            RunStarts();
            while (Time.ft + Time.fixedDeltaTime <= Time.t + 1e-6)
            {
                Time.ft += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    RunStarts();
                    RunPhase(Lifecycle.FixedUpdate);
                    CoroutinePass(Coroutine.Phase.Fixed);
                }
                finally { Time.inFixed = false; }
            }
            RunStarts();
            RunPhase(Lifecycle.Update);
            CoroutinePass(Coroutine.Phase.Frame);
            RunPhase(Lifecycle.LateUpdate);
            GUI.BeginFrame();
            RunPhase(Lifecycle.OnGUI);
            CoroutinePass(Coroutine.Phase.EndOfFrame);
            ProcessDestroys();
        }

        public static void Run(float seconds)
        {
            int frames = Math.Max(0, (int)Math.Ceiling(seconds * 50f - 1e-3));
            for (int i = 0; i < frames; i++) Frame(1f / 50f);
        }

        public static void Reset()
        {
            foreach (var go in scene.ToArray())
                if (!go.destroyed && go.transform.parentT == null)
                    try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
            scene.Clear(); behaviours.Clear(); pendingStart.Clear(); coroutines.Clear(); destroyQueue.Clear();
            Time.Reset(); Input.Reset(); GUI.Reset(); Random.InitState(0); Physics.Reset();
            Networking.NetworkIdentity.ResetIds();
        }

        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.enabledState) Call(b, Lifecycle.OnApplicationQuit);
        }

        internal static void Register(GameObject go) => scene.Add(go);
        internal static IEnumerable<GameObject> SceneObjects() => scene.Where(g => !g.destroyed).ToArray();

        internal static void Place(GameObject root, bool inScene) { if (inScene) MoveScene(root, true); }

        internal static void MoveScene(GameObject root, bool inScene)
        {
            var objs = root.Hierarchy().Where(g => g.inScene != inScene).ToList();
            if (inScene)
            {
                foreach (var g in objs) { g.inScene = true; scene.Add(g); foreach (var c in g.components.ToArray()) c.EnterScene(); }
                Refresh(root);
            }
            else
            {
                foreach (var g in objs) g.inScene = false;
                Refresh(root);
                foreach (var g in objs) { scene.Remove(g); foreach (var c in g.components.ToArray()) c.LeaveScene(); }
            }
        }

        internal static void Refresh(GameObject root)
        {
            foreach (var g in root.Hierarchy().ToList())
            {
                if (g.destroyed) continue;
                bool live = g.Live;
                foreach (var c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (live) Activate(c); else Deactivate(c);
                }
            }
        }

        internal static void Activate(Component c)
        {
            if (!c.awoken) { c.awoken = true; c.EngineAwake(); }
            if (c.destroyed || !c.go.Live) return;
            if (c is Behaviour b && b.enabledFlag && !b.enabledState) { b.enabledState = true; b.EngineEnable(); }
        }

        static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.enabledState) { b.enabledState = false; b.EngineDisable(); }
            if (c is MonoBehaviour mb) StopCoroutine(mb, null, null);
        }

        internal static void SetEnabledState(Behaviour b, bool value)
        {
            if (value && !b.enabledState) { b.enabledState = true; b.EngineEnable(); }
            else if (!value && b.enabledState) { b.enabledState = false; b.EngineDisable(); }
        }

        internal static void AddBehaviour(MonoBehaviour b) { b.seq = ++seq; behaviours.Add(b); sortDirty = true; }
        internal static void RemoveBehaviour(MonoBehaviour b) { behaviours.Remove(b); pendingStart.Remove(b); }
        internal static void QueueStart(MonoBehaviour b) { if (!b.started && !b.startQueued) { b.startQueued = true; pendingStart.Add(b); } }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToArray(); pendingStart.Clear();
                foreach (var b in batch)
                {
                    b.startQueued = false;
                    if (b.destroyed || b.started || !b.enabledState) continue;
                    b.started = true;
                    var m = Info(b.GetType()).methods[(int)Lifecycle.Start];
                    if (m == null) continue;
                    try
                    {
                        var r = m.Invoke(b, null);
                        if (r is IEnumerator e) StartCoroutine(b, e);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
        }

        static void RunPhase(Lifecycle phase)
        {
            if (sortDirty)
            {
                var sorted = behaviours.OrderBy(b => Info(b.GetType()).order).ThenBy(b => b.seq).ToList();
                behaviours.Clear(); behaviours.AddRange(sorted); sortDirty = false;
            }
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.started && b.enabledState && Info(b.GetType()).methods[(int)phase] != null) Call(b, phase);
        }

        static (MethodInfo[] methods, int order) Info(Type type)
        {
            if (typeInfo.TryGetValue(type, out var info)) return info;
            var methods = new MethodInfo[lifecycleCount];
            for (int i = 0; i < lifecycleCount; i++)
            {
                var name = ((Lifecycle)i).ToString();
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { methods[i] = m; break; }
                }
            }
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return typeInfo[type] = (methods, attr?.order ?? 0);
        }

        internal static void Call(MonoBehaviour b, Lifecycle phase)
        {
            var methods = Info(b.GetType()).methods;
            var m = methods[(int)phase];
            if (m == null) return;
            if (b.calls == null) b.calls = new Action[lifecycleCount];
            var call = b.calls[(int)phase];
            if (call == null)
            {
                if (m.ReturnType == typeof(void)) call = b.calls[(int)phase] = (Action)Delegate.CreateDelegate(typeof(Action), b, m);
                else call = () => m.Invoke(b, null);
            }
            try { call(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string invoke = null)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { owner = owner, routine = routine, invoke = invoke };
            if (owner == null || !owner.gameObject.Live)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner?.name}' is inactive!");
                co.done = true; return co;
            }
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.waitingOn = null; co.custom = null; co.resumeAt = 0; co.phase = Coroutine.Phase.Frame; co.realtime = false;
            try
            {
                if (!co.routine.MoveNext()) { Finish(co); return; }
            }
            catch (Exception e) { Debug.LogException(e); Finish(co); return; }
            co.frame = Time.frameCount;
            switch (co.routine.Current)
            {
                case WaitForSeconds w: co.resumeAt = Time.t + w.seconds; break;
                case WaitForFixedUpdate _: co.phase = Coroutine.Phase.Fixed; break;
                case WaitForEndOfFrame _: co.phase = Coroutine.Phase.EndOfFrame; break;
                case Coroutine c: co.waitingOn = c; break;
                case CustomYieldInstruction y: co.custom = y; break;
                case IEnumerator e: co.waitingOn = StartCoroutine(co.owner, e); break;
            }
        }

        static void Finish(Coroutine co) { co.done = true; coroutines.Remove(co); }

        static void CoroutinePass(Coroutine.Phase phase)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.Live) { Finish(co); continue; }
                if (co.phase != phase) continue;
                if (co.waitingOn != null) { if (!co.waitingOn.done) continue; }
                else if (co.custom != null) { if (co.custom.keepWaiting) continue; }
                else if (co.resumeAt > 0) { if ((co.realtime ? Time.ut : Time.t) < co.resumeAt - 1e-6) continue; }
                else if (phase == Coroutine.Phase.Frame && co.frame >= Time.frameCount) continue;
                Step(co);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine, bool invokesOnly = false)
        {
            foreach (var c in coroutines.ToArray())
                if (c.owner == (object)owner && (co == null || c == co) && (routine == null || c.routine == routine) && (!invokesOnly || c.invoke != null))
                    Finish(c);
        }
        internal static bool HasInvoke(MonoBehaviour owner, string name) => coroutines.Any(c => c.owner == (object)owner && c.invoke == name);

        // Destruction
        internal static void QueueDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.t + Math.Max(0, delay)));

        static void ProcessDestroys()
        {
            for (int i = 0; i < destroyQueue.Count; i++)
            {
                var (obj, time) = destroyQueue[i];
                if (time > Time.t + 1e-6) continue;
                destroyQueue.RemoveAt(i--);
                if (obj) try { DestroyNow(obj); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject root:
                    var all = root.Hierarchy().Where(g => !g.destroyed).ToList();
                    foreach (var g in all) foreach (var c in g.components.ToArray()) if (!c.destroyed) Deactivate(c);
                    foreach (var g in all) foreach (var c in g.components.ToArray()) if (!c.destroyed && c.awoken) c.EngineDestroy();
                    foreach (var g in all)
                    {
                        foreach (var c in g.components.ToArray()) { if (g.inScene) c.LeaveScene(); c.destroyed = true; }
                        g.destroyed = true;
                        if (g.inScene) scene.Remove(g);
                    }
                    root.transform.parentT?.children.Remove(root.transform);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component comp:
                    Deactivate(comp);
                    if (comp.awoken) comp.EngineDestroy();
                    if (comp.go.inScene) comp.LeaveScene();
                    comp.go.components.Remove(comp);
                    comp.destroyed = true;
                    break;
                default:
                    obj.OnDestroyAsset();
                    break;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Frame, Fixed, EndOfFrame }
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal Coroutine waitingOn;
        internal CustomYieldInstruction custom;
        internal double resumeAt;
        internal bool done, realtime;
        internal int frame;
        internal Phase phase;
        internal string invoke;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        readonly double until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.ut + time; }
        public override bool keepWaiting => Time.ut < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public static class Time
    {
        internal static double t, ft, ut;
        internal static bool inFixed;
        static float dt, udt, scale = 1f, fdt = 0.02f;
        static int frames;
        public static float time => (float)(inFixed ? ft : t);
        public static float fixedTime => (float)ft;
        public static float unscaledTime => (float)ut;
        public static float realtimeSinceStartup => (float)ut;
        public static float timeSinceLevelLoad => time;
        public static float deltaTime => inFixed ? fdt : dt;
        public static float unscaledDeltaTime => udt;
        public static float smoothDeltaTime => dt;
        public static float fixedUnscaledDeltaTime => fdt;
        public static float fixedDeltaTime { get => fdt; set => fdt = Math.Max(0.0001f, value); }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get => scale; set => scale = Math.Max(0, value); }
        public static int frameCount => frames;
        public static bool inFixedTimeStep => inFixed;
        internal static void BeginFrame(float delta)
        {
            udt = delta; ut += delta; frames++;
            dt = Math.Min(delta, maximumDeltaTime) * scale;
            t += dt;
        }
        internal static void Reset() { t = ft = ut = 0; dt = udt = 0; scale = 1; fdt = 0.02f; frames = 0; inFixed = false; maximumDeltaTime = 1f / 3f; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool isDown)
        {
            if (isDown) { if (held.Add(key)) pressed.Add(key); }
            else if (held.Remove(key)) released.Add(key);
        }
        internal static void BeginFrame()
        {
            down = new HashSet<KeyCode>(pressed); up = new HashSet<KeyCode>(released);
            pressed.Clear(); released.Clear();
        }
        internal static void Reset() { held.Clear(); pressed.Clear(); released.Clear(); down.Clear(); up.Clear(); mousePosition = Vector3.zero; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition { get; set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Emit(LogType type, string message, string trace = "")
        {
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine($"[{type}] {message}");
            Application.Raise(message, trace, type);
        }
        public static void Log(object message) => Emit(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Emit(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Emit(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception e) => Emit(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, message?.ToString()); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0) { }
        public static bool isDebugBuild => false;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string m, string t, LogType type) => logMessageReceived?.Invoke(m, t, type);
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string dataPath => AppDomain.CurrentDomain.BaseDirectory;
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string version => "1.0";
        public static string unityVersion => "2021.3.33f1";
        public static string productName => "Stand-in";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static void Quit() => EngineLoop.Quit();
        public static void OpenURL(string url) { }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34, Hash = 35,
        Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon = 58, Semicolon = 59,
        Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95,
        BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod = 266, KeypadDivide = 267,
        KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315,
        Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }
}
