// Stand-in for the game's UIGroupHandler: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
}
