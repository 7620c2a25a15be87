// Stand-in for the game's TextReceiver: a plain replacement written for the Birdheim example and tests.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
