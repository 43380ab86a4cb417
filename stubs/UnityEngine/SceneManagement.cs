// Stand-in for the engine's scene management: one scene, reloaded by destroying every object
// not kept with DontDestroyOnLoad and then raising sceneLoaded.
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.Events
{
    /// <summary>A callback with two arguments.</summary>
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A scene; there is only the one.</summary>
    public struct Scene
    {
        /// <summary>Index in the build list (always 0).</summary>
        public int buildIndex => 0;
        /// <summary>The scene's name.</summary>
        public string name => "Main";
    }

    /// <summary>Loads scenes.</summary>
    public static class SceneManager
    {
        /// <summary>Raised after a scene has loaded.</summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The loaded scene.</summary>
        public static Scene GetActiveScene() => new Scene();

        /// <summary>Reloads the scene at the end of this frame.</summary>
        public static void LoadScene(int sceneBuildIndex) => Engine.SceneLoadPending = true;

        // Destroys every root not kept with DontDestroyOnLoad (running OnDestroy), then tells listeners.
        internal static void Reload()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.Destroyed && go.transform.parent is null && !go.KeepOnLoad) Engine.DestroyNow(go);
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
