// Stand-in for the game's Hoverable: a plain replacement written for the Birdheim example and tests.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
