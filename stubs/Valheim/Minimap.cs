// Stand-in for the game's Minimap: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Minimap : MonoBehaviour
{
}
