// Stand-in for the game's PlayerController: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
}
