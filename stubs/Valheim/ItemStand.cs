// Stand-in for the game's ItemStand: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
}
