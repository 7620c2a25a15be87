// Stand-in for the Unity engine (UnityEngine.Events): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine.Events
{
    public class UnityEvent { }
    public delegate void UnityAction();
}
