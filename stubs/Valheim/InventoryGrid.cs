// Stand-in for the game's InventoryGrid: a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    // One slot of the grid, made from the element prefab.
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public Image m_equiped;
        public UITooltip m_tooltip;

        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 64f;
    public RectTransform m_gridRoot;
    public UIGroupHandler m_uiGroup;
    public Inventory m_inventory;
    public readonly List<Element> m_elements = new List<Element>();
    public int m_width;
    public int m_height;

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;

    public Inventory GetInventory() => m_inventory;

    // Shows the inventory: one element per slot, each with the icon, amount and equipped mark of what lies there.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory != null ? inventory.GetWidth() : 0;
        int height = inventory != null ? inventory.GetHeight() : 0;
        if (width != m_width || height != m_height || m_elements.Count != width * height) Rebuild(width, height);
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            bool shown = item != null && item != dragItem;
            if (element.m_icon != null)
            {
                element.m_icon.enabled = shown;
                element.m_icon.sprite = shown ? item.GetIcon() : null;
            }
            if (element.m_amount != null)
                element.m_amount.text = shown && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            if (element.m_equiped != null) element.m_equiped.enabled = shown && item.m_equipped;
            if (element.m_tooltip != null)
                element.m_tooltip.Set(shown ? item.m_shared.m_name : "", shown ? item.m_shared.m_name : "");
        }
    }

    // The item moves from the other inventory (or from its own place) to the slot; a different item in the slot goes the other way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (fromInventory == m_inventory && at == null && amount >= item.m_stack)
        {
            item.m_gridPos = pos;
            return true;
        }
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || amount < item.m_stack))
        {
            if (amount < item.m_stack) return false;
            Vector2i back = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(at);
            bool done = m_inventory.AddItem(item, item.m_stack, pos.x, pos.y, false);
            fromInventory.AddItem(at, at.m_stack, back.x, back.y, false);
            return done;
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y, false)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void ResetView()
    {
        if (m_gridRoot != null) m_gridRoot.anchoredPosition = Vector2.zero;
    }

    public void OnLeftClick(Element element, Modifier mod)
    {
        if (m_inventory == null) return;
        // A plain click with Ctrl held moves the stack across, with Shift held splits it.
        if (mod == Modifier.Select && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) mod = Modifier.Move;
        else if (mod == Modifier.Select && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) mod = Modifier.Split;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, mod);
    }

    public void OnRightClick(Element element)
    {
        if (m_inventory == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
    }

    void Rebuild(int width, int height)
    {
        foreach (Element old in m_elements) Destroy(old.m_go);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        if (m_elementPrefab == null || m_gridRoot == null) return;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                go.SetActive(true);
                go.name = "Element " + x + "," + y;
                RectTransform rect = (RectTransform)go.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                Element element = new Element
                {
                    m_pos = new Vector2i(x, y),
                    m_go = go,
                    m_icon = go.transform.Find("icon")?.GetComponent<Image>(),
                    m_amount = go.transform.Find("amount")?.GetComponent<TMP_Text>(),
                    m_equiped = go.transform.Find("equiped")?.GetComponent<Image>(),
                    m_tooltip = go.GetComponent<UITooltip>()
                };
                Button button = go.GetComponent<Button>();
                if (button != null) button.onClick.AddListener(() => OnLeftClick(element, Modifier.Select));
                m_elements.Add(element);
            }
        }
    }
}
