// Stand-in for the game's Floating: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Floating : MonoBehaviour
{
}
