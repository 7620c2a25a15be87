// Stand-in for the game's GameCamera: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
}
