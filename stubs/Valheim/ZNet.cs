// Stand-in for the game's ZNet: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ZNet : MonoBehaviour
{
}
