// Stand-in for the game's InventoryGui: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stands in for the game's inventory screen, wiring it up entirely in code through Build when the
/// object has no "root" child. Visibility is nothing but the animator's "visible" flag, which Show,
/// Hide, Update and IsVisible all read or set. Grid clicks flow through OnSelectedItem and
/// OnDropOutside into one shared held-stack state (m_dragItem, m_dragInventory, m_dragAmount),
/// which SetupDragItem replaces. The recipe list is torn down and rebuilt by UpdateCraftingPanel,
/// and DoCrafting works on m_craftRecipe and m_craftUpgradeItem, which OnCraftPressed sets only for
/// the length of the call.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    // A row of the recipe list: the recipe, the item it upgrades (null when it crafts a new one) and the row's object.
    public class RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public GameObject InterfaceElement;
        public bool CanCraft;
    }

    public static InventoryGui instance;

    public Animator m_animator;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public int m_activeGroup = 1;
    public SkillsDialog m_skillsDialog;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public EffectList m_moveItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public float m_autoCloseDistance = 4f;

    public Container m_currentContainer;
    public bool m_firstContainerUpdate = true;
    public float m_containerHoldTime;
    public int m_containerHoldState;
    public bool m_waitForContainerStack;

    // The stack held by the pointer, the inventory it came from and how much of it.
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public bool IsSplitDropping;

    public GameObject m_recipeElementPrefab;
    public RectTransform m_recipeListRoot;
    public readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_inCraftTab = true;
    public RecipeDataPair m_selectedRecipe;
    public TMP_Text m_recipeDecription;

    public void Awake()
    {
        instance = this;
        // The screen's object tree is built here in code, whereas the game loads its inventory
        // screen from a prefab.
        if (transform.Find("root") == null) Build();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_animator.GetBool("visible");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        m_firstContainerUpdate = true;
        SetActiveGroup(activeGroup, false);
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_animator.GetBool("visible")) return;
        m_animator.SetBool("visible", false);
        CloseContainer();
        SetupDragItem(null, null, 1);
        OnSplitCancel();
        UITooltip.HideTooltip();
        m_skillsDialog.gameObject.SetActive(false);
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The inventory button opens and closes the screen, escape closes it.
        if (ZInput.GetButtonDown("Inventory"))
        {
            if (m_animator.GetBool("visible")) Hide();
            else Show(null);
        }
        else if (ZInput.GetButtonDown("Escape")) Hide();
        if (!m_animator.GetBool("visible")) return;
        if (player.IsDead())
        {
            Hide();
            return;
        }
        // A click on nothing (not on a pane) while holding a stack lets it go outside the panes.
        if (m_dragGo != null && Input.GetKeyDown(KeyCode.Mouse0)) OnDropOutside();
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
    }

    // The open chest's pane: shown while the chest is open, closed when the player walks away from it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!m_animator.GetBool("visible")) return;
        if (m_currentContainer == null)
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        m_currentContainer.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        if (m_firstContainerUpdate)
        {
            m_containerGrid.ResetView();
            m_firstContainerUpdate = false;
            m_containerHoldTime = 0f;
            m_containerHoldState = 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            if (m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public void SetActiveGroup(int index, bool playSound)
    {
        if (m_uiGroups.Length == 0) return;
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++)
            if (m_uiGroups[i] != null) m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    // A click on a slot: a held stack is put down there; otherwise the item is picked up, split, moved across or dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) m_moveItemEffects.Create(transform.position, Quaternion.identity);
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        Inventory inventory = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                Inventory other = inventory == player.GetInventory()
                    ? (m_currentContainer != null ? m_currentContainer.GetInventory() : null)
                    : player.GetInventory();
                if (other == null) return;
                ItemDrop.ItemData copy = item.Clone();
                if (other.AddItem(copy))
                {
                    inventory.RemoveItem(item);
                    m_moveItemEffects.Create(transform.position, Quaternion.identity);
                }
                break;
            case InventoryGrid.Modifier.Drop:
                inventory.RemoveItem(item);
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                break;
            // Split picks up half the stack at once, rounded down, so a stack of 7 gives 3; the
            // game opens a split panel with a slider to choose the amount instead.
            case InventoryGrid.Modifier.Split:
                if (item.m_stack <= 1) goto default;
                m_splitItem = item;
                m_splitInventory = inventory;
                SetupDragItem(item, inventory, item.m_stack / 2);
                break;
            default:
                SetupDragItem(item, inventory, item.m_stack);
                break;
        }
    }

    // A right click uses the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || grid.GetInventory() != player.GetInventory()) return;
        player.UseItem(grid.GetInventory(), item, true);
    }

    // A held stack let go outside every pane falls to the ground before the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragGo == null || player == null) return;
        ItemDrop.ItemData item = m_dragItem;
        Inventory inventory = m_dragInventory;
        int amount = m_dragAmount;
        SetupDragItem(null, null, 1);
        if (inventory == null || !inventory.ContainsItem(item)) return;
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(item, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        IsSplitDropping = false;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null || m_playerGrid.m_elementPrefab == null) return;
        m_dragGo = Instantiate(m_playerGrid.m_elementPrefab, transform, false);
        m_dragGo.name = "drag_item";
        m_dragGo.SetActive(true);
        Image icon = m_dragGo.transform.Find("icon")?.GetComponent<Image>();
        if (icon != null) icon.sprite = item.GetIcon();
    }

    public void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
    }

    // Whether the held stack may be put onto the item in a slot: only onto the same kind of item.
    public bool CanDropDragOntoItem(ItemDrop.ItemData item)
    {
        return m_dragItem == null || item == null || item.m_shared.m_name == m_dragItem.m_shared.m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            if (player.GetInventory().AddItem(item.Clone())) from.RemoveItem(item);
    }

    // Everything in the bag that the chest already holds some of goes into the chest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        Inventory to = m_currentContainer.GetInventory();
        Inventory bag = player.GetInventory();
        HashSet<string> held = new HashSet<string>();
        foreach (ItemDrop.ItemData item in to.GetAllItems()) held.Add(item.m_shared.m_name);
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bag.GetAllItems()))
            if (!item.m_equipped && held.Contains(item.m_shared.m_name) && to.AddItem(item.Clone())) bag.RemoveItem(item);
    }

    public bool InCraftTab() => m_inCraftTab;

    // The recipe list: every enabled recipe of the station at hand (or of none) in the craft tab, every upgradable item of the bag in the upgrade tab.
    public void UpdateCraftingPanel(bool focusView = false)
    {
        List<Recipe> recipes = new List<Recipe>();
        CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        // Every enabled recipe whose station matches by name is listed, with no check of whether
        // the player knows the recipe, unlike the game, which lists only known recipes.
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_enabled && recipe.m_item != null
                    && (recipe.m_craftingStation == null ? true : station != null && station.m_name == recipe.m_craftingStation.m_name)) recipes.Add(recipe);
        Recipe selected = m_selectedRecipe?.Recipe;
        ItemDrop.ItemData selectedItem = m_selectedRecipe?.ItemData;
        UpdateRecipeList(recipes);
        m_selectedRecipe = m_availableRecipes.Find(r => r.Recipe == selected && r.ItemData == selectedItem);
        UpdateRecipe();
    }

    public void OnTabCraftPressed() { m_inCraftTab = true; m_selectedRecipe = null; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_inCraftTab = false; m_selectedRecipe = null; UpdateCraftingPanel(); }

    public void OnSelectedRecipe(GameObject button)
    {
        m_selectedRecipe = m_availableRecipes.Find(r => r.InterfaceElement == button);
        UpdateRecipe();
    }

    // The chosen recipe's item as its tooltip tells it at the level it would have, and what it costs.
    public void UpdateRecipe()
    {
        if (m_recipeDecription == null) return;
        if (m_selectedRecipe == null) { m_recipeDecription.text = ""; return; }
        Recipe recipe = m_selectedRecipe.Recipe;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData ?? recipe.m_item.m_itemData;
        string text = ItemDrop.ItemData.GetTooltip(item, quality, true, item.m_worldLevel);
        foreach (Piece.Requirement need in recipe.m_resources)
            if (need.m_resItem != null && need.GetAmount(quality) > 0)
                text += "\n" + need.m_resItem.m_itemData.m_shared.m_name + " " + need.GetAmount(quality);
        m_recipeDecription.text = Localization.instance.Localize(text);
    }

    // The craft button crafts (or upgrades) the chosen recipe at once.
    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null || Player.m_localPlayer == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair old in m_availableRecipes) Destroy(old.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
                continue;
            }
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, items);
            foreach (ItemDrop.ItemData item in items)
                if (item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1, 1));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
        element.SetActive(true);
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        if (item != null) name += " +" + (item.m_quality + 1);
        element.transform.Find("name").GetComponent<TMP_Text>().text = name;
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = item, InterfaceElement = element, CanCraft = canCraft });
    }

    // Crafts the chosen recipe, or upgrades the chosen item by one level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        int level = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null && level > m_craftUpgradeItem.m_shared.m_maxQuality) return;
        if (!player.NoCostCheat() && !player.HaveRequirements(recipe, false, level, 1)) return;
        if (m_craftUpgradeItem != null)
            m_craftUpgradeItem.m_quality = level;
        else
        {
            // The crafted item is a plain clone of the prefab's data, so its crafter name and id
            // are not set to the crafting player as the game does.
            ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
            made.m_stack = recipe.m_amount;
            if (!player.GetInventory().AddItem(made)) return;
        }
        if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, level);
        m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        UpdateCraftingPanel(false);
    }

    public void OnOpenSkills()
    {
        Player player = Player.m_localPlayer;
        if (player != null) m_skillsDialog.Setup(player);
    }

    // root: Player (the bag's grid, Weight/weight_icon), Container (the chest's grid, name, take all, stack all),
    // Info (Darken, selected_frame, Bkg, TitlePanel/charactername, Texts/Background, Skills), Crafting (the recipe list).
    void Build()
    {
        m_animator = gameObject.AddComponent<Animator>();
        RectTransform root = Child("root", transform, Vector2.zero, new Vector2(1920f, 1080f));
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);

        GameObject prefabs = Child("prefabs", transform, Vector2.zero, Vector2.zero).gameObject;
        prefabs.SetActive(false);
        GameObject tooltip = Child("InventoryTooltip", prefabs.transform, Vector2.zero, new Vector2(300f, 120f)).gameObject;
        tooltip.AddComponent<Image>();
        Text("Topic", tooltip.transform, new Vector2(0f, 0f), new Vector2(300f, 30f));
        Text("Text", tooltip.transform, new Vector2(0f, -30f), new Vector2(300f, 90f));

        GameObject element = Child("InventoryElement", prefabs.transform, Vector2.zero, new Vector2(64f, 64f)).gameObject;
        element.AddComponent<Image>();
        element.AddComponent<Button>();
        element.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        Child("icon", element.transform, Vector2.zero, new Vector2(56f, 56f)).gameObject.AddComponent<Image>();
        Text("amount", element.transform, new Vector2(0f, -44f), new Vector2(64f, 20f));
        Child("equiped", element.transform, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>().enabled = false;

        m_recipeElementPrefab = Child("RecipeElement", prefabs.transform, Vector2.zero, new Vector2(300f, 32f)).gameObject;
        m_recipeElementPrefab.AddComponent<Image>();
        m_recipeElementPrefab.AddComponent<Button>();
        Text("name", m_recipeElementPrefab.transform, Vector2.zero, new Vector2(300f, 32f));

        RectTransform playerPane = Child("Player", root, new Vector2(560f, -560f), new Vector2(560f, 300f));
        m_playerGrid = Grid("PlayerGrid", playerPane, element);
        RectTransform weight = Child("Weight", playerPane, new Vector2(560f, 0f), new Vector2(60f, 80f));
        Child("weight_icon", weight, Vector2.zero, new Vector2(30f, 30f)).gameObject.AddComponent<Image>();
        Text("weight_text", weight, new Vector2(0f, -40f), new Vector2(60f, 30f));

        m_container = Child("Container", root, new Vector2(560f, -180f), new Vector2(560f, 340f));
        m_containerName = Text("container_name", m_container, Vector2.zero, new Vector2(560f, 30f));
        m_containerGrid = Grid("ContainerGrid", m_container, element);
        m_takeAllButton = Child("TakeAll", m_container, new Vector2(0f, -300f), new Vector2(140f, 36f)).gameObject.AddComponent<Button>();
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton = Child("StackAll", m_container, new Vector2(150f, -300f), new Vector2(140f, 36f)).gameObject.AddComponent<Button>();
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_container.gameObject.SetActive(false);

        RectTransform info = Child("Info", root, new Vector2(40f, -560f), new Vector2(500f, 300f));
        Child("Darken", info, Vector2.zero, new Vector2(500f, 300f)).gameObject.AddComponent<Image>();
        RectTransform frame = Child("selected_frame", info, Vector2.zero, new Vector2(500f, 300f));
        Child("frame", frame, Vector2.zero, new Vector2(500f, 300f)).gameObject.AddComponent<Image>();
        frame.gameObject.SetActive(false);
        Child("Bkg", info, Vector2.zero, new Vector2(500f, 300f)).gameObject.AddComponent<Image>();
        Text("charactername", Child("TitlePanel", info, Vector2.zero, new Vector2(500f, 40f)), Vector2.zero, new Vector2(500f, 40f));
        Child("Background", Child("Texts", info, new Vector2(0f, -40f), new Vector2(500f, 260f)), Vector2.zero, new Vector2(92f, 92f)).gameObject.AddComponent<Image>();
        Button skills = Child("SkillsButton", info, new Vector2(400f, -260f), new Vector2(100f, 36f)).gameObject.AddComponent<Button>();
        skills.onClick.AddListener(OnOpenSkills);

        RectTransform skillsPane = Child("Skills", root, new Vector2(600f, -100f), new Vector2(600f, 700f));
        m_skillsDialog = skillsPane.gameObject.AddComponent<SkillsDialog>();
        m_skillsDialog.m_listRoot = Child("List", skillsPane, Vector2.zero, new Vector2(600f, 700f));
        GameObject skillElement = Child("SkillElement", prefabs.transform, Vector2.zero, new Vector2(600f, 32f)).gameObject;
        skillElement.AddComponent<Image>();
        Text("name", skillElement.transform, Vector2.zero, new Vector2(400f, 32f));
        Text("level", skillElement.transform, new Vector2(400f, 0f), new Vector2(100f, 32f));
        Child("tooltip", skillElement.transform, Vector2.zero, new Vector2(600f, 32f)).gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_skillsDialog.m_elementPrefab = skillElement;
        skillsPane.gameObject.SetActive(false);

        RectTransform crafting = Child("Crafting", root, new Vector2(40f, -100f), new Vector2(500f, 440f));
        m_recipeListRoot = Child("RecipeList", crafting, Vector2.zero, new Vector2(500f, 440f));
        foreach (var (tab, label, press) in new (string, string, UnityEngine.Events.UnityAction)[] { ("TabCraft", "Craft", OnTabCraftPressed), ("TabUpgrade", "Upgrade", OnTabUpgradePressed), ("CraftButton", "Craft", OnCraftPressed) })
        {
            RectTransform button = Child(tab, crafting, new Vector2(tab == "TabCraft" ? 0f : tab == "TabUpgrade" ? 120f : 380f, 40f), new Vector2(110f, 36f));
            button.gameObject.AddComponent<Image>();
            button.gameObject.AddComponent<Button>().onClick.AddListener(press);
            Text("label", button, Vector2.zero, new Vector2(110f, 36f)).text = label;
        }
        m_recipeDecription = Text("RecipeDescription", crafting, new Vector2(260f, -40f), new Vector2(240f, 400f));
        UIGroupHandler craftingGroup = crafting.gameObject.AddComponent<UIGroupHandler>();

        m_uiGroups = new[] { m_containerGrid.m_uiGroup, m_playerGrid.m_uiGroup, craftingGroup };
        SetActiveGroup(1, false);
        m_animator.SetBool("visible", false);
    }

    InventoryGrid Grid(string name, RectTransform parent, GameObject element)
    {
        RectTransform rect = Child(name, parent, new Vector2(0f, -40f), new Vector2(512f, 256f));
        InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = element;
        grid.m_elementSpace = 64f;
        grid.m_gridRoot = Child("Root", rect, Vector2.zero, new Vector2(512f, 256f));
        grid.m_uiGroup = rect.gameObject.AddComponent<UIGroupHandler>();
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        grid.CanDropDragOntoItem = CanDropDragOntoItem;
        return grid;
    }

    // A child anchored and pivoted at its parent's top left, placed at pos.
    static RectTransform Child(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        return rect;
    }

    static TMP_Text Text(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        TMP_Text text = Child(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = "";
        return text;
    }
}
