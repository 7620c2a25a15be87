// Stand-in for the game's main scene as it loads a world: a plain stand-in that raises the game's managers, the ground, a few trees, rocks and creatures, a dungeon, the screen's UI, the camera, and asks for the local player.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class WorldStart
{
    public static GameObject s_main;
    public static GameObject s_gui;
    public static GameObject s_camera;
    public static GameObject s_ground;

    // Where things stand around the spawn point: (prefab, x, z, turn).
    static readonly (string prefab, float x, float z, float yaw)[] s_scenery =
    {
        ("Beech1", 8f, 12f, 0f), ("Beech1", -10f, 6f, 40f), ("Pinetree_01", 15f, -5f, 0f), ("Pinetree_01", -14f, -12f, 10f),
        ("Beech1", 22f, 18f, 70f), ("Pinetree_01", -25f, 25f, 0f),
        ("rock1", 5f, -7f, 20f), ("Rock_3", -6f, -10f, 0f), ("rock1", 18f, 9f, 60f),
        ("Boar", 12f, 20f, 180f), ("Deer", -18f, 14f, 90f), ("Neck", 9f, -16f, 0f),
        ("Crow", 3f, 16f, 0f), ("Crow", -4f, 19f, 120f), ("Seagal", 20f, -18f, 0f),
        ("dungeon_entrance", 0f, -50f, 0f),
    };

    public static void Start()
    {
        PrefabCatalog.Build();
        foreach (var word in PrefabCatalog.s_words)
            if (!Localization.instance.m_translations.ContainsKey(word.Key)) Localization.instance.AddWord(word.Key, word.Value);

        // The managers: the session, the scene's objects, the item database, the zones, the weather, the game.
        s_main = new GameObject("_GameMain");
        s_main.SetActive(false);
        Object.DontDestroyOnLoad(s_main);
        s_main.AddComponent<ZNet>();
        ZNetScene scene = s_main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(PrefabCatalog.s_prefabs);
        // The other players' characters are raised from their ZDOs (with others only: in a game alone the body is the local player's own).
        if ((ZNet.s_listenPort > 0 || !string.IsNullOrEmpty(ZNet.s_joinAddress)) && !scene.m_prefabs.Contains(PrefabCatalog.s_playerPrefab))
            scene.m_prefabs.Add(PrefabCatalog.s_playerPrefab);
        ObjectDB db = s_main.AddComponent<ObjectDB>();
        db.m_items.AddRange(PrefabCatalog.s_items);
        db.m_StatusEffects.AddRange(PrefabCatalog.s_statusEffects);
        ZoneSystem zones = s_main.AddComponent<ZoneSystem>();
        zones.m_zoneCtrlPrefab = PrefabCatalog.s_zoneCtrl;
        zones.m_vegetation.AddRange(PrefabCatalog.s_vegetation);
        s_main.AddComponent<EnvMan>();
        Game game = s_main.AddComponent<Game>();
        game.m_playerPrefab = PrefabCatalog.s_playerPrefab;
        game.m_spawnPoint = Vector3.zero;
        s_main.SetActive(true);

        // Flat ground at y = 0, with light from the sun.
        s_ground = new GameObject("Terrain");
        s_ground.layer = LayerMask.NameToLayer("terrain");
        s_ground.AddComponent<TerrainCollider>();
        s_ground.AddComponent<Heightmap>();
        GameObject sun = new GameObject("Directional Light");
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        sun.AddComponent<Light>().type = LightType.Directional;

        // A client's world comes from the server's ZDOs.
        foreach (var (prefab, x, z, yaw) in ZNet.instance.IsServer() && !ZNet.instance.m_worldLoaded ? s_scenery : System.Array.Empty<(string, float, float, float)>())
        {
            GameObject source = scene.GetPrefab(prefab);
            if (source != null) Object.Instantiate(source, new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
        }

        // The screen: the hud, the inventory, the map, the messages, the enemy huds, the console.
        s_gui = new GameObject("GUI");
        s_gui.layer = LayerMask.NameToLayer("UI");
        s_gui.AddComponent<RectTransform>();
        s_gui.AddComponent<Canvas>();
        s_gui.AddComponent<EventSystem>();
        UiPart<Hud>("Hud");
        UiPart<InventoryGui>("InventoryGui");
        UiPart<Minimap>("Minimap");
        UiPart<MessageHud>("MessageHud");
        UiPart<EnemyHud>("EnemyHud");
        UiPart<Console>("Console");
        UiPart<Chat>("Chat");

        // The camera behind the player.
        s_camera = new GameObject("Main Camera");
        s_camera.AddComponent<Camera>();
        s_camera.AddComponent<GameCamera>();

        game.RequestRespawn(0f);
    }

    static T UiPart<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(s_gui.transform, false);
        return go.AddComponent<T>();
    }
}
