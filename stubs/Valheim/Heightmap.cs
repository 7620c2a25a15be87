// Stand-in for the game's Heightmap: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
}
