// Stand-in for the game's StatusEffect: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
}
