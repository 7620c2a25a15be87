// Stand-in for the game's LootSpawner: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class LootSpawner : MonoBehaviour
{
    // Whether a living monster is within the range of the point.
    public static bool IsMonsterInRange(Vector3 point, float range)
    {
        foreach (Character character in Character.GetAllCharacters())
            if (character != null && !character.IsPlayer() && !character.IsDead() && character.GetBaseAI() is MonsterAI
                && Vector3.Distance(character.transform.position, point) < range) return true;
        return false;
    }
}
