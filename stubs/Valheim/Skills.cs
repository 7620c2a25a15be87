// Stand-in for the game's Skills: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Skills : MonoBehaviour
{
}
