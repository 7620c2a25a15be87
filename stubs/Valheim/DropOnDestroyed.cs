// Stand-in for the game's DropOnDestroyed: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    // What the table gives is dropped where the thing stood.
    public void OnDestroyed()
    {
        foreach (GameObject prefab in m_dropWhenDestroyed.GetDropList())
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.DropItem(item, 1, transform.position + Vector3.up * m_spawnYOffset + Random.insideUnitSphere * 0.5f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }
    }
}
