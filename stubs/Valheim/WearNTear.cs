// Stand-in for the game's WearNTear: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
}
