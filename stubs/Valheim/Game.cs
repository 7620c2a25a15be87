// Stand-in for the game's Game: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Game : MonoBehaviour
{
}
