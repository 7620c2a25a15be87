// Stand-in for the game's BaseAI: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
}
