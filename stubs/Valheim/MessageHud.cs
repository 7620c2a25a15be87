// Stand-in for the game's MessageHud: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
}
