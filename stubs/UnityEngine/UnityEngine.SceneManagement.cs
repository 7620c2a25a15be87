// Stand-in for the Unity engine (UnityEngine.SceneManagement): a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>One scene, always loaded: every object lives in it.</summary>
    public struct Scene
    {
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (GameObject go in Engine.GameObjects()) if (go.transform.parent == null) l.Add(go);
            return l.ToArray();
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
