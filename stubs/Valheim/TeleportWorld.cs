// Stand-in for the game's TeleportWorld: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
}
