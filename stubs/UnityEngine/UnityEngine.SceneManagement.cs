// Stand-in for the Unity engine (UnityEngine.SceneManagement): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
