// Stand-in for the game's prefab assets (items, pieces, creatures, birds, effects, the player): a plain stand-in that builds them as plain objects with the components the game gives them.
using System.Collections.Generic;
using UnityEngine;

public static class PrefabCatalog
{
    // Prefabs live under an inactive holder, like assets: never awake, only copied by Instantiate.
    public static GameObject s_holder;
    public static readonly List<GameObject> s_items = new List<GameObject>();
    public static readonly List<GameObject> s_prefabs = new List<GameObject>();
    public static readonly List<StatusEffect> s_statusEffects = new List<StatusEffect>();
    public static GameObject s_playerPrefab;
    public static GameObject s_zoneCtrl;
    public static readonly List<ZoneSystem.ZoneVegetation> s_vegetation = new List<ZoneSystem.ZoneVegetation>();
    public static Mesh s_box;
    // The game's English words for the things built here.
    public static readonly Dictionary<string, string> s_words = new Dictionary<string, string>
    {
        ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_chestwood"] = "Chest", ["piece_use"] = "Use",
        ["piece_container_open"] = "Open", ["piece_portal"] = "Portal", ["piece_itemstandh"] = "Item stand", ["piece_itemstand_take"] = "Take", ["piece_itemstand_attach"] = "Attach", ["msg_noteleport"] = "You can't teleport with what you carry",
        ["enemy_crow"] = "Crow", ["enemy_seagal"] = "Seagull", ["enemy_boar"] = "Boar", ["enemy_deer"] = "Deer", ["enemy_neck"] = "Neck",
        ["enemy_greydwarf"] = "Greydwarf", ["enemy_wolf"] = "Wolf", ["enemy_bat"] = "Bat", ["enemy_skeleton"] = "Skeleton", ["enemy_draugr"] = "Draugr", ["prop_beech"] = "Beech", ["prop_pinetree"] = "Pine", ["player"] = "Player",
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp", ["biome_mountain"] = "Mountain",
        ["biome_plains"] = "Plains", ["biome_ocean"] = "Ocean", ["biome_mistlands"] = "Mistlands", ["biome_ashlands"] = "Ashlands", ["biome_deepnorth"] = "Deep North",
        ["inventory_pickup"] = "Pick up", ["hud_health"] = "health", ["se_cold_name"] = "Cold", ["se_freezing_name"] = "Freezing", ["se_wet_name"] = "Wet",
        ["se_rested_name"] = "Rested", ["se_resting_name"] = "Resting", ["msg_skillup"] = "Skill improved", ["button_mouse0"] = "Left mouse", ["button_mouse1"] = "Right mouse", ["button_mouse2"] = "Middle mouse",
        ["hud_pet"] = "Pet", ["hud_tamelove"] = "is pleased", ["hud_rename"] = "Rename",
        ["msg_cantremovenow"] = "Can't remove this now", ["msg_missingrequirement"] = "Missing requirements", ["msg_privatezone"] = "This area is protected",
        ["location_dungeon"] = "Dungeon", ["location_enter"] = "Enter", ["location_exit"] = "Exit", ["piece_portal_tag"] = "Tag", ["piece_portal_settag"] = "Set tag", ["piece_tombstone"] = "Tombstone", ["piece_shipcontrols"] = "Ship controls",
        ["item_weight"] = "Weight", ["item_quality"] = "Quality", ["item_stack"] = "Stack", ["item_durability"] = "Durability", ["inventory_damage"] = "Damage", ["inventory_pierce"] = "Pierce",
    };

    static readonly (string name, ItemDrop.ItemData.ItemType type, int stack, float weight)[] s_itemList =
    {
        ("Feathers", ItemDrop.ItemData.ItemType.Material, 50, 0.1f),
        ("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, 0.5f),
        ("Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("FineWood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("Resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f),
        ("Iron", ItemDrop.ItemData.ItemType.Material, 30, 1f),
        ("Bronze", ItemDrop.ItemData.ItemType.Material, 30, 1f),
        ("Copper", ItemDrop.ItemData.ItemType.Material, 30, 1f),
        ("TrollHide", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("BoneFragments", ItemDrop.ItemData.ItemType.Material, 50, 0.5f),
        ("Thistle", ItemDrop.ItemData.ItemType.Material, 50, 0.1f),
        ("Dandelion", ItemDrop.ItemData.ItemType.Material, 50, 0.1f),
        ("Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f),
        ("Amber", ItemDrop.ItemData.ItemType.Material, 20, 0.1f),
        ("AmberPearl", ItemDrop.ItemData.ItemType.Material, 20, 0.1f),
        ("Ruby", ItemDrop.ItemData.ItemType.Material, 20, 0.1f),
        ("Coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f),
        ("CarrotSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("TurnipSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("OnionSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("BeechSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("BirchSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("Acorn", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("FirCone", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("PineCone", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("Barley", ItemDrop.ItemData.ItemType.Material, 50, 0.2f),
        ("BarleyFlour", ItemDrop.ItemData.ItemType.Material, 20, 0.5f),
        ("Flax", ItemDrop.ItemData.ItemType.Material, 50, 0.2f),
        ("VineberrySeeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f),
        ("Vineberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("Blueberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("Cloudberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("Bread", ItemDrop.ItemData.ItemType.Consumable, 10, 0.5f),
        ("FishRaw", ItemDrop.ItemData.ItemType.Material, 20, 1f),
        ("FishAnglerRaw", ItemDrop.ItemData.ItemType.Material, 20, 1f),
        ("NeckTail", ItemDrop.ItemData.ItemType.Material, 20, 0.5f),
        ("FishingBait", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f),
        ("ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, 1, 3f),
        ("KnifeCopper", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0.3f),
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f),
        ("CopperOre", ItemDrop.ItemData.ItemType.Material, 30, 10f),
    };

    static readonly string[] s_fishes = { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" };
    static readonly string[] s_effects =
    {
        "vfx_Potion_health_medium", "sfx_Potion_health_minor", "fx_creature_tamed", "fx_chicken_pet", "fx_boar_pet", "fx_wolf_pet",
        "sfx_chicken_idle_wingflap", "sfx_chicken_footstep", "sfx_barley_hit", "sfx_bush_hit", "fx_float_hitwater", "sfx_land_water",
        "fx_sw_addflax", "sfx_gui_repairitem_workbench", "sfx_crow_idle", "sfx_seagal_idle", "sfx_crow_death",
    };

    public static void Build()
    {
        if (s_holder != null) return;
        s_holder = new GameObject("_Prefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        s_box = Box();
        s_sfxMixer = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };

        foreach (string fx in s_effects) s_prefabs.Add(Effect(fx));

        // Items: each an ItemDrop that the world can hold and the inventory can carry.
        foreach (var (name, type, stack, weight) in s_itemList) AddItem(Item(name, type, stack, weight));
        foreach (string fish in s_fishes) AddItem(Fish(fish));
        // Ore may not go through a portal.
        s_items.Find(i => i.name == "CopperOre").GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;

        // Pieces: the wood chest, the workbench and the forge, all in the hammer's table.
        GameObject tableGo = Child(s_holder.transform, "_HammerPieceTable");
        PieceTable table = tableGo.AddComponent<PieceTable>();
        GameObject hammer = s_items.Find(i => i.name == "Hammer");
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        GameObject workbench = Station("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 2f));
        GameObject forge = Station("forge", "$piece_forge", new Vector3(2f, 1.5f, 2f));
        GameObject chest = Chest();
        foreach (GameObject piece in new[] { workbench, forge, chest })
        {
            s_prefabs.Add(piece);
            table.m_pieces.Add(piece);
        }

        // Birds: the crow, the ashlands crow and the gull.
        GameObject crow = Bird("Crow", "$enemy_crow");
        crow.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Feathers");
        s_prefabs.Add(crow);
        s_prefabs.Add(Bird("Crow_Ashlands", "$enemy_crow"));
        s_prefabs.Add(Bird("Seagal", "$enemy_seagal"));

        // Creatures, the world's trees and rocks, fireflies.
        s_prefabs.Add(Creature("Boar", "$enemy_boar", 10f, 0.6f));
        s_prefabs.Add(Creature("Deer", "$enemy_deer", 10f, 0.7f));
        s_prefabs.Add(Creature("Neck", "$enemy_neck", 5f, 0.4f));
        s_prefabs.Add(Creature("Greydwarf", "$enemy_greydwarf", 40f, 0.5f));
        s_prefabs.Add(Creature("Wolf", "$enemy_wolf", 80f, 0.6f));
        GameObject bat = Creature("Bat", "$enemy_bat", 5f, 0.2f);
        Sound(bat.transform, "sfx_bat_wings", "Flap_Wing");
        s_prefabs.Add(bat);
        s_prefabs.Add(Tree("Beech1", "$prop_beech", "BeechSeeds"));
        s_prefabs.Add(Tree("Pinetree_01", "$prop_pinetree", "PineCone"));
        s_prefabs.Add(Rock("rock1", 2.5f));
        s_prefabs.Add(Rock("Rock_3", 1.5f));

        // Armed monsters that hunt the player: an archer that shoots arrows and a fighter that fights close; a berry bush.
        GameObject arrow = Projectile("bow_projectile");
        s_prefabs.Add(arrow);
        GameObject bow = Weapon("SkeletonBow", ItemDrop.ItemData.ItemType.Bow, new HitData.DamageTypes { m_pierce = 6f },
            new Attack { m_attackType = Attack.AttackType.Projectile, m_attackRange = 20f, m_attackDelay = 1f, m_attackProjectile = arrow, m_projectileVel = 25f });
        GameObject axe = Weapon("DraugrAxe", ItemDrop.ItemData.ItemType.OneHandedWeapon, new HitData.DamageTypes { m_slash = 8f }, new Attack { m_attackRange = 1.5f });
        GameObject skeleton = Creature("Skeleton", "$enemy_skeleton", 40f, 0.4f, true);
        skeleton.GetComponent<Humanoid>().m_defaultItems = new[] { bow };
        s_prefabs.Add(skeleton);
        GameObject draugr = Creature("Draugr", "$enemy_draugr", 60f, 0.5f, true);
        draugr.GetComponent<Humanoid>().m_defaultItems = new[] { axe };
        s_prefabs.Add(draugr);
        s_prefabs.Add(Bush("RaspberryBush", "Raspberry"));
        s_prefabs.Add(Portal());
        s_prefabs.Add(DungeonEntrance());
        s_prefabs.Add(Stand());
        s_prefabs.Add(FireFlies());
        s_prefabs.Add(Karve());

        foreach (string se in new[] { "Cold", "Freezing", "Wet", "Rested", "Resting" })
        {
            // Each status effect is a bare StatusEffect holding only its asset name and label key,
            // such as $se_cold_name for Cold. The game's effects are their own assets with
            // settings of their own.
            StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = se;
            effect.m_name = "$se_" + se.ToLowerInvariant() + "_name";
            s_statusEffects.Add(effect);
        }

        foreach (Skills.SkillType skill in System.Enum.GetValues(typeof(Skills.SkillType)))
            s_words["skill_" + skill.ToString().ToLowerInvariant()] = System.Text.RegularExpressions.Regex.Replace(skill.ToString(), "([a-z])([A-Z])", "$1 $2");
        s_playerPrefab = PlayerPrefab();
        // The zones' controller: a spawn system raising what its lists hold (the game's own lists are not stood in for).
        s_zoneCtrl = Root("_ZoneCtrl");
        s_zoneCtrl.AddComponent<SpawnSystem>();

        // What the meadows grow, for the zones' vegetation list, and what they raise by day, for the zones' spawn list.
        foreach (var (name, min, max) in new[] { ("Beech1", 2f, 6f), ("Pinetree_01", 1f, 4f), ("rock1", 1f, 3f), ("Rock_3", 1f, 3f), ("RaspberryBush", 2f, 5f) })
            s_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = s_prefabs.Find(p => p.name == name), m_min = min, m_max = max, m_biome = Heightmap.Biome.Meadows });
        // Only the meadows have a spawn list here, holding crows and boars by day. Every other
        // biome raises nothing, and only the five meadow kinds in s_vegetation are planted.
        SpawnSystemList meadows = Child(s_holder.transform, "_MeadowsSpawns").AddComponent<SpawnSystemList>();
        foreach (var (name, most) in new[] { ("Crow", 2), ("Boar", 1) })
            meadows.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = name, m_prefab = s_prefabs.Find(p => p.name == name), m_biome = Heightmap.Biome.Meadows, m_maxSpawned = most,
                m_spawnInterval = 240f, m_spawnChance = 50f, m_spawnDistance = 30f, m_spawnAtNight = false, m_minAltitude = 0.5f,
            });
        s_zoneCtrl.GetComponent<SpawnSystem>().m_spawnLists.Add(meadows);
    }

    // A table that drops one to three of each of these items.
    static DropTable Drops(params string[] items)
    {
        DropTable table = new DropTable { m_dropMin = items.Length, m_dropMax = items.Length, m_oneOfEach = true };
        foreach (string item in items)
            table.m_drops.Add(new DropTable.DropData { m_item = s_items.Find(i => i.name == item), m_stackMin = 1, m_stackMax = 3, m_weight = 1f });
        return table;
    }

    static void AddItem(GameObject item)
    {
        s_items.Add(item);
        s_prefabs.Add(item);
    }

    // --- parts
    public static GameObject Child(Transform parent, string name, Vector3 localPosition = default)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static Mesh Box()
    {
        Mesh mesh = new Mesh { name = "box" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
        };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        return mesh;
    }

    // A visible box: a mesh filter and renderer with its own material.
    public static GameObject Model(Transform parent, string name, Vector3 size, Vector3 localPosition, Color color, bool skinned = false)
    {
        GameObject go = Child(parent, name, localPosition);
        go.transform.localScale = size;
        // Every model here is the shared unit box from Box(), stretched to the given size and
        // painted with one flat colour on a Standard material of its own. The game's prefabs carry
        // their own meshes and textured materials instead. A skinned model gets a
        // SkinnedMeshRenderer with no bones, not a rigged mesh.
        Material material = new Material(Shader.Find("Standard")) { name = name + "_mat", color = color };
        if (skinned)
        {
            SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = s_box;
            skin.sharedMaterial = material;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = s_box;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        return go;
    }

    // A weapon held by a creature (not in the world's item lists): its damage and its attack.
    static GameObject Weapon(string name, ItemDrop.ItemData.ItemType type, HitData.DamageTypes damage, Attack attack)
    {
        GameObject go = Root(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_damages = damage;
        drop.m_itemData.m_shared.m_attack = attack;
        return go;
    }

    static GameObject Projectile(string name)
    {
        GameObject go = Root(name);
        go.AddComponent<ZNetView>();
        Model(go.transform, "model", new Vector3(0.05f, 0.05f, 0.6f), Vector3.zero, Color.gray);
        go.AddComponent<Projectile>().m_ttl = 4f;
        return go;
    }

    // A bush that gives berries when picked and grows them again.
    static GameObject Bush(string name, string berry)
    {
        GameObject go = Root(name);
        go.AddComponent<ZNetView>();
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.size = new Vector3(0.6f, 0.8f, 0.6f);
        collider.center = new Vector3(0f, 0.4f, 0f);
        Model(go.transform, "bush", new Vector3(0.8f, 0.8f, 0.8f), new Vector3(0f, 0.4f, 0f), new Color(0.2f, 0.45f, 0.2f));
        Pickable pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = s_items.Find(i => i.name == berry);
        pickable.m_amount = 3;
        pickable.m_respawnTimeMinutes = 300f;
        return go;
    }

    static GameObject Root(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        return go;
    }

    // The clips an effect's sound plays, by the effect's name (a few takes each).
    static readonly Dictionary<string, string> s_clipNames = new Dictionary<string, string>
    {
        ["sfx_chicken_idle_wingflap"] = "Chicken_wingflap", ["sfx_chicken_footstep"] = "Chicken_step", ["sfx_barley_hit"] = "Barley_hit",
        ["sfx_bush_hit"] = "Bush_hit", ["fx_float_hitwater"] = "Water_splash_small", ["sfx_land_water"] = "Water_land",
        ["fx_sw_addflax"] = "Bodyfall", ["sfx_gui_repairitem_workbench"] = "Hit_ImpactWood",
    };
    public static UnityEngine.Audio.AudioMixerGroup s_sfxMixer;

    // A sound: a ZSFX with its clips on an audio source that goes to the effects mixer.
    public static GameObject Sound(Transform parent, string name, string clipName)
    {
        GameObject go = Child(parent, name);
        AudioSource source = go.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = s_sfxMixer;
        ZSFX sfx = go.AddComponent<ZSFX>();
        sfx.m_audioClips = new AudioClip[3];
        // Each take is made by AudioClip.Create with 22050 mono samples at 44100 Hz, which is half
        // a second, and no sample data is ever set. So the three clips play silence, where the
        // game's sounds are recorded clips. Only the names differ, as Flap_Wing1 to Flap_Wing3.
        for (int i = 0; i < 3; i++) sfx.m_audioClips[i] = AudioClip.Create(clipName + (i + 1), 22050, 1, 44100, false);
        return go;
    }

    static GameObject Effect(string name)
    {
        GameObject go = Root(name);
        // Effects not found in s_clipNames take their clip name from the effect name with its
        // prefix removed, so sfx_crow_idle gives crow_idle1 to crow_idle3. These are the same
        // silent clips made in Sound.
        string clip = s_clipNames.TryGetValue(name, out string known) ? known : name.Replace("sfx_", "").Replace("fx_", "").Replace("vfx_", "");
        if (name.StartsWith("sfx_"))
        {
            AudioSource source = go.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = s_sfxMixer;
            ZSFX sfx = go.AddComponent<ZSFX>();
            sfx.m_audioClips = new AudioClip[3];
            for (int i = 0; i < 3; i++) sfx.m_audioClips[i] = AudioClip.Create(clip + (i + 1), 22050, 1, 44100, false);
        }
        else
        {
            // A non-sound effect is an empty ParticleSystem that emits nothing of its own, unlike
            // the game's effects with their set-up particles.
            Child(go.transform, "particles").AddComponent<ParticleSystem>();
            if (s_clipNames.ContainsKey(name)) Sound(go.transform, "sfx", clip);
        }
        return go;
    }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack, float weight)
    {
        GameObject go = Root(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.3f);
        Model(go.transform, "model", new Vector3(0.3f, 0.2f, 0.3f), Vector3.zero, Color.gray);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        // The English word is built from the prefab name rather than taken from the game's
        // translations. Underscores become spaces, then a space goes before each capital or digit
        // that follows a lower-case letter. For example, LeatherScraps gives Leather Scraps, and
        // Fish4_cave gives Fish4 cave and then Fish 4 cave. No description word is added, so
        // $item_..._description stays untranslated here.
        s_words["item_" + name.ToLowerInvariant()] = System.Text.RegularExpressions.Regex.Replace(name.Replace("_", " "), "([a-z])([A-Z0-9])", "$1 $2");
        shared.m_description = "$item_" + name.ToLowerInvariant() + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Icon(name) };
        // Shields, one-handed weapons and tools all share the same quality limit of 4 and use
        // durability. Every one-handed weapon slashes for 8, and every consumable gives food 10.
        // In the game, each item carries its own values. Items of other types keep the defaults
        // for everything but name, type, stack, weight and icon.
        if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Tool)
        {
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
        }
        if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon) shared.m_damages = new HitData.DamageTypes { m_slash = 8f };
        if (type == ItemDrop.ItemData.ItemType.Consumable) shared.m_food = 10f;
        return go;
    }

    static GameObject Fish(string name)
    {
        GameObject go = Item(name, ItemDrop.ItemData.ItemType.Fish, 1, 1f);
        go.AddComponent<Fish>();
        return go;
    }

    public static Sprite Icon(string name)
    {
        // The icon is a blank 32 by 32 texture with nothing drawn into it, named after the prefab.
        // The game's pieces and items have drawn icons.
        Texture2D texture = new Texture2D(32, 32) { name = name + "_icon" };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    static GameObject PieceRoot(string name, string label, Vector3 size)
    {
        GameObject go = Root(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        Model(go.transform, "New", size, box.center, new Color(0.55f, 0.4f, 0.25f));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = label;
        piece.m_icon = Icon(name);
        go.AddComponent<WearNTear>();
        return go;
    }

    static GameObject Station(string name, string label, Vector3 size)
    {
        GameObject go = PieceRoot(name, label, size);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = label;
        station.m_icon = Icon(name);
        go.GetComponent<Piece>().m_craftingStation = station;
        return go;
    }

    static GameObject Chest()
    {
        GameObject go = PieceRoot("piece_chest_wood", "$piece_chestwood", new Vector3(1.4f, 0.8f, 0.8f));
        Container container = go.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        return go;
    }

    // A portal walked through (its frame is not solid here) to the other portal of the same tag; ore may not pass.
    static GameObject Portal()
    {
        GameObject go = PieceRoot("portal_wood", "$piece_portal", new Vector3(2f, 3f, 0.4f));
        // The portal's own box is only a trigger, so the frame blocks nothing.
        go.GetComponent<BoxCollider>().isTrigger = true;
        go.AddComponent<TeleportWorld>();
        return go;
    }

    // A dungeon: a doorway in a mound that leads to its interior high above (a floor and a doorway back out).
    static GameObject DungeonEntrance()
    {
        GameObject go = Root("dungeon_entrance");
        go.AddComponent<ZNetView>();
        BoxCollider mound = go.AddComponent<BoxCollider>();
        mound.size = new Vector3(6f, 3f, 4f);
        mound.center = new Vector3(0f, 1.5f, -2f);
        Model(go.transform, "mound", mound.size, mound.center, Color.gray);
        Transform outside = Child(go.transform, "Outside", new Vector3(0f, 0f, 2f)).transform;
        GameObject interior = Child(go.transform, "Interior", new Vector3(0f, DungeonDoor.InteriorHeight, 0f));
        BoxCollider floor = Child(interior.transform, "Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(20f, 1f, 20f);
        floor.center = new Vector3(0f, -0.5f, 0f);
        Transform inside = Child(interior.transform, "Inside", new Vector3(0f, 0.1f, -4f)).transform;
        inside.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Door(go.transform, "Entrance", new Vector3(0f, 0f, 0.1f), "$location_enter", inside);
        Door(interior.transform, "Exit", new Vector3(0f, 0f, -1f), "$location_exit", outside);
        return go;
    }

    static void Door(Transform parent, string name, Vector3 at, string action, Transform target)
    {
        GameObject door = Child(parent, name, at);
        BoxCollider frame = door.AddComponent<BoxCollider>();
        frame.size = new Vector3(1.5f, 2.5f, 0.2f);
        frame.center = new Vector3(0f, 1.25f, 0f);
        DungeonDoor doorway = door.AddComponent<DungeonDoor>();
        doorway.m_action = action;
        doorway.m_target = target;
    }

    // A stand that holds one item.
    static GameObject Stand()
    {
        GameObject go = PieceRoot("itemstandh", "$piece_itemstandh", new Vector3(0.6f, 0.3f, 0.6f));
        go.GetComponent<BoxCollider>().center = new Vector3(0f, 0.15f, 0f);
        ItemStand stand = go.AddComponent<ItemStand>();
        stand.m_name = "$piece_itemstandh";
        stand.m_attachOther = Child(go.transform, "attach", new Vector3(0f, 0.35f, 0f)).transform;
        stand.m_dropSpawnPoint = Child(go.transform, "drop", new Vector3(0f, 0.6f, 0f)).transform;
        return go;
    }

    // A bird: flying and landed models as children, wandering about its spawn point.
    static GameObject Bird(string name, string label)
    {
        GameObject go = Root(name);
        go.AddComponent<ZNetView>().m_persistent = false;
        go.AddComponent<SphereCollider>().radius = 0.3f;
        Color color = name == "Seagal" ? Color.white : name == "Crow_Ashlands" ? new Color(0.3f, 0.1f, 0.1f) : Color.black;
        GameObject flying = Model(go.transform, "flying", new Vector3(0.8f, 0.1f, 0.4f), Vector3.zero, color, true);
        GameObject landed = Model(go.transform, "landed", new Vector3(0.2f, 0.3f, 0.4f), Vector3.zero, color);
        RandomFlyingBird bird = go.AddComponent<RandomFlyingBird>();
        bird.m_flyingModel = flying;
        bird.m_landedModel = landed;
        bird.m_singleModel = false;
        go.AddComponent<ZSyncTransform>();
        Destructible body = go.AddComponent<Destructible>();
        body.m_health = 1f;
        // Its calls now and then, and its cry when it dies.
        bird.m_randomNoise = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_prefabs.Find(p => p.name == (name == "Seagal" ? "sfx_seagal_idle" : "sfx_crow_idle")) } } };
        body.m_destroyedEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_prefabs.Find(p => p.name == "sfx_crow_death") } } };
        go.AddComponent<DropOnDestroyed>();
        return go;
    }

    static GameObject Creature(string name, string label, float health, float radius, bool humanoid = false)
    {
        GameObject go = Root(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.radius = radius;
        collider.height = radius * 3f;
        collider.center = new Vector3(0f, radius * 1.5f, 0f);
        GameObject visual = Model(go.transform, "Visual", new Vector3(radius * 2f, radius * 2f, radius * 3f), new Vector3(0f, radius, 0f), new Color(0.45f, 0.35f, 0.3f));
        visual.AddComponent<Animator>();
        Character character = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = label;
        character.m_health = health;
        character.m_eye = Child(go.transform, "EyePos", new Vector3(0f, radius * 2f, radius)).transform;
        character.m_head = character.m_eye;
        go.AddComponent<MonsterAI>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<CharacterDrop>();
        return go;
    }

    static GameObject Tree(string name, string label, string seed)
    {
        GameObject go = Root(name);
        go.AddComponent<ZNetView>();
        CapsuleCollider trunk = go.AddComponent<CapsuleCollider>();
        trunk.radius = 0.4f;
        trunk.height = 10f;
        trunk.center = new Vector3(0f, 5f, 0f);
        Model(go.transform, "trunk", new Vector3(0.6f, 10f, 0.6f), new Vector3(0f, 5f, 0f), new Color(0.4f, 0.3f, 0.2f));
        Model(go.transform, "leaves", new Vector3(4f, 4f, 4f), new Vector3(0f, 9f, 0f), new Color(0.2f, 0.5f, 0.2f));
        // Two boughs crossing inside the crown, solid enough to stand on.
        GameObject boughs = Child(go.transform, "branches", new Vector3(0f, 8f, 0f));
        boughs.AddComponent<BoxCollider>().size = new Vector3(3.6f, 0.3f, 0.5f);
        boughs.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 3.6f);
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_health = 100f;
        tree.m_dropWhenDestroyed = Drops("Wood", seed);
        return go;
    }

    static GameObject Rock(string name, float size)
    {
        GameObject go = Root(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(size, size, size);
        go.GetComponent<BoxCollider>().center = new Vector3(0f, size / 2f, 0f);
        Model(go.transform, "rock", new Vector3(size, size, size), new Vector3(0f, size / 2f, 0f), Color.gray);
        Destructible rock = go.AddComponent<Destructible>();
        rock.m_health = 200f;
        go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Stone");
        return go;
    }

    // A small ship afloat on the sea: its helm at the stern, a hull whose deck is stood on, a mast with its sail.
    static GameObject Karve()
    {
        GameObject go = Root("Karve");
        go.layer = LayerMask.NameToLayer("vehicle");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        GameObject helm = Child(go.transform, "controls", new Vector3(0f, 1.2f, -3.4f));
        BoxCollider wheel = helm.AddComponent<BoxCollider>();
        wheel.isTrigger = true;
        wheel.size = new Vector3(0.5f, 1f, 0.5f);
        wheel.center = new Vector3(0f, 0.5f, 0f);
        Model(helm.transform, "tiller", new Vector3(0.1f, 1f, 0.1f), new Vector3(0f, 0.5f, 0f), new Color(0.4f, 0.3f, 0.2f));
        ShipControlls controls = helm.AddComponent<ShipControlls>();
        controls.m_attachPoint = Child(helm.transform, "attach", new Vector3(0f, 0f, -0.6f)).transform;
        GameObject hull = Child(go.transform, "hull");
        hull.layer = go.layer;
        BoxCollider planks = hull.AddComponent<BoxCollider>();
        planks.size = new Vector3(2.6f, 1.4f, 9f);
        planks.center = new Vector3(0f, 0.5f, 0f);
        Model(hull.transform, "planks", planks.size, planks.center, new Color(0.5f, 0.35f, 0.2f));
        GameObject mast = Child(go.transform, "mast", new Vector3(0f, 1.2f, 0.5f));
        Model(mast.transform, "pole", new Vector3(0.25f, 6f, 0.25f), new Vector3(0f, 3f, 0f), new Color(0.4f, 0.3f, 0.2f));
        GameObject sail = Model(mast.transform, "sail", new Vector3(3f, 2.5f, 0.05f), new Vector3(0f, 4f, 0.2f), new Color(0.9f, 0.85f, 0.7f));
        Floating floating = go.AddComponent<Floating>();
        floating.m_force = 2f;
        Ship ship = go.AddComponent<Ship>();
        ship.m_mastObject = mast;
        ship.m_sailObject = sail;
        controls.m_ship = ship;
        go.AddComponent<ZSyncTransform>();
        return go;
    }

    static GameObject FireFlies()
    {
        GameObject go = Root("FireFlies");
        go.AddComponent<ZNetView>();
        GameObject flies = Child(go.transform, "fireflies");
        flies.AddComponent<ParticleSystem>();
        flies.AddComponent<ParticleSystemRenderer>();
        Light light = flies.AddComponent<Light>();
        light.range = 4f;
        light.color = new Color(1f, 0.9f, 0.5f);
        flies.AddComponent<LightLod>();
        return go;
    }

    // The local player's body: eyes, head, a visual, an inventory, skills and the controller that takes the input.
    static GameObject PlayerPrefab()
    {
        GameObject go = Root("Player");
        go.AddComponent<ZNetView>().m_persistent = false;
        go.AddComponent<Rigidbody>();
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.radius = 0.4f;
        collider.height = 1.85f;
        collider.center = new Vector3(0f, 0.925f, 0f);
        GameObject visual = Child(go.transform, "Visual");
        visual.AddComponent<Animator>().avatar = new Avatar { isHuman = true };
        visual.AddComponent<CharacterAnimEvent>();
        // The body up to the shoulders (a skinned mesh at its own size, as the game's is) and a head above it.
        GameObject body = Model(visual.transform, "body", Vector3.one, new Vector3(0f, 0.75f, 0f), new Color(0.8f, 0.6f, 0.5f), true);
        Mesh torso = new Mesh { name = "body" };
        torso.vertices = System.Array.ConvertAll(s_box.vertices, v => Vector3.Scale(v, new Vector3(0.6f, 1.5f, 0.4f)));
        torso.triangles = s_box.triangles;
        body.GetComponent<SkinnedMeshRenderer>().sharedMesh = torso;
        Child(visual.transform, "Chest", new Vector3(0f, 1.2f, 0f));
        Child(visual.transform, "Neck", new Vector3(0f, 1.5f, 0f));
        Transform head = Child(visual.transform, "Head", new Vector3(0f, 1.6f, 0f)).transform;
        Model(head, "face", new Vector3(0.25f, 0.3f, 0.25f), new Vector3(0f, 0.05f, 0f), new Color(0.8f, 0.6f, 0.5f));
        Transform eye = Child(go.transform, "EyePos", new Vector3(0f, 1.6f, 0.1f)).transform;
        go.AddComponent<VisEquipment>().m_bodyModel = body.GetComponent<SkinnedMeshRenderer>();
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        player.m_name = "$player";
        player.m_health = 25f;
        player.m_eye = eye;
        player.m_head = head;
        player.m_buildPieces = s_items.Find(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // The unarmed attack is a plain weapon object that does 5 blunt damage at 1.5 metres. It
        // is made here beside the creatures' weapons and kept out of the item lists.
        player.m_unarmedWeapon = Weapon("PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, new HitData.DamageTypes { m_blunt = 5f }, new Attack { m_attackRange = 1.5f }).GetComponent<ItemDrop>();
        go.AddComponent<PlayerController>();
        go.AddComponent<ZSyncTransform>(); // its ZDO goes along, so its zone stays loaded around it
        return go;
    }
}
