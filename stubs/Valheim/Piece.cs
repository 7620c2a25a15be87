// Stand-in for the game's Piece: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Piece : MonoBehaviour
{
}
