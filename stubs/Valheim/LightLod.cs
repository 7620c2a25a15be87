// Stand-in for the game's LightLod: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class LightLod : MonoBehaviour
{
}
