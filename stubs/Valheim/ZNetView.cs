// Stand-in for the game's ZNetView: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
}
