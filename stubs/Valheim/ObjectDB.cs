// Stand-in for the game's ObjectDB: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
}
