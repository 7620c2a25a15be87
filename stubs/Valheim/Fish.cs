// Stand-in for the game's Fish: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Fish : MonoBehaviour, Hoverable, Interactable
{
}
