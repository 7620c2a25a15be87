// Stand-in for the game's SpawnSystem: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
}
