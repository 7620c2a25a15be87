// Stand-in for the game's ClutterSystem: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
}
