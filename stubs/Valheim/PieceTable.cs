// Stand-in for the game's PieceTable: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class PieceTable : MonoBehaviour
{
}
