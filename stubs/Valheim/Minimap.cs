// Stand-in for the game's Minimap: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs a minimal minimap for the local player. Each frame, Update toggles the large view on the
/// map button and marks the cells around the player as explored in m_explored. It points both
/// images' uvRect at the player, with the large one shifted by m_mapOffset, shows the biome name,
/// and keeps pins in m_pins for other public players and recent chat pings. View turns a world
/// point into a normalized rect of side zoom: a player at the origin with zoom 0.05 gives half
/// 12288, centre 0.5, and a rect starting at 0.475. Awake builds its UI children when no child
/// named small exists.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Death,
        Bed,
        Player,
        Ping,
        None
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author;
    }

    public static Minimap instance;

    // The map is a square of m_textureSize cells of m_pixelSize metres, centred on the world's origin.
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public bool[] m_explored;

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public TMP_Text m_biomeNameSmall;
    public TMP_Text m_biomeNameLarge;
    // Share of the whole map shown by the small and the large view, and where the large view is panned to.
    public float m_smallZoom = 0.05f;
    public float m_largeZoom = 0.2f;
    public Vector3 m_mapOffset;
    public Vector3 m_playerMarkerPos;

    public readonly List<PinData> m_pins = new List<PinData>();
    public readonly List<PinData> m_playerPins = new List<PinData>();
    public readonly List<PinData> m_pingPins = new List<PinData>();
    public float m_pingShownFor = 8f;
    public bool m_pinUpdateRequired;
    readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();

    public void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        if (transform.Find("small") == null) Build();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The map button opens and closes the large map.
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateMap(player, Time.deltaTime, false);
        UpdatePlayerMarker(player, player.transform.rotation);
        UpdateBiome(player);
        UpdatePlayerPins(Time.deltaTime);
        UpdatePingPins();
    }

    // One pin for each ping the chat heard in the last seconds.
    public void UpdatePingPins()
    {
        List<Chat.Line> fresh = Chat.instance == null ? new List<Chat.Line>()
            : Chat.instance.m_lines.FindAll(l => l.m_type == Chat.Type.Ping && Time.time - l.m_time < m_pingShownFor);
        if (fresh.Count == m_pingPins.Count) return;
        foreach (PinData pin in m_pingPins) RemovePin(pin);
        m_pingPins.Clear();
        foreach (Chat.Line line in fresh) m_pingPins.Add(AddPin(line.m_position, PinType.Ping, line.m_user, false, false));
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large) m_mapOffset = Vector3.zero;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = null)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) m_pinUpdateRequired = true;
    }

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        py = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
    }

    // Every cell within the radius counts as explored.
    public void Explore(Vector3 p, float radius)
    {
        int range = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = Mathf.Max(0, cy - range); y <= Mathf.Min(m_textureSize - 1, cy + range); y++)
            for (int x = Mathf.Max(0, cx - range); x <= Mathf.Min(m_textureSize - 1, cx + range); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= range * range) m_explored[y * m_textureSize + x] = true;
    }

    // The land around the player is explored; the small view stays centred on the player, the large one on the player plus its pan.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        Vector3 center = player.transform.position;
        Explore(center, m_exploreRadius);
        // Only the uvRect is set here, and no texture is ever given to either image, so unlike the
        // game's map no terrain or fog is drawn.
        m_mapImageSmall.uvRect = View(center, m_smallZoom);
        m_mapImageLarge.uvRect = View(center + m_mapOffset, m_largeZoom);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerMarker(Player player, Quaternion playerRot)
    {
        // playerRot is ignored and no marker object is moved; only the position is stored.
        m_playerMarkerPos = player.transform.position;
    }

    // Zooms the large view, keeping the player's spot where it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchZoom(float zoom)
    {
        m_largeZoom = Mathf.Clamp(m_largeZoom * zoom, 0.01f, 1f);
        Player player = Player.m_localPlayer;
        if (player != null) m_mapImageLarge.uvRect = View(player.transform.position + m_mapOffset, m_largeZoom);
    }

    // Opens the large map panned to the point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        Player player = Player.m_localPlayer;
        if (player != null) m_mapOffset = point - player.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(Player player)
    {
        if (player.GetCurrentBiomeData() is BiomeSector sector)
        {
            string name = Localization.instance.Localize(BiomeSector.GetBiomeName(sector.Biome));
            m_biomeNameSmall.text = name;
            m_biomeNameLarge.text = name;
        }
    }

    // One pin for each other public player.
    public void UpdatePlayerPins(float dt)
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance != null) ZNet.instance.GetOtherPublicPlayers(m_tempPlayerInfo);
        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            RemovePin(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        while (m_playerPins.Count < m_tempPlayerInfo.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false, false));
        for (int i = 0; i < m_tempPlayerInfo.Count; i++)
        {
            m_playerPins[i].m_name = m_tempPlayerInfo[i].m_name;
            m_playerPins[i].m_pos = m_tempPlayerInfo[i].m_position;
        }
    }

    Rect View(Vector3 center, float zoom)
    {
        float half = m_textureSize * m_pixelSize / 2f;
        float x = (center.x + half) / (half * 2f), y = (center.z + half) / (half * 2f);
        return new Rect(x - zoom / 2f, y - zoom / 2f, zoom, zoom);
    }

    void Build()
    {
        m_smallRoot = Hud.Child("small", transform, new Vector2(256f, 256f)).gameObject;
        m_mapImageSmall = Hud.Child("map", m_smallRoot.transform, new Vector2(256f, 256f)).gameObject.AddComponent<RawImage>();
        m_biomeNameSmall = Hud.Child("biome", m_smallRoot.transform, new Vector2(256f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_largeRoot = Hud.Child("large", transform, new Vector2(1920f, 1080f)).gameObject;
        m_mapImageLarge = Hud.Child("map", m_largeRoot.transform, new Vector2(1920f, 1080f)).gameObject.AddComponent<RawImage>();
        m_biomeNameLarge = Hud.Child("biome", m_largeRoot.transform, new Vector2(400f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
        SetMapMode(MapMode.Small);
    }
}
