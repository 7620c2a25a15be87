// Stand-in for the game's Pickable: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
}
