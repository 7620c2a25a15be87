// Stand-in for the Unity engine (UnityEngine.Rendering): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { }
}
