// Stand-in for the game's Hud: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Hud : MonoBehaviour
{
}
