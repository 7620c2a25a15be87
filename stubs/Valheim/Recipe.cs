// Stand-in for the game's Recipe: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Recipe : ScriptableObject
{
}
