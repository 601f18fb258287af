// Stand-in for the engine's player loop (see README.md): life-cycle messages, coroutines, deferred destruction,
// Instantiate's copy, scenes, and the host's hooks. Engine.Frame() runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Object> s_PendingDestroy = new List<Object>();
        internal static readonly List<CoroutineState> s_Coroutines = new List<CoroutineState>();
        internal static readonly List<Invocation> s_Invokes = new List<Invocation>();
        static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        static string s_PendingScene;
        static int s_Building;
        static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();
        static bool s_QuitRequested;

        /// <summary>Set once the program has quit (Application.Quit not cancelled).</summary>
        public static bool HasQuit { get; private set; }
        /// <summary>Every log line, for the host and the tests.</summary>
        public static event Action<LogType, string> Logged;
        public static string ActiveScene { get; private set; }

        internal class Invocation { public MonoBehaviour owner; public string method; public float at, repeat; }

        // ---- scenes --------------------------------------------------------------------------------------------
        public static void RegisterScene(string name, Action build) { s_Scenes[name] = build; }
        internal static void RequestScene(string name)
        {
            if (!s_Scenes.ContainsKey(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return; }
            s_PendingScene = name;
        }
        /// <summary>Loads a registered scene now: the old scene's objects go, the new ones are built, then woken.</summary>
        public static void LoadScene(string name)
        {
            s_PendingScene = null;
            foreach (var go in s_Objects.Where(g => g.transform.parent == null && !g.m_DontDestroyOnLoad).ToList()) DestroyNow(go);
            ActiveScene = name;
            Console.WriteLine("Scene loaded: " + name);
            BuildScene(s_Scenes[name]);
        }
        /// <summary>Runs build with waking deferred, then wakes every new active object in order, as a scene load does.</summary>
        public static void BuildScene(Action build)
        {
            int before = s_Objects.Count;
            s_Building++;
            try { build(); }
            finally { s_Building--; }
            foreach (var go in s_Objects.Skip(before).ToList()) if (go && go.transform.parent == null && go.activeInHierarchy) Wake(go);
        }

        internal static void Register(GameObject go) { s_Objects.Add(go); }
        internal static void ComponentAdded(Component c)
        {
            if (s_Building == 0 && c.gameObject.activeInHierarchy) WakeComponent(c);
        }

        // ---- life cycle ----------------------------------------------------------------------------------------
        internal static void HierarchyActivationChanged(GameObject go)
        {
            if (s_Building > 0) return;
            if (go.activeInHierarchy) Wake(go); else Sleep(go);
        }
        static void Wake(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToList()) if (c && c.m_GameObject == go && go.activeInHierarchy) WakeComponent(c);
            foreach (var child in go.transform.m_Children.ToList()) Wake(child.gameObject);
        }
        static void WakeComponent(Component c)
        {
            var b = c as Behaviour;
            if (b == null) return;
            if (!b.m_Awakened)
            {
                b.m_Awakened = true;
                Message(b, "Awake");
            }
            if (b && b.enabled && b.gameObject.activeInHierarchy) UpdateEnabledState(b);
        }
        static void Sleep(GameObject go)
        {
            foreach (var child in go.transform.m_Children.ToList()) Sleep(child.gameObject);
            foreach (var c in go.m_Components.ToList())
            {
                var b = c as Behaviour;
                if (b != null && b.m_IsEnabledState) { b.m_IsEnabledState = false; Message(b, "OnDisable"); }
            }
            foreach (var co in s_Coroutines) if (co.owner.m_GameObject == go) co.stopped = true;
        }
        internal static void UpdateEnabledState(Behaviour b)
        {
            bool on = b.enabled && b.gameObject.activeInHierarchy;
            if (on == b.m_IsEnabledState) return;
            b.m_IsEnabledState = on;
            Message(b, on ? "OnEnable" : "OnDisable");
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            MethodInfo m;
            if (s_Messages.TryGetValue(key, out m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
            return s_Messages[key] = m;
        }
        internal static void Message(Component c, string name)
        {
            var m = FindMessage(c.GetType(), name);
            if (m == null) return;
            Guard(() =>
            {
                var r = m.Invoke(c, null);
                var it = r as IEnumerator;
                if (it != null && c is MonoBehaviour) StartCoroutine((MonoBehaviour)c, it);
            });
        }
        internal static void Message(GameObject go, string name) { foreach (var c in go.m_Components.ToList()) Message(c, name); }
        internal static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in s_Objects.ToList())
            {
                if (!go || !(includeInactive || go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_Components.ToList()) if (c && type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>Every live component, active or not, in creation order: for the host.</summary>
        public static IEnumerable<Component> FindAllComponents() { return FindAll(typeof(Component), true).Cast<Component>(); }

        // ---- destruction ---------------------------------------------------------------------------------------
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            var go = obj as GameObject;
            var comp = obj as Component;
            if (go != null)
            {
                if (go.activeInHierarchy) Sleep(go);
                DestroyTree(go);
                if (go.transform.m_Parent != null) go.transform.m_Parent.m_Children.Remove(go.transform);
            }
            else if (comp != null && !(comp is Transform))
            {
                var b = comp as Behaviour;
                if (b != null && b.m_IsEnabledState) { b.m_IsEnabledState = false; Message(b, "OnDisable"); }
                if (b != null && b.m_Awakened) Message(b, "OnDestroy");
                foreach (var co in s_Coroutines) if (co.owner == comp) co.stopped = true;
                comp.m_GameObject.m_Components.Remove(comp);
                comp.m_Destroyed = true;
            }
            else obj.m_Destroyed = true;
        }
        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.m_Children.ToList()) DestroyTree(child.gameObject);
            foreach (var c in go.m_Components.ToList())
            {
                var b = c as Behaviour;
                if (b != null && b.m_Awakened) Message(b, "OnDestroy");
                foreach (var co in s_Coroutines) if (co.owner == c) co.stopped = true;
                c.m_Destroyed = true;
            }
            go.m_Destroyed = true;
            s_Objects.Remove(go);
        }

        // ---- coroutines ----------------------------------------------------------------------------------------
        internal class CoroutineState
        {
            public MonoBehaviour owner;
            public readonly List<IEnumerator> stack = new List<IEnumerator>();
            public object waitingFor;
            public bool stopped, done, endOfFrame;
            public string methodName;
            public Coroutine handle;
        }
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var state = new CoroutineState { owner = owner, methodName = routine.GetType().Name.Split('>')[0].TrimStart('<') };
            state.handle = new Coroutine(state);
            state.stack.Add(routine);
            s_Coroutines.Add(state);
            Step(state);
            return state.handle;
        }
        static bool Ready(CoroutineState s, bool endOfFrame)
        {
            var w = s.waitingFor;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (w == null) return true;
            if (w is WaitForSeconds) return Time.time >= ((WaitForSeconds)w).until;
            if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
            if (w is Coroutine) return ((Coroutine)w).state.done;
            return true;
        }
        static void Step(CoroutineState s)
        {
            while (!s.stopped && s.stack.Count > 0)
            {
                var top = s.stack[s.stack.Count - 1];
                bool more = false;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); s.stopped = true; break; }
                if (!more) { s.stack.RemoveAt(s.stack.Count - 1); if (s.stack.Count == 0) break; s.waitingFor = null; continue; }
                var y = top.Current;
                if (y is WaitForSeconds) ((WaitForSeconds)y).until = Time.time + ((WaitForSeconds)y).seconds;
                if (y is IEnumerator) { s.stack.Add((IEnumerator)y); continue; }
                s.waitingFor = y;
                return;
            }
            s.done = true;
        }
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var s in s_Coroutines.ToList())
            {
                if (s.stopped || s.done) continue;
                if (!s.owner) { s.stopped = true; continue; }
                if (Ready(s, endOfFrame)) Step(s);
            }
            s_Coroutines.RemoveAll(s => s.stopped || s.done);
        }

        // ---- the frame -----------------------------------------------------------------------------------------
        static IEnumerable<MonoBehaviour> Live()
        {
            return s_Objects.ToList().Where(g => g && g.activeInHierarchy).SelectMany(g => g.m_Components.OfType<MonoBehaviour>().ToList());
        }
        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, end of frame, destruction, scene change.</summary>
        public static void Frame()
        {
            Time.Advance((float)s_Clock.Elapsed.TotalSeconds);
            foreach (var b in Live()) if (b && b.m_Awakened && !b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; Message(b, "Start"); }
            foreach (var b in Live()) if (b && b.m_Started && b.isActiveAndEnabled) Message(b, "Update");
            foreach (var inv in s_Invokes.Where(i => i.at <= Time.time).ToList())
            {
                if (inv.repeat > 0) inv.at += inv.repeat; else s_Invokes.Remove(inv);
                if (inv.owner) Message(inv.owner, inv.method); // as in the engine, also once disabled
            }
            RunCoroutines(false);
            foreach (var b in Live()) if (b && b.m_Started && b.isActiveAndEnabled) Message(b, "LateUpdate");
            RunCoroutines(true);
            foreach (var o in s_PendingDestroy.ToList()) DestroyNow(o);
            s_PendingDestroy.Clear();
            Input.EndFrame();
            if (s_QuitRequested) { s_QuitRequested = false; Quit(); }
            if (s_PendingScene != null) LoadScene(s_PendingScene);
        }
        internal static void RequestQuit() { s_QuitRequested = true; }
        /// <summary>What closing the window does: OnApplicationQuit everywhere, unless one of them cancels it.</summary>
        public static bool Quit()
        {
            Application.s_QuitCancelled = false;
            foreach (var b in Live()) if (b) Message(b, "OnApplicationQuit");
            if (Application.s_QuitCancelled) { Debug.Log("Quit cancelled"); return false; }
            PlayerPrefs.Save();
            HasQuit = true;
            return true;
        }
        /// <summary>Forgets every object and pending work: a fresh engine, for the host's tests.</summary>
        public static void Reset()
        {
            foreach (var go in s_Objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            s_Objects.Clear(); s_PendingDestroy.Clear(); s_Coroutines.Clear(); s_Invokes.Clear();
            s_PendingScene = null; s_QuitRequested = false; HasQuit = false; ActiveScene = null;
        }

        internal static void Log(LogType type, string text)
        {
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + text);
            var h = Logged;
            if (h != null) h(type, text);
        }
    }

    /// <summary>Instantiate's copy: new instances, serialized fields copied, references into the copy remapped.</summary>
    static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            var go = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
            if (go == null) return CloneAsset(original);
            var map = new Dictionary<object, object>();
            var copy = CloneTree(go, map);
            copy.name = go.name + "(Clone)";
            foreach (var pair in map.ToList()) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, 0);
            copy.transform.m_Parent = null; // the copy starts unparented, whatever its original's parent
            Engine.Register(copy);
            RegisterChildren(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) Engine.HierarchyActivationChanged(copy);
            return (Object)map[original];
        }
        static void RegisterChildren(Transform t) { foreach (var c in t.m_Children) { Engine.Register(c.gameObject); RegisterChildren(c); } }
        static GameObject CloneTree(GameObject go, Dictionary<object, object> map)
        {
            var copy = new GameObject(go.transform is RectTransform, go.name) { layer = go.layer, tag = go.tag };
            copy.m_ActiveSelf = go.activeSelf;
            map[go] = copy;
            map[go.transform] = copy.transform;
            foreach (var c in go.m_Components)
            {
                if (!c || c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_GameObject = copy;
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in go.transform.m_Children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.m_Parent = copy.transform;
                copy.transform.m_Children.Add(cc.transform);
            }
            return copy;
        }
        static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<object, object>(), 0);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }
        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) || (f.DeclaringType.Assembly == typeof(Object).Assembly && !f.IsStatic && !f.IsInitOnly && f.Name.StartsWith("m_")))
                    {
                        object v = Copy(f.GetValue(from), f.FieldType, map, depth);
                        if (v != Skip) f.SetValue(to, v);
                    }
        }
        static readonly object Skip = new object();
        static object Copy(object v, Type declared, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            object mapped;
            if (v is Object) return map.TryGetValue(v, out mapped) ? mapped : v;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType || v is Delegate) return v;
            if (depth > 10) return Skip;
            if (v is Array)
            {
                var a = (Array)v;
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = Copy(a.GetValue(i), t.GetElementType(), map, depth + 1); r.SetValue(e == Skip ? null : e, i); }
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) { var c = Copy(e, t.GetGenericArguments()[0], map, depth + 1); list.Add(c == Skip ? null : c); }
                return list;
            }
            if (!t.IsSerializable || v is IDictionary) return Skip;
            var copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Engine.CoroutineState state;
        internal bool stopped { set { state.stopped = value; } }
        internal Coroutine(Engine.CoroutineState s) { state = s; }
    }
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// No physics step runs here, so a coroutine yielding this goes on at the next coroutine pass
    /// after Update, as Ready does with any unrecognised yield; in Unity it resumes after
    /// FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds; internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Every operation counts as done at once here, so a coroutine yielding one continues at
        /// its next pass and progress reads 1; in Unity isDone stays false until the work finishes.
        /// allowSceneActivation, which can hold back a scene load in Unity, has no effect in this
        /// stub.
        /// </summary>
        public virtual bool isDone { get { return true; } }
        public virtual float progress { get { return isDone ? 1f : 0f; } }
        public bool allowSceneActivation { get; set; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public static class Time
    {
        static float s_Start = -1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        /// <summary>
        /// realtimeSinceStartup is the same value as time, counted from the first frame; in Unity
        /// it is real time since the application started, unaffected by timeScale.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }
        /// <summary>
        /// Setting timeScale changes nothing in this stub: time and deltaTime follow the wall clock
        /// alone, whereas in Unity they are scaled by it and unscaledDeltaTime is not.
        /// </summary>
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float clock)
        {
            if (s_Start < 0f) s_Start = clock;
            float now = clock - s_Start;
            deltaTime = frameCount == 0 ? 0.02f : Mathf.Max(0.0001f, now - time);
            smoothDeltaTime = smoothDeltaTime == 0f ? deltaTime : Mathf.Lerp(smoothDeltaTime, deltaTime, 0.2f);
            time = now;
            frameCount++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        static string Text(object message) { return message == null ? "Null" : message.ToString(); }
        public static void Log(object message) { Engine.Log(LogType.Log, Text(message)); }
        /// <summary>
        /// The context object is dropped here and in the other context overloads below; in Unity it
        /// links the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Engine.Log(LogType.Warning, Text(message)); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Engine.Log(LogType.Error, Text(message)); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Engine.Log(LogType.Exception, exception.ToString()); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        /// <summary>
        /// The DrawLine and DrawRay overloads draw nothing in this stub; in Unity they draw the
        /// line in the Scene view, and in the Game view when gizmos are shown.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    /// <summary>
    /// Every Scene value, including the default one GetActiveScene returns, gives the name of the
    /// scene loaded last; in Unity a Scene value names the particular scene it refers to.
    /// </summary>
    public struct Scene { public string name { get { return Engine.ActiveScene; } } }
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) { Engine.RequestScene(sceneName); }
        /// <summary>
        /// The mode is ignored, so an Additive load still destroys the old scene's root objects as
        /// a Single load does; in Unity Additive keeps them and adds the new scene alongside.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Engine.RequestScene(sceneName); }
        public static Scene GetActiveScene() { return new Scene(); }
    }
}
