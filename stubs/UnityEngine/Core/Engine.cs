// The stand-in engine's player loop: the object registry, message order (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), [RuntimeInitializeOnLoadMethod], the scene and
// prefab tables the Player fills, destruction at the end of the frame, and quitting. Not a Unity API:
// this is what the stand-in Player and the tests drive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly HashSet<Behaviour> enabledState = new HashSet<Behaviour>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<(Object target, float due)> pendingDestroy = new List<(Object, float)>();
        static readonly List<Component> deferred = new List<Component>();
        static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        static readonly Dictionary<string, Func<GameObject>> prefabBuilders = new Dictionary<string, Func<GameObject>>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static int deferDepth;
        static Assembly gameAssembly;

        /// <summary>The context that `async` game code resumes on; pumped once a frame.</summary>
        public static readonly MainThreadContext Context = new MainThreadContext();

        /// <summary>Raised at the start of each frame, before any script runs (input devices update here).</summary>
        public static event Action FrameStarting;

        /// <summary>Raised once per fixed step, after FixedUpdate (physics steps here).</summary>
        public static event Action FixedStepped;

        /// <summary>Raised each frame after Update and its coroutines, before LateUpdate (animators update here).</summary>
        public static event Action AnimatorsUpdating;

        /// <summary>Raised at the end of each frame, after LateUpdate.</summary>
        public static event Action FrameEnded;

        /// <summary>The last URL the game asked the system browser to open (Application.OpenURL).</summary>
        public static string LastOpenedUrl { get; internal set; }

        public static bool QuitRequested { get; private set; }

        public static int ExitCode { get; private set; }

        internal static bool BuildingAsset { get; private set; }

        /// <summary>The Player's scene table: each scene is a method that creates its root objects.</summary>
        public static void AddScene(string name, Action build)
        {
            scenes.RemoveAll(s => s.name == name);
            scenes.Add((name, build));
        }

        /// <summary>A prefab that Resources.Load&lt;GameObject&gt;(path) returns, built once on first use.</summary>
        public static void AddPrefab(string resourcesPath, Func<GameObject> build) => prefabBuilders[resourcesPath] = build;

        internal static int SceneIndex(string name) => scenes.FindIndex(s => s.name == name);

        internal static void BuildScene(int index) => scenes[index].build();

        internal static int SceneCount => scenes.Count;

        internal static string SceneNameAt(int index) => index >= 0 && index < scenes.Count ? scenes[index].name : null;

        internal static GameObject Prefab(string path)
        {
            if (prefabs.TryGetValue(path, out var go) && go != null) return go;
            if (!prefabBuilders.TryGetValue(path, out var build)) return null;
            BuildingAsset = true;
            try { go = build(); }
            finally { BuildingAsset = false; }
            prefabs[path] = go;
            return go;
        }

        /// <summary>Clears every object, scene, timer and saved-prefs cache: a fresh process, for tests.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); enabledState.Clear(); started.Clear(); pendingStart.Clear();
            pendingDestroy.Clear(); deferred.Clear(); prefabs.Clear(); deferDepth = 0;
            Coroutines.Clear();
            Context.Clear();
            SceneManager.ResetState();
            Time.ResetState();
            PlayerPrefs.Reload();
            Resources.ClearCache();
            Panels.Reset();
            Physics.ResetState();
            RenderLoop.Reset();
            InputSystem.InputSystem.Reset();
            InputSystem.Devices.Reset();
            QuitRequested = false;
            ExitCode = 0;
            LastOpenedUrl = null;
        }

        /// <summary>What the Unity player does at start: [RuntimeInitializeOnLoadMethod]s in the order of their
        /// load types around the first scene's load.</summary>
        public static void Boot(Assembly game, string firstScene = null)
        {
            gameAssembly = game;
            SynchronizationContext.SetSynchronizationContext(Context);
            Context.MainThread = Thread.CurrentThread;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            string scene = firstScene ?? SceneNameAt(0);
            if (scene != null) SceneManager.LoadNow(scene, LoadSceneMode.Single);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            if (gameAssembly == null) return;
            Type[] types;
            try { types = gameAssembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr == null || attr.loadType != when || m.ContainsGenericParameters) continue;
                Call(m, null, null);
            }
        }

        /// <summary>One frame of the player loop, <paramref name="deltaTime"/> seconds of real time long.</summary>
        public static void Step(float deltaTime)
        {
            if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context);
            Context.MainThread = Thread.CurrentThread;
            SceneManager.ProcessPending();
            Time.BeginFrame(deltaTime);
            InputSystem.Devices.Update();
            FrameStarting?.Invoke();
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixedStep();
                RunStarts();
                Send("FixedUpdate", true);
                FixedStepped?.Invoke();
                Time.EndFixedStep();
            }
            RunStarts();
            Send("Update", true);
            Context.Pump();
            Coroutines.Resume();
            AnimatorsUpdating?.Invoke();
            Send("LateUpdate", true);
            Panels.Update();
            FrameEnded?.Invoke();
            ProcessDestroys();
        }

        /// <summary>Runs frames of <paramref name="deltaTime"/> until <paramref name="done"/> or the frame budget runs out.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 600, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Step(deltaTime);
            }
            return done();
        }

        /// <summary>Sets what the player is started with: the persistent data folder.</summary>
        public static void Configure(string persistentDataPath = null)
        {
            if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
            PlayerPrefs.Reload();
        }

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = exitCode;
            Send("OnApplicationQuit", false);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
        }

        /// <summary>Window focus as the player's window gets or loses it: OnApplicationFocus and Application.focusChanged.</summary>
        public static void SetFocus(bool focused)
        {
            Send("OnApplicationFocus", false, focused);
            Application.RaiseFocusChanged(focused);
        }

        // ---- registry ----

        internal static void Register(GameObject go)
        {
            if (go.isAsset) return;
            go.sceneHandle = SceneManager.CurrentHandle;
            objects.Add(go);
        }

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(o => !o.destroyed).ToArray();

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in objects)
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { list.Add(g); continue; }
                foreach (var c in go.components) if (!c.destroyed && c is T t) list.Add(t);
            }
            return list;
        }

        internal static GameObject[] Roots(int sceneHandle)
            => objects.Where(o => !o.destroyed && o.sceneHandle == sceneHandle && o.transform.parent == null).ToArray();

        // ---- lifecycle ----

        internal static void BeginDefer() => deferDepth++;

        internal static void EndDefer()
        {
            if (--deferDepth > 0) return;
            var batch = deferred.ToArray();
            deferred.Clear();
            foreach (var c in batch)
                if (!c.destroyed && !c.awoken && c.gameObject.activeInHierarchy) Awaken(c);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.gameObject.isAsset) return;
            if (deferDepth > 0) { deferred.Add(c); return; }
            if (c.gameObject.activeInHierarchy) Awaken(c);
        }

        static void Awaken(Component c)
        {
            c.awoken = true;
            if (!(c is Behaviour b)) return;
            behaviours.Add(b);
            if (b is MonoBehaviour mb)
            {
                Invoke(mb, "Awake");
                pendingStart.Add(mb);
            }
            if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Enable(b);
        }

        static void Enable(Behaviour b)
        {
            if (!enabledState.Add(b)) return;
            if (b is MonoBehaviour mb) Invoke(mb, "OnEnable");
        }

        static void Disable(Behaviour b)
        {
            if (!enabledState.Remove(b)) return;
            if (b is MonoBehaviour mb) Invoke(mb, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.awoken || b.destroyed) return;
            if (b.enabled && b.gameObject.activeInHierarchy) Enable(b);
            else Disable(b);
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (go.isAsset || go.destroyed) return;
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var c in Subtree(go))
            {
                if (c.destroyed) continue;
                if (now)
                {
                    if (!c.gameObject.activeInHierarchy) continue;
                    if (!c.awoken)
                    {
                        if (deferDepth > 0) { if (!deferred.Contains(c)) deferred.Add(c); }
                        else Awaken(c);
                    }
                    else if (c is Behaviour b && b.enabled) Enable(b);
                }
                else
                {
                    if (c is Behaviour b) Disable(b);
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
        }

        static List<Component> Subtree(GameObject go)
        {
            var list = new List<Component>(go.components);
            foreach (Transform child in go.transform) list.AddRange(Subtree(child.gameObject));
            return list;
        }

        static void RunStarts()
        {
            if (pendingStart.Count == 0) return;
            foreach (var mb in pendingStart.ToArray())
            {
                if (mb.destroyed) { pendingStart.Remove(mb); continue; }
                if (!mb.isActiveAndEnabled) continue;
                pendingStart.Remove(mb);
                started.Add(mb);
                if (Invoke(mb, "Start") is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
        }

        static void Send(string message, bool startedOnly, object arg = null)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!(b is MonoBehaviour mb) || mb.destroyed || (startedOnly && !started.Contains(mb)) || !enabledState.Contains(mb)) continue;
                Invoke(mb, message, arg);
            }
            behaviours.RemoveAll(x => x.destroyed);
        }

        /// <summary>Sends a message to one script (a behaviour, as the physics module does, or a ScriptableObject):
        /// its method that takes the argument, else the one that takes none. Returns what the method returned.</summary>
        internal static object Invoke(Object script, string message, object arg = null)
        {
            Type type = script.GetType();
            if (arg != null && Messages.Find(type, message, 1) is MethodInfo withArg) return Call(withArg, script, new[] { arg });
            var m = Messages.Find(type, message);
            return m == null ? null : Call(m, script, null);
        }

        /// <summary>Calls a script's method; an exception it throws is logged, as the engine does.</summary>
        internal static object Call(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>Calls each handler of <paramref name="handlers"/>; one that throws is logged and the rest still run.</summary>
        internal static void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (var d in handlers.GetInvocationList()) Run(() => call((T)d));
        }

        /// <summary>Runs an engine callback; an exception it throws is logged.</summary>
        internal static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroy.Add((target, Time.time + Mathf.Max(0f, delay)));
        }

        static void ProcessDestroys()
        {
            if (pendingDestroy.Count == 0) return;
            var due = pendingDestroy.Where(p => p.due <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due) if (p.target) DestroyNow(p.target);
        }

        internal static void DestroyNow(Object target)
        {
            switch (target)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                case ScriptableObject so:
                    Invoke(so, "OnDisable");
                    Invoke(so, "OnDestroy");
                    so.destroyed = true;
                    break;
                default:
                    target.OnDestroyed();
                    target.destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.components) if (c is Behaviour b) Disable(b);
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            foreach (Transform child in go.transform) DestroyGameObject(child.gameObject);
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b) Disable(b);
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (mb.awoken) Invoke(mb, "OnDestroy");
                pendingStart.Remove(mb);
                started.Remove(mb);
            }
            c.OnDestroyed();
            c.destroyed = true;
        }

        // ---- instantiation ----

        internal static Object Instantiate(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null) return Copier.CloneAsset(original);
            BeginDefer();
            try
            {
                var map = new Dictionary<Object, Object>();
                var copy = Copier.CopyTree(sourceGo, map);
                copy.name = sourceGo.name + "(Clone)";
                copy.SetScene(SceneManager.CurrentHandle);
                if (parent != null) copy.transform.SetParent(parent, false);
                if (position.HasValue) copy.transform.position = position.Value;
                if (rotation.HasValue) copy.transform.rotation = rotation.Value;
                Copier.CopyFields(map);
                return map[original];
            }
            finally { EndDefer(); }
        }
    }

    /// <summary>Finds a script's message methods by name, public or not, through its base classes.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int argCount = 0)
        {
            if (cache.TryGetValue((type, name, argCount), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethod);
                if (m != null) break;
            }
            cache[(type, name, argCount)] = m;
            return m;
        }
    }
}
