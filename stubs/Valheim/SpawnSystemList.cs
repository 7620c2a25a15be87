// Stand-in for the game's SpawnSystemList: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
}
