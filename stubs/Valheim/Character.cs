// Stand-in for the game's Character: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Character : MonoBehaviour
{
}
