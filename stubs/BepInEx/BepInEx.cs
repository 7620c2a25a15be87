// Stand-in for the BepInEx loader: a plain replacement written for the Birdheim example and tests.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}
