// Stand-in for the game's GuidePoint: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class GuidePoint : MonoBehaviour
{
}
