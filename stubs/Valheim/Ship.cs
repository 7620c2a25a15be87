// Stand-in for the game's Ship: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
