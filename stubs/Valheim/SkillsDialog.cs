// Stand-in for the game's SkillsDialog: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
}
