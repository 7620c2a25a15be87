// Stand-in for the game's Raven: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Raven : MonoBehaviour, Hoverable, Interactable
{
}
