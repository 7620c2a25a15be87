// Stand-in for the game's ZoneSystem: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
}
