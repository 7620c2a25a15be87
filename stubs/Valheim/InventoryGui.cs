// Stand-in for the game's InventoryGui: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
}
