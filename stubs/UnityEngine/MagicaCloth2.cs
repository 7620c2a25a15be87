// Stand-in for the Unity engine (MagicaCloth2, the cloth add-on the game ships): a plain replacement written for the Birdheim example and tests.
namespace MagicaCloth2
{
    /// <summary>The cloth system's frame hooks: beforeLateUpdateDelegate runs once a frame before LateUpdate; no cloth is simulated.</summary>
    public static class MagicaManager
    {
        public delegate void UpdateMethod();
        public static UpdateMethod beforeLateUpdateDelegate;
    }
}
