// Stand-in for the game's Piece: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The first level takes the amount, each upgrade the amount per level.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;

    // Gives back the recoverable materials where the piece stood.
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            for (int left = requirement.m_amount; left > 0; left -= item.m_shared.m_maxStackSize)
                ItemDrop.DropItem(item, Mathf.Min(left, item.m_shared.m_maxStackSize), transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}
