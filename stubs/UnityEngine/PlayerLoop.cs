// Stand-in for the Unity engine: the player loop that calls the MonoBehaviour messages at a fixed
// step, the loop's Time, Debug (to the console), Application and Resources. PlayerLoop is the host's
// handle: the start and the tests advance it; nothing in the game calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<(Object target, float at)> doomed = new();
        static double fixedTime;

        /// <summary>Raised after the Update calls, before LateUpdate: where awaited continuations resume.</summary>
        public static event Action Updated;

        internal static void Register(MonoBehaviour behaviour)
        {
            int index = behaviours.BinarySearch(behaviour, Comparer<MonoBehaviour>.Create((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.sequence.CompareTo(b.sequence)));
            behaviours.Insert(index < 0 ? ~index : index, behaviour);
        }
        internal static void Unregister(MonoBehaviour behaviour) => behaviours.Remove(behaviour);
        internal static void QueueDestroy(Object target, float at) => doomed.Add((target, at));

        /// <summary>Clears every scene, object and clock and opens one empty active scene of that name.</summary>
        public static void Reset(string sceneName)
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go && !go.transform.parent) go.DestroyNow();
            GameObject.All.Clear();
            behaviours.Clear();
            doomed.Clear();
            Updated = null;
            Time.Set(0, 0);
            Random.InitState(0);
            Time.frameCount = 0;
            fixedTime = 0;
            SceneManager.Reset(sceneName);
        }

        /// <summary>Creates an object outside every scene, as a prefab asset is: it receives no messages until instantiated.</summary>
        public static GameObject Prefab(string name, params Type[] components) => new GameObject(name, default(Scene), components);

        /// <summary>Runs the loop for that many seconds of game time, one fixed step a frame.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Step(Time.fixedDeltaTime);
        }

        /// <summary>One frame: Start, FixedUpdate and physics for each fixed step due, Update, the navigation agents' steps, LateUpdate, OnGUI, then destruction.</summary>
        public static void Step(float deltaTime)
        {
            double frameTime = Time.timeAsDouble + deltaTime;
            Time.frameCount++;
            while (fixedTime + Time.fixedDeltaTime <= frameTime + 1e-6)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.Set(fixedTime, Time.fixedDeltaTime);
                StartPending();
                Call("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.Set(frameTime, deltaTime);
            StartPending();
            Call("Update");
            Updated?.Invoke();
            AI.NavMeshAgent.Advance(deltaTime);
            Call("LateUpdate");
            TMPro.TMP_Text.Draw();
            Call("OnGUI");
            DestroyDue();
            SceneManager.Advance();
        }

        static bool Runs(MonoBehaviour b) => b && b.behaviourEnabled && b.onEnabledCalled && b.gameObject.activeInHierarchy;

        static void StartPending()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && Runs(b)) { b.started = true; b.Send("Start"); }
        }

        static void Call(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && Runs(b)) b.Send(message);
        }

        static void DestroyDue()
        {
            for (int i = 0; i < doomed.Count; i++)
            {
                if (doomed[i].at > Time.time + 1e-6f) continue;
                Object target = doomed[i].target;
                doomed.RemoveAt(i--);
                if (target) target.DestroyNow();
            }
        }
    }

    public static class Time
    {
        static double now;
        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float unscaledTime => (float)now;
        public static float realtimeSinceStartup => (float)now;
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        public static int frameCount { get; internal set; }
        internal static void Set(double time, float delta) { now = time; deltaTime = delta; }
    }

    public static class Debug
    {
        /// <summary>Raised for every line logged, after it is written to the console.</summary>
        public static event Action<string> Logged;
        static void Write(string line)
        {
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        public static void LogError(object message) => Write("Error: " + message);
        public static void LogError(object message, Object context) => Write("Error: " + message);
        public static void LogException(Exception exception, Object context) => Write("Exception: " + exception);
    }

    public static class Application
    {
        public static bool isFocused => true;
    }

    /// <summary>Assets shipped in a Resources folder, copied beside the program: each loads as a blank asset of its name.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", System.IO.Path.GetDirectoryName(path) ?? "");
            if (!System.IO.Directory.Exists(folder) || System.IO.Directory.GetFiles(folder, System.IO.Path.GetFileName(path) + ".*").Length == 0) return null;
            var asset = (T)Cloner.NewInstance(typeof(T));
            asset.name = System.IO.Path.GetFileName(path);
            return asset;
        }
    }
}
