// Stand-in for the Unity engine (UnityEngine.Audio): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
