// Stand-in for the game's Terminal: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Terminal : MonoBehaviour
{
}
