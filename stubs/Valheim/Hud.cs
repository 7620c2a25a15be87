// Stand-in for the game's Hud: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    // hudroot, with staminapanel/Stamina (stamina_slow, stamina_fast, StaminaText), the crosshair and the hover text.
    public GameObject m_rootObject;
    public Image m_crosshair;
    public TMP_Text m_hoverName;
    public GuiBar m_staminaFast;
    public GuiBar m_staminaSlow;
    public TMP_Text m_staminaText;
    public bool m_userHidden;
    // The build hud (the chosen piece and its cost) and the build menu (one button per piece the player can make).
    public GameObject m_buildHud;
    public TMP_Text m_buildSelection;
    public GameObject m_pieceSelectionWindow;

    public void Awake()
    {
        instance = this;
        // When the scene has no hudroot child, this stub builds a minimal hud in code. The game's
        // hud comes ready made from its prefab instead.
        if (transform.Find("hudroot") == null) Build();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsVisible() => !m_userHidden && m_rootObject != null && m_rootObject.activeSelf;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player);
        if (player != null) UpdateBuild(player);
    }

    public bool IsPieceSelectionVisible() => m_pieceSelectionWindow != null && m_pieceSelectionWindow.activeSelf;

    // With a build tool in hand: the build button opens or closes the piece list; the chosen piece and its cost are shown.
    public void UpdateBuild(Player player)
    {
        bool placing = player.InPlaceMode() && player.m_buildPieces != null;
        if (!placing) m_pieceSelectionWindow.SetActive(false);
        else if (ZInput.GetButtonDown("BuildMenu") && !InventoryGui.IsVisible())
        {
            if (!m_pieceSelectionWindow.activeSelf) FillPieceList(player);
            m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
        }
        m_buildHud.SetActive(placing);
        Piece piece = player.GetSelectedPiece();
        if (!placing || piece == null) { m_buildSelection.text = ""; return; }
        var text = new System.Text.StringBuilder(Localization.instance.Localize(piece.m_name));
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem != null)
                text.Append(" | ").Append(Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name)).Append(' ')
                    .Append(player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name)).Append('/').Append(requirement.m_amount);
        m_buildSelection.text = text.ToString();
    }

    void FillPieceList(Player player)
    {
        foreach (Transform old in m_pieceSelectionWindow.transform) Destroy(old.gameObject);
        player.UpdateAvailablePiecesList();
        foreach (Piece piece in player.m_buildPieces.m_availablePieces)
        {
            RectTransform element = Child(piece.gameObject.name, m_pieceSelectionWindow.transform, new Vector2(64f, 64f));
            element.gameObject.AddComponent<Image>().sprite = piece.m_icon;
            Piece chosen = piece;
            element.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                player.SetSelectedPiece(chosen);
                m_pieceSelectionWindow.SetActive(false);
            });
            Child("name", element, new Vector2(64f, 20f)).gameObject.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(piece.m_name);
        }
    }

    // The crosshair names what the player is hovering.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
        m_crosshair.color = hoverable != null ? Color.white : new Color(1f, 1f, 1f, 0.5f);
    }

    void Build()
    {
        gameObject.AddComponent<Canvas>();
        m_rootObject = Child("hudroot", transform, new Vector2(1920f, 1080f)).gameObject;
        RectTransform stamina = Child("Stamina", Child("staminapanel", m_rootObject.transform, new Vector2(1920f, 1080f)), new Vector2(200f, 16f));
        m_staminaSlow = Bar("stamina_slow", stamina, new Color(0.8f, 0.8f, 0.8f));
        m_staminaFast = Bar("stamina_fast", stamina, new Color(1f, 0.85f, 0.2f));
        m_staminaText = Child("StaminaText", stamina, new Vector2(60f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_crosshair = Child("crosshair", m_rootObject.transform, new Vector2(8f, 8f)).gameObject.AddComponent<Image>();
        m_hoverName = Child("HoverName", m_rootObject.transform, new Vector2(400f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_buildHud = Child("BuildHud", m_rootObject.transform, new Vector2(400f, 60f)).gameObject;
        m_buildSelection = Child("SelectedInfo", m_buildHud.transform, new Vector2(400f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_pieceSelectionWindow = Child("PieceSelection", m_rootObject.transform, new Vector2(600f, 400f)).gameObject;
        m_buildHud.SetActive(false);
        m_pieceSelectionWindow.SetActive(false);
    }

    // A UI element of this size under the parent (the minimap builds its own with it too).
    internal static RectTransform Child(string name, Transform parent, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.sizeDelta = size;
        return rect;
    }

    static GuiBar Bar(string name, RectTransform parent, Color color)
    {
        RectTransform rect = Child(name, parent, new Vector2(200f, 16f));
        rect.gameObject.AddComponent<Image>();
        GuiBar bar = rect.gameObject.AddComponent<GuiBar>();
        bar.m_bar = rect;
        bar.m_width = 200f;
        bar.SetColor(color);
        return bar;
    }
}
