// Stand-in for the game's CharacterAnimEvent: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
