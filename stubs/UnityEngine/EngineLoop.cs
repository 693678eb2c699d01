// Stand-in for Unity (UnityEngine): the player loop (EngineLoop driver), lifecycle, destruction, coroutines, Time, Input, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal enum Lifecycle { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit }

    // Driver for the start program and tests (not Unity's API).
    public static class EngineLoop
    {
        static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<Type, (MethodInfo[] methods, int order)> typeInfo = new Dictionary<Type, (MethodInfo[], int)>();
        static readonly int lifecycleCount = Enum.GetValues(typeof(Lifecycle)).Length;
        static bool sortDirty;
        static int seq, prefabDepth;

        // Objects made or instantiated inside `using (EngineLoop.Prefabs())` are prefabs: out of the scene,
        // no lifecycle, not found, colliders not queried. Instantiate of a prefab outside the scope is live.
        public static IDisposable Prefabs() { prefabDepth++; return new Scope(); }
        sealed class Scope : IDisposable { bool done; public void Dispose() { if (!done) { done = true; prefabDepth--; } } }
        internal static bool BuildingPrefabs => prefabDepth > 0;
        public static T InstantiatePrefab<T>(T original) where T : Object { using (Prefabs()) return Object.Instantiate(original); }

        // One frame: Start for new behaviours; the fixed steps the accumulated time allows (FixedUpdate);
        // Update, coroutines, LateUpdate, OnGUI (GUI.Drawn cleared first); then end-of-frame destruction.
        public static void Frame(float deltaTime)
        {
            Input.BeginFrame();
            Graphics.Drawn.Clear();
            Time.BeginFrame(deltaTime);
            RunStarts();
            while (Time.ft + Time.fixedDeltaTime <= Time.t + 1e-6)
            {
                Time.ft += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { RunStarts(); RunPhase(Lifecycle.FixedUpdate); }
                finally { Time.inFixed = false; }
            }
            RunStarts();
            RunPhase(Lifecycle.Update);
            CoroutinePass();
            RunPhase(Lifecycle.LateUpdate);
            GUI.BeginFrame();
            RunPhase(Lifecycle.OnGUI);
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray(); destroyQueue.Clear();
                foreach (var obj in batch) if (obj) try { DestroyNow(obj); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Destroys every scene object at once and resets Time, Input, GUI records, Random and physics.
        public static void Reset()
        {
            foreach (var go in scene.ToArray())
                if (!go.destroyed && go.transform.parentT == null)
                    try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
            scene.Clear(); behaviours.Clear(); pendingStart.Clear(); coroutines.Clear(); destroyQueue.Clear();
            Time.Reset(); Input.Reset(); GUI.Reset(); Graphics.Drawn.Clear(); Random.InitState(0); Physics.colliders.Clear(); Camera.cameras.Clear();
            Networking.NetworkIdentity.ResetIds();
        }

        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.enabledState) Call(b, Lifecycle.OnApplicationQuit);
        }

        internal static void Register(GameObject go) => scene.Add(go);
        internal static IEnumerable<GameObject> SceneObjects() => scene.Where(g => !g.destroyed).ToArray();

        internal static void MoveScene(GameObject root, bool inScene)
        {
            var objs = root.Hierarchy().Where(g => g.inScene != inScene).ToList();
            foreach (var g in objs) g.inScene = inScene;
            if (inScene) foreach (var g in objs) { scene.Add(g); foreach (var c in g.components.ToArray()) c.EnterScene(); }
            Refresh(root);
            if (!inScene) foreach (var g in objs) { scene.Remove(g); foreach (var c in g.components.ToArray()) c.LeaveScene(); }
        }

        // Brings every component under root in line with its object's liveness (Awake/OnEnable or OnDisable).
        internal static void Refresh(GameObject root)
        {
            foreach (var g in root.Hierarchy().ToList())
            {
                if (g.destroyed) continue;
                bool live = g.Live;
                foreach (var c in g.components.ToArray())
                    if (!c.destroyed) { if (live) Activate(c); else Deactivate(c); }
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
            if (c is MonoBehaviour mb) StopCoroutines(mb);
        }

        internal static void SetEnabledState(Behaviour b, bool value)
        {
            if (value == b.enabledState) return;
            b.enabledState = value;
            if (value) b.EngineEnable(); else b.EngineDisable();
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
                    try { if (m?.Invoke(b, null) is IEnumerator e) StartCoroutine(b, e); }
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

        // Lifecycle methods per type, found by name with any access; [DefaultExecutionOrder] sorts the updates.
        static (MethodInfo[] methods, int order) Info(Type type)
        {
            if (typeInfo.TryGetValue(type, out var info)) return info;
            var methods = new MethodInfo[lifecycleCount];
            for (int i = 0; i < lifecycleCount; i++)
                for (var t = type; t != null && t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                    methods[i] = t.GetMethod(((Lifecycle)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return typeInfo[type] = (methods, attr?.order ?? 0);
        }

        internal static void Call(MonoBehaviour b, Lifecycle phase)
        {
            var m = Info(b.GetType()).methods[(int)phase];
            if (m == null) return;
            b.calls ??= new Action[lifecycleCount];
            var call = b.calls[(int)phase] ??= m.ReturnType == typeof(void) ? (Action)Delegate.CreateDelegate(typeof(Action), b, m) : () => m.Invoke(b, null);
            try { call(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Coroutines: the first step runs at once; `yield return null` resumes next frame after Update,
        // WaitForSeconds once Time.time has reached its end, a nested IEnumerator/Coroutine once it has finished.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine ?? throw new ArgumentNullException(nameof(routine)) };
            if (!owner.gameObject.Live) { Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!"); co.done = true; return co; }
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.waitingOn = null; co.resumeAt = 0;
            try { if (!co.routine.MoveNext()) { Finish(co); return; } }
            catch (Exception e) { Debug.LogException(e); Finish(co); return; }
            co.frame = Time.frameCount;
            // Any other yielded value, null included, resumes the coroutine on a later frame after
            // Update. Unity gives its other yield instructions, such as WaitForEndOfFrame and
            // WaitForFixedUpdate, their own resume points.
            switch (co.routine.Current)
            {
                case WaitForSeconds w: co.resumeAt = Time.t + w.seconds; break;
                case Coroutine c: co.waitingOn = c; break;
                case IEnumerator e: co.waitingOn = StartCoroutine(co.owner, e); break;
            }
        }

        static void Finish(Coroutine co) { co.done = true; coroutines.Remove(co); }

        static void CoroutinePass()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.Live) { Finish(co); continue; }
                if (co.waitingOn != null ? !co.waitingOn.done : co.resumeAt > 0 ? Time.t < co.resumeAt - 1e-6 : co.frame >= Time.frameCount) continue;
                Step(co);
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in coroutines.ToArray()) if (c.owner == (object)owner) Finish(c); }

        internal static void QueueDestroy(Object obj) => destroyQueue.Add(obj);

        // OnDisable for the whole hierarchy, then OnDestroy for what was awake; children go with their parent.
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
                // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses
                // to destroy a Transform and logs an error.
                case Transform t: DestroyNow(t.gameObject); break;
                case Component comp:
                    Deactivate(comp);
                    if (comp.awoken) comp.EngineDestroy();
                    if (comp.go.inScene) comp.LeaveScene();
                    comp.go.components.Remove(comp);
                    comp.destroyed = true;
                    break;
                default: obj.destroyed = true; break;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal Coroutine waitingOn;
        internal double resumeAt;
        internal bool done;
        internal int frame;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public static class Time
    {
        internal static double t, ft, ut;
        internal static bool inFixed;
        static float dt, scale = 1f, fdt = 0.02f;
        static int frames;
        // Inside FixedUpdate, time is the fixed time and deltaTime the fixed step.
        public static float time => (float)(inFixed ? ft : t);
        public static float fixedTime => (float)ft;
        public static float unscaledTime => (float)ut;
        public static float deltaTime => inFixed ? fdt : dt;
        public static float fixedDeltaTime { get => fdt; set => fdt = Math.Max(0.0001f, value); }
        public static float timeScale { get => scale; set => scale = Math.Max(0, value); }
        public static int frameCount => frames;
        internal static void BeginFrame(float delta) { ut += delta; frames++; dt = Math.Min(delta, 1f / 3f) * scale; t += dt; }
        internal static void Reset() { t = ft = ut = 0; dt = 0; scale = 1; fdt = 0.02f; frames = 0; inFixed = false; }
    }

    // Keys are set by the start program; GetKeyDown holds for the frame after the press.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool isDown)
        {
            if (isDown) { if (held.Add(key)) pressed.Add(key); }
            else held.Remove(key);
        }
        internal static void BeginFrame() { down = new HashSet<KeyCode>(pressed); pressed.Clear(); }
        internal static void Reset() { held.Clear(); pressed.Clear(); down.Clear(); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output or standard error with a bracketed prefix, instead of to
        /// Unity's console and log file. No context object or stack trace is kept apart.
        /// </summary>
        public static void Log(object message) => Console.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }

    /// <summary>
    /// Focus is fixed at true in this stub, whereas Unity reports whether the player window
    /// actually has focus.
    /// </summary>
    public static class Application { public static bool isFocused => true; }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here, whereas Unity reports the real window or
        /// display size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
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
