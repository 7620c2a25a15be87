// Stand-in for the game's ZSFX: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
}
