// Stand-in for the game's Destructible: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Destructible : MonoBehaviour
{
}
