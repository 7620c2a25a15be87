// Stand-in for the game's BinarySearchDictionary: a plain replacement written for the Birdheim example and tests.
public class BinarySearchDictionary<TKey, TValue>
{
}
