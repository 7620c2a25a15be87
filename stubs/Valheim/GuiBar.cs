// Stand-in for the game's GuiBar: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class GuiBar : MonoBehaviour
{
}
