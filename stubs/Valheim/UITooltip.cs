// Stand-in for the game's UITooltip: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
}
