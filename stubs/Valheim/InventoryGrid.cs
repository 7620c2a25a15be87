// Stand-in for the game's InventoryGrid: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
}
