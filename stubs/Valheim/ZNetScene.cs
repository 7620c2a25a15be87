// Stand-in for the game's ZNetScene: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
}
