// Stand-in for UnityEngine.SceneManagement: one active scene plus the DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.Info(m_Handle).Name;
        public int buildIndex => SceneManager.Info(m_Handle).BuildIndex;
        /// <summary>
        /// Only handle 0 is invalid here, so a scene that Load has unloaded still reports valid,
        /// unlike Unity.
        /// </summary>
        public bool IsValid() => m_Handle != 0;

        /// <summary>
        /// Gives an empty array for an invalid or unloaded scene, where Unity throws an
        /// ArgumentException.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Object.Registry.OfType<GameObject>()
                .Where(g => !g.m_Destroyed && g.transform.parent == null && g.m_Scene == h).ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal readonly struct SceneInfo
        {
            internal readonly string Name;
            internal readonly int BuildIndex;
            internal SceneInfo(string name, int buildIndex) { Name = name; BuildIndex = buildIndex; }
        }

        private static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>
        {
            [DontDestroyOnLoadHandle] = new SceneInfo("DontDestroyOnLoad", -1),
            [1] = new SceneInfo("Main", 0),
        };
        // Build indices of the scene names seen so far, for LoadScene by name or index.
        private static readonly Dictionary<string, int> known = new Dictionary<string, int> { ["Main"] = 0 };
        private static int active = 1;
        private static int lastHandle = 1;

        // Field-like events: ModSwitch reads and edits their compiler-made backing fields by name.
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneInfo Info(int handle) => scenes.TryGetValue(handle, out var info) ? info : new SceneInfo(null, -1);

        public static Scene GetActiveScene() => new Scene(active);

        // Loads at once (Unity waits for the next frame); the caller builds the scene's objects itself.
        public static void LoadScene(string sceneName) => Load(sceneName, known.TryGetValue(sceneName, out int i) ? i : 0);
        /// <summary>
        /// Unknown names and indices still load here (an unknown name as index 0), while Unity logs
        /// an error and loads nothing for scenes missing from the build settings.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex)
            => Load(known.FirstOrDefault(p => p.Value == sceneBuildIndex).Key ?? "Scene" + sceneBuildIndex, sceneBuildIndex);

        // Unloads the active scene's objects, makes a fresh active scene and tells the listeners.
        internal static Scene Load(string name, int buildIndex)
        {
            Scene old = GetActiveScene();
            foreach (var root in old.GetRootGameObjects()) Object.DestroyImmediate(root);
            Engine.FlushDestroyed();
            scenes.Remove(active);
            sceneUnloaded?.Invoke(old);
            active = ++lastHandle;
            scenes[active] = new SceneInfo(name, buildIndex);
            known[name] = buildIndex;
            Scene now = GetActiveScene();
            activeSceneChanged?.Invoke(old, now);
            sceneLoaded?.Invoke(now, LoadSceneMode.Single);
            return now;
        }

    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.SceneManagement;

}
