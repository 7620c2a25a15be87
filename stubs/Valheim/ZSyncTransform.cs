// Stand-in for the game's ZSyncTransform: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
}
