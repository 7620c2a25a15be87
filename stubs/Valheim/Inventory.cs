// Stand-in for the game's Inventory: a plain replacement written for the Birdheim example and tests.
public class Inventory
{
}
