// Stand-in for the game's Container: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
}
