// Stand-in for the game's ZRoutedRpc: a plain replacement written for the Birdheim example and tests.
public class ZRoutedRpc
{
}
