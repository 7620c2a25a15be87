// Stand-in for the game's EnemyHud: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
}
