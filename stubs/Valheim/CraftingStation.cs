// Stand-in for the game's CraftingStation: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
}
