// Stand-in for the game's RandomFlyingBird: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour
{
}
