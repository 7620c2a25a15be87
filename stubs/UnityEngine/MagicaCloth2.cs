// Stand-in for the Unity engine (MagicaCloth2): a plain replacement written for the Birdheim example and tests.
namespace MagicaCloth2
{
    public static class MagicaManager { }
}
