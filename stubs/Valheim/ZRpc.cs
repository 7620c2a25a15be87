// Stand-in for the game's ZRpc: a plain replacement written for the Birdheim example and tests.
public class ZRpc
{
}
