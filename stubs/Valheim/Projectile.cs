// Stand-in for the game's Projectile: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Projectile : MonoBehaviour
{
}
