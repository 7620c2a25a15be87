// Stand-in for the game's Interactable: a plain replacement written for the Birdheim example and tests.
public interface Interactable
{
}
