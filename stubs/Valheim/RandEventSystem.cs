// Stand-in for the game's RandEventSystem: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
}
