// Stand-in for the game's TextInput: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class TextInput : MonoBehaviour
{
}
