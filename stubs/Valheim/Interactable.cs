// Stand-in for the game's Interactable: a plain replacement written for the Birdheim example and tests.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
