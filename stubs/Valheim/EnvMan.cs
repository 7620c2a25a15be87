// Stand-in for the game's EnvMan: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
}
