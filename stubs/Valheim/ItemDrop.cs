// Stand-in for the game's ItemDrop: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
}
