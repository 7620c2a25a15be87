// Stand-in for the game's ReflectionUpdate: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ReflectionUpdate : MonoBehaviour
{
}
