// Stand-in for UnityEngine.SceneManagement: scenes come from the Player's scene table (Engine.AddScene).
// LoadScene takes effect at the start of the next frame, as in Unity: the old scene's objects are
// destroyed (but those marked DontDestroyOnLoad), the new scene's root objects are built and woken, then
// sceneLoaded is raised. The scenes in the build are the table's, in its order; several loaded scenes
// (additive loads) have one active scene, where new objects go.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyOnLoadScene = 1;
        readonly int handleValue;

        internal Scene(int handle) { handleValue = handle; }

        internal int handle => handleValue;

        public string name => SceneManager.NameOf(handleValue);
        public bool isLoaded => SceneManager.IsLoaded(handleValue);
        public GameObject[] GetRootGameObjects() => Engine.Roots(handleValue);

        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handleValue;
        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
    }

    /// <summary>The scenes in the build: the Player's scene table, in its order.</summary>
    public static class SceneUtility
    {
        /// <summary>
        /// The path is built from the fixed folder Assets/Scenes/ and the table's scene name. Unity
        /// returns the scene's real path as listed in the build settings, and that path may lie in
        /// any folder.
        /// </summary>
        public static string GetScenePathByBuildIndex(int buildIndex)
            => Engine.SceneNameAt(buildIndex) is string name ? "Assets/Scenes/" + name + ".unity" : "";
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, string> loaded = new Dictionary<int, string>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static int nextHandle = 2;
        static int activeHandle;
        static int loadingHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The scene new objects go into: the one being built, else the active one.</summary>
        internal static int CurrentHandle => loadingHandle != 0 ? loadingHandle : activeHandle;

        internal static string NameOf(int handle)
            => handle == Scene.DontDestroyOnLoadScene ? "DontDestroyOnLoad" : loaded.TryGetValue(handle, out var n) ? n : null;

        internal static bool IsLoaded(int handle) => handle == Scene.DontDestroyOnLoadScene || loaded.ContainsKey(handle);

        internal static void ResetState()
        {
            loaded.Clear();
            pending.Clear();
            activeHandle = loadingHandle = 0;
        }

        public static Scene GetActiveScene() => new Scene(activeHandle);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            activeHandle = scene.handle;
            return true;
        }

        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.Value == name).Key);

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.SetScene(scene.handle);

        public static int sceneCountInBuildSettings => Engine.SceneCount;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
            => pending.Add((sceneName, mode, null));

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
            => LoadScene(Engine.SceneNameAt(sceneBuildIndex), mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (Engine.SceneIndex(sceneName) < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            // The whole load runs at the next ProcessPending call, and the operation completes
            // right after it. In Unity an asynchronous load can span several frames, with its
            // progress rising between them.
            var op = new AsyncOperation();
            pending.Add((sceneName, mode, op));
            return op;
        }

        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                var (name, mode, op) = pending[0];
                pending.RemoveAt(0);
                LoadNow(name, mode);
                op?.Complete();
            }
        }

        internal static void LoadNow(string name, LoadSceneMode mode)
        {
            int index = Engine.SceneIndex(name);
            if (index < 0)
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var handle in loaded.Keys.ToArray())
                {
                    foreach (var root in Engine.Roots(handle)) Engine.DestroyNow(root);
                    loaded.Remove(handle);
                }
            }
            int h = nextHandle++;
            loaded[h] = name;
            if (mode == LoadSceneMode.Single || activeHandle == 0) activeHandle = h;
            loadingHandle = h;
            Engine.BeginDefer();
            try { Engine.BuildScene(index); }
            finally
            {
                loadingHandle = 0;
                Engine.EndDefer();
            }
            sceneLoaded?.Invoke(new Scene(h), mode);
        }
    }
}
