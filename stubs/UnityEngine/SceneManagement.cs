// Stand-in for the Unity engine: named scenes. A scene loaded by name starts empty (no engine
// scene is written); loading and unloading complete at the end of the frame they are asked in,
// and sceneLoaded is raised once a scene has loaded; objects kept through loads live in the
// DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Tracks scenes by handle and queues loads and unloads as operations that all finish together
    /// when Advance runs, raising completed after the scene change is made.
    /// </summary>
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
        internal Action finish;
        public event Action<AsyncOperation> completed;
        internal void Complete()
        {
            finish?.Invoke();
            isDone = true;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        public string name => SceneManager.Find(handle)?.Name;
        public bool isLoaded => SceneManager.Find(handle)?.Loaded ?? false;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.All.Where(g => g && !g.transform.parent && g.objectScene.handle == h && h != 0).ToArray();
        }
        /// <summary>
        /// Gives an empty default value for every scene, unlike Unity, which returns the physics
        /// scene that the scene owns.
        /// </summary>
        public PhysicsScene GetPhysicsScene() => default;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal sealed class Entry { public int Handle; public string Name; public bool Loaded; }
        static readonly List<Entry> scenes = new();
        static readonly List<AsyncOperation> pending = new();
        static int nextHandle = 1;
        static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static Entry Find(int handle) => handle == 0 ? null : scenes.FirstOrDefault(s => s.Handle == handle);

        internal static void Reset(string name)
        {
            scenes.Clear();
            pending.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            active = Open(name);
        }

        /// <summary>The scene of the objects kept through loads (DontDestroyOnLoad), opened when first needed.</summary>
        internal static Scene Kept()
        {
            Entry kept = scenes.FirstOrDefault(s => s.Loaded && s.Name == "DontDestroyOnLoad");
            return kept != null ? new Scene { handle = kept.Handle } : Open("DontDestroyOnLoad");
        }

        static Scene Open(string name)
        {
            var entry = new Entry { Handle = nextHandle++, Name = name, Loaded = true };
            scenes.Add(entry);
            return new Scene { handle = entry.Handle };
        }

        public static Scene GetActiveScene() => active;
        public static Scene GetSceneByName(string name) => new Scene { handle = scenes.FirstOrDefault(s => s.Loaded && s.Name == name)?.Handle ?? 0 };
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            active = scene;
            return true;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go || !scene.isLoaded) throw new ArgumentException("Object and scene must be valid and loaded.");
            if (go.transform.parent) throw new ArgumentException("Only root objects can be moved to another scene.");
            go.MoveToScene(scene);
        }

        /// <summary>
        /// Any name loads and gives a new empty scene, unlike Unity, which logs an error and
        /// returns null for a scene that is not in the build.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            op.finish = () =>
            {
                if (mode == LoadSceneMode.Single)
                    foreach (Entry entry in scenes.Where(s => s.Loaded && s.Name != "DontDestroyOnLoad").ToArray()) Close(entry);
                Scene scene = Open(sceneName);
                if (mode == LoadSceneMode.Single) active = scene;
                sceneLoaded?.Invoke(scene, mode);
            };
            pending.Add(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options)
        {
            Entry entry = scenes.FirstOrDefault(s => s.Loaded && s.Name == sceneName);
            if (entry == null) return null;
            var op = new AsyncOperation { finish = () => Close(entry) };
            pending.Add(op);
            return op;
        }

        static void Close(Entry entry)
        {
            if (!entry.Loaded) return;
            var scene = new Scene { handle = entry.Handle };
            foreach (GameObject root in scene.GetRootGameObjects()) root.DestroyNow();
            entry.Loaded = false;
            if (active == scene) active = new Scene { handle = scenes.FirstOrDefault(s => s.Loaded)?.Handle ?? 0 };
            sceneUnloaded?.Invoke(scene);
        }

        internal static void Advance()
        {
            AsyncOperation[] due = pending.ToArray();
            pending.Clear();
            foreach (AsyncOperation op in due) op.Complete();
        }
    }
}
