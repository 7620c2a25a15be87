// Stand-in for the game's ZNetPeer: a plain replacement written for the Birdheim example and tests.
public class ZNetPeer
{
}
