/*
 * Builds a small bird prefab at run time by cloning the Crow from ZNetScene, then swapping in
 * meshes, textures and WAV calls read from the assembly, shrinking it and retuning its flight. The
 * result is registered in the scene's prefab tables and in every spawn system. Ensure is the entry
 * point: MakeTemplate must succeed before RegisterInScene and AddSpawns run, and Harmony postfixes
 * on ZNetScene.Awake and SpawnSystem.Awake call it again so new scenes and spawn systems pick the
 * bird up. Static state (the template, two shared plumage materials, the spawn list and a flat
 * normal map) is shared by all birds and cleared by Uninstall. Install pushes the current template
 * onto sparrows already alive, and TakeTurns staggers the calls of nearby birds through a shared
 * list of recent calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Birdheim
{
    // The sparrow: a small bird made out of the Crow, with its own meshes, a
    // plumage per sex, its own calls and its own spawn list.
    internal static class Sparrow
    {
        /// <summary>
        /// Its stable hash keys the bird in ZNetScene.m_namedPrefabs and is what Is(ZDO) compares,
        /// so renaming it stops Is(ZDO) matching ZDOs saved under the old hash.
        /// </summary>
        public const string PrefabName = "Birdheim_Sparrow";
        /// <summary>
        /// Scale factor for the model transforms, the collider and the LOD reference point; the LOD
        /// size is scaled separately by 0.64.
        /// </summary>
        public const float Size = 0.4f;

        // The sparrow's wings beat faster than the Crow's. This is set on the
        // bird's animators (SparrowLook).
        public const float WingbeatSpeed = 2.6f;

        /// <summary>
        /// If the scene has no prefab of this name, MakeTemplate returns false and nothing is
        /// installed until a later Ensure succeeds.
        /// </summary>
        private const string Source = "Crow";
        /// <summary>
        /// Name of the inactive, persistent parent that holds the template and the cloned sound
        /// prefabs.
        /// </summary>
        private const string HolderName = "Birdheim_Birds";
        /// <summary>
        /// Manifest resource names are this prefix followed by the file name.
        /// </summary>
        private const string ResourcePrefix = "Birdheim.sparrow.";
        public const string CargoPrefix = "Birdheim.cargo.";

        /// <summary>
        /// Computed once at type load, from the same name the template is given.
        /// </summary>
        public static readonly int Hash = PrefabName.GetStableHashCode();

        /// <summary>
        /// Stays null until MakeTemplate has finished every step, so a non-null value means a fully
        /// built bird; Uninstall nulls it so the next Ensure builds a fresh clone.
        /// </summary>
        public static GameObject Template;

        // The sparrow's death call as an effect of its own.
        public static EffectList AlarmCall = new EffectList();

        // The sparrow's calls, loaded as WAVs from the assembly.
        private static readonly string[] Calls =
        {
            "sparrow_cheep1", "sparrow_cheep2", "sparrow_chirrup", "sparrow_song1",
            "sparrow_song2", "sparrow_twitter",
            "sparrow_b_cheep", "sparrow_b_chirrup", "sparrow_b_song",
        };
        /// <summary>
        /// A single clip, used for the death sound.
        /// </summary>
        private static readonly string[] Alarm = { "sparrow_alarm" };

        // Recent calls, so that birds close together take turns.
        private static readonly List<(float time, Vector3 position)> s_calls = new List<(float time, Vector3 position)>();

        /// <summary>
        /// One material per sex, assigned as sharedMaterial, so an edit to either changes every
        /// bird of that sex at once.
        /// </summary>
        private static Material s_cock;
        private static Material s_hen;
        /// <summary>
        /// Built lazily by Spawns; this one instance is added to every SpawnSystem, so AddSpawns
        /// edits its single entry for all of them.
        /// </summary>
        private static SpawnSystemList s_spawns;
        /// <summary>
        /// Cached by FlatNormals so that every plumage without its own normal map shares one
        /// texture.
        /// </summary>
        private static Texture2D s_flatNormals;

        // ---- identity -------------------------------------------------------

        public static bool Is(GameObject bird) =>
            bird != null && Utils.GetPrefabName(bird) == PrefabName;

        /// <summary>
        /// Unlike the GameObject overload, this one does not accept null.
        /// </summary>
        public static bool Is(ZDO zdo) => zdo.GetPrefab() == Hash;

        // ---- make / install -------------------------------------------------

        public static void Ensure()
        {
            // MakeTemplate fails while the scene, the Crow or a mesh resource is missing; nothing
            // is registered then, and the next ZNetScene or SpawnSystem Awake retries.
            if (!MakeTemplate())
                return;
            // Runs on every call, so a new ZNetScene gets the persistent template added to its
            // tables.
            RegisterInScene();
            // Also rerun each time, so the per-area setting is reapplied to the shared spawn
            // entry.
            AddSpawns();
        }

        // Uninstall: the spawn list is removed from the areas, and the sparrow
        // looks are taken off the template and the birds in the world.
        public static void Uninstall()
        {
            // Runs first, while s_spawns still refers to the list, so every spawn system drops it.
            RemoveSpawns();
            if (Template != null)
            {
                // The template sits under an inactive holder, which FindObjectsByType skips by
                // default, so its component is removed here directly and at once.
                SparrowLook look = Template.GetComponent<SparrowLook>();
                if (look != null)
                    Object.DestroyImmediate(look);
            }
            // Live birds lose the component at the end of the frame; materials already set on
            // their renderers stay.
            foreach (SparrowLook look in Object.FindObjectsByType<SparrowLook>(FindObjectsSortMode.None))
                Object.Destroy(look);
            SparrowLife.Clear();
            // With these cleared, the next Ensure builds a new template and new materials.
            Template = null;
            s_hen = null;
            s_cock = null;
            s_flatNormals = null;
        }

        // True when the template exists.
        private static bool MakeTemplate()
        {
            // Idempotent: once built, later calls only report success.
            if (Template != null)
                return true;
            if (ZNetScene.instance == null)
                return false;
            GameObject crow = ZNetScene.instance.GetPrefab(Source);
            if (crow == null)
                return false;

            // Both meshes are loaded before anything is created, so a missing resource returns
            // false without leaving a holder or clone behind.
            Mesh flying = LoadMesh("sparrow_anim.bin", "sparrow_flying", ResourcePrefix);
            Mesh landed = LoadMesh("sparrow_sitting.bin", "sparrow_sitting", ResourcePrefix);
            if (flying == null || landed == null)
                return false;

            GameObject holder = new GameObject(HolderName);
            // Deactivated before the clone is made, so the clone starts inactive and its
            // components' Awake does not run on the template itself.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            // worldPositionStays false keeps the Crow's local transform values under the new
            // parent.
            GameObject sparrow = Object.Instantiate(crow, holder.transform, false);
            sparrow.name = PrefabName;
            // The Crow is expected to have this component; the model fields below are read from it
            // unguarded.
            RandomFlyingBird bird = sparrow.GetComponent<RandomFlyingBird>();

            // The flying and the landed model are scaled down; the renderer keeps
            // the Crow's local bounds across the mesh swap.
            Transform flyingModel = bird.m_flyingModel.transform;
            // Both models shrink by Size; only the flying model also has its offset scaled, e.g. a
            // local scale of 1 becomes 0.4.
            Transform landedModel = bird.m_landedModel.transform;
            flyingModel.localPosition = flyingModel.localPosition * Size;
            flyingModel.localScale = flyingModel.localScale * Size;
            landedModel.localScale *= Size;

            // includeInactive is true so the renderer is found even when its model object is
            // switched off.
            SkinnedMeshRenderer flyingRenderer = flyingModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
            MeshFilter landedFilter = landedModel.GetComponentInChildren<MeshFilter>(true);
            // Read before the renderer's material is replaced below, so both plumages copy the
            // Crow's.
            Material crowSkin = flyingRenderer.sharedMaterial;

            // One plumage per sex, each a copy of the Crow's material.
            s_cock = Plumage(crowSkin, "sparrow_cock");
            s_hen = Plumage(crowSkin, "sparrow_hen");

            // Bounds are saved before the mesh swap and restored after it; they stay in the Crow's
            // local units and shrink with the scaled model transform.
            Bounds localBounds = flyingRenderer.localBounds;
            flyingRenderer.sharedMesh = flying;
            flyingRenderer.localBounds = localBounds;
            // The template carries the cock plumage; each spawned bird's SparrowLook then chooses
            // by its own ZDO id.
            flyingRenderer.sharedMaterial = s_cock;
            landedFilter.sharedMesh = landed;
            landedModel.GetComponent<MeshRenderer>().sharedMaterial = s_cock;

            SphereCollider collider = sparrow.GetComponent<SphereCollider>();
            if (collider != null)
            {
                // Radius and centre shrink like the model, e.g. a radius of 0.5 becomes 0.2.
                collider.radius *= Size;
                collider.center *= Size;
            }

            // The LOD group shrinks with the bird.
            LODGroup lodGroup = sparrow.GetComponent<LODGroup>();
            if (lodGroup != null)
            {
                // The size is multiplied by 0.64, a smaller shrink than Size, while the reference
                // point is scaled by Size.
                lodGroup.size *= 0.8f * 0.8f;
                lodGroup.localReferencePoint *= Size;
            }

            // A sparrow, not a runaway flock: it keeps close and low.
            bird.m_flyRange = 18f;
            // The bird picks altitudes between 3 and 9 and waypoints within a range of 18.
            bird.m_minAlt = 3f;
            bird.m_maxAlt = 9f;
            // Calmer than the Crow.
            bird.m_speed = 8f;
            bird.m_turnRate = 200f;
            // Timings for each waypoint, flap and glide; a 0.7 landing chance with 14-unit
            // landings keeps the birds sitting much of the time.
            bird.m_wpDuration = 2.2f;
            bird.m_flapDuration = 1f;
            bird.m_sailDuration = 0.35f;
            bird.m_landChance = .7f;
            bird.m_landDuration = 14f;
            bird.m_avoidDangerDistance = 3f;
            // Idle calls come every 6 to 16 seconds, before any delay that TakeTurns adds.
            bird.m_randomNoiseIntervalMin = 6f;
            bird.m_randomNoiseIntervalMax = 16f;

            // Calls: the Crow's idle noise is replaced by the sparrow's calls.
            GameObject call = Sounds(holder.transform, bird.m_randomNoise, "sfx_sparrow_idle",
                Calls, 0.45f, 15f);
            // Sounds returns null when the Crow's noise has no ZSFX prefab or none of the clips
            // loads; the Crow's own noise is kept then.
            if (call != null)
                bird.m_randomNoise = Effect(call);

            // Death: the Crow's sound is replaced by the sparrow's alarm, the
            // other effects stay.
            Destructible destructible = sparrow.GetComponent<Destructible>();
            // All of the death handling is skipped for a clone without a Destructible.
            if (destructible != null)
            {
                // The death sound is cloned from the Crow's death effect, with a louder volume and
                // a longer reach than the idle calls.
                GameObject death = Sounds(holder.transform, destructible.m_destroyedEffect,
                    "sfx_sparrow_death", Alarm, 0.5f, 20f);
                List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
                // Each ZSFX entry is dropped and the other effects are kept in their order.
                foreach (EffectList.EffectData effect in destructible.m_destroyedEffect.m_effectPrefabs)
                {
                    if (effect.m_prefab != null && effect.m_prefab.GetComponent<ZSFX>() != null)
                        continue;
                    effects.Add(effect);
                }
                if (death != null)
                {
                    // The alarm is appended after the kept effects; AlarmCall holds it alone, so
                    // it can be played without the rest of the death effects.
                    effects.Add(new EffectList.EffectData { m_prefab = death, m_enabled = true });
                    AlarmCall = Effect(death);
                }
                // A new EffectList is assigned rather than editing the existing array in place.
                destructible.m_destroyedEffect = new EffectList { m_effectPrefabs = effects.ToArray() };
            }

            // A little bird drops a single feather.
            DropOnDestroyed drops = sparrow.GetComponent<DropOnDestroyed>();
            // Only the first drop entry survives, with a stack of exactly one; a table without
            // entries is left as it is.
            if (drops != null && drops.m_dropWhenDestroyed.m_drops.Count > 0)
            {
                DropTable.DropData feather = drops.m_dropWhenDestroyed.m_drops[0];
                // The edited entry goes into a new list, so the change takes effect whether
                // DropData is copied or shared.
                feather.m_stackMin = feather.m_stackMax = 1;
                drops.m_dropWhenDestroyed.m_drops = new List<DropTable.DropData> { feather };
            }

            // Added while the template is inactive, so its Awake first runs in each spawned
            // instance, where a ZDO id is available for choosing the plumage.
            sparrow.AddComponent<SparrowLook>();

            // Assigned last, after every step above has succeeded.
            Template = sparrow;
            BirdheimPlugin.Log.LogInfo("sparrow made from the Crow");
            return true;
        }

        /// <summary>
        /// Wraps one prefab in an enabled, single-entry effect list.
        /// </summary>
        private static EffectList Effect(GameObject prefab)
        {
            return new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } }
            };
        }

        // A sound of our own, cloned from the first ZSFX prefab of the effect and
        // hung on the holder, with our clips, volume and reach.
        private static GameObject Sounds(Transform holder, EffectList from, string name, string[] clips,
            float volume, float reach)
        {
            // The first entry whose prefab carries a ZSFX is used as the pattern; without one the
            // method returns null.
            GameObject source = null;
            foreach (EffectList.EffectData effect in from.m_effectPrefabs)
            {
                if (effect.m_prefab != null && effect.m_prefab.GetComponent<ZSFX>() != null)
                {
                    source = effect.m_prefab;
                    break;
                }
            }
            if (source == null)
                return null;

            // Clips that fail to load are skipped (LoadClip logs a warning), e.g. if seven of the
            // nine idle calls load, the sound picks among those seven.
            List<AudioClip> made = new List<AudioClip>();
            foreach (string clipName in clips)
            {
                AudioClip clip = LoadClip(clipName);
                if (clip != null)
                    made.Add(clip);
            }
            if (made.Count == 0)
                return null;

            // The clone is parented under the inactive holder, so it persists as an effect prefab
            // and does not play by itself.
            GameObject sfx = Object.Instantiate(source, holder, false);
            sfx.name = name;
            ZSFX zsfx = sfx.GetComponent<ZSFX>();
            zsfx.m_audioClips = made.ToArray();
            // Pitch varies from 0.94 to 1.08 and volume from 85% to 100% of the given value, e.g.
            // 0.3825 to 0.45 for the idle calls.
            zsfx.m_minPitch = .94f;
            zsfx.m_maxPitch = 1.08f;
            zsfx.m_minVol = volume * .85f;
            zsfx.m_maxVol = volume;
            // Both delays are zeroed and the Crow's caption tokens are cleared.
            zsfx.m_minDelay = zsfx.m_maxDelay = 0f;
            zsfx.m_closedCaptionToken = "";
            zsfx.m_secondaryCaptionToken = "";

            AudioSource audioSource = sfx.GetComponent<AudioSource>();
            if (audioSource != null)
            {
                // Linear rolloff makes the sound fall silent at maxDistance (15 for idle calls, 20
                // for the alarm); minDistance is capped at 2 and kept if already smaller.
                audioSource.volume = volume;
                audioSource.maxDistance = reach;
                audioSource.rolloffMode = AudioRolloffMode.Linear;
                audioSource.minDistance = Mathf.Min(audioSource.minDistance, 2f);
            }
            return sfx;
        }

        // A plumage: the Crow's material with the sparrow's colour texture and,
        // where the shader takes one, a normal map (or a flat one).
        private static Material Plumage(Material crow, string texture)
        {
            // The copy keeps the Crow's shader and all of its properties; only the textures set
            // below change.
            Material skin = new Material(crow) { name = texture };

            // Colour is loaded as sRGB, while normals are loaded as linear data, since normal maps
            // must not be gamma-converted.
            Texture2D colour = LoadTexture(texture + ".rgba", false, ResourcePrefix);
            if (colour != null)
                skin.mainTexture = colour;
            Texture2D normals = LoadTexture(texture + "_n.rgba", true, ResourcePrefix);
            // Where the shader has a normal slot, it is always overwritten, so the normal map
            // copied from the Crow never stays on the sparrow.
            if (skin.HasProperty("_BumpMap"))
                skin.SetTexture("_BumpMap", normals != null ? normals : FlatNormals());
            return skin;
        }

        // A normal map that bends nothing.
        internal static Texture2D FlatNormals()
        {
            // Created once and shared by every material that needs it.
            if (s_flatNormals != null)
                return s_flatNormals;
            // 4×4, without mipmaps, and linear, as a normal map must be.
            s_flatNormals = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "Birdheim_FlatNormals" };
            Color32[] flat = new Color32[16];
            // Every one of the 16 texels is given the same value.
            for (int i = 0; i < flat.Length; i++)
                flat[i] = new Color32(255, 128, 128, 128);
            s_flatNormals.SetPixels32(flat);
            // Apply without mipmaps and with makeNoLongerReadable true frees the CPU copy, so the
            // pixels can't be read or set afterwards.
            s_flatNormals.Apply(false, true);
            return s_flatNormals;
        }

        // The plumage of a bird, told by its id: odd ids are hens.
        public static Material PlumageOf(ZDOID id) => id.ID % 2 != 0 ? s_hen : s_cock;

        /// <summary>
        /// Makes the template known to the scene under its hash, keeping a single sparrow entry in
        /// the prefab list.
        /// </summary>
        private static void RegisterInScene()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || Template == null)
                return;
            // Nothing to do when this exact template is already registered.
            if (scene.m_namedPrefabs.TryGetValue(Hash, out GameObject existing) && existing == Template)
                return;
            // A different object under the hash, such as a template from before an Uninstall, is
            // taken out of the list before the new one goes in; existing is null when the hash was
            // absent.
            if (existing != null)
                scene.m_prefabs.Remove(existing);
            scene.m_prefabs.Add(Template);
            scene.m_namedPrefabs[Hash] = Template;
        }

        // Brings the sparrows already in the world up to the current template:
        // calls, death effect, meshes and look.
        public static void Install()
        {
            // When the template can't be built, live birds are left untouched.
            Ensure();
            if (Template == null)
                return;
            // The template's meshes and effect lists are read once and then shared by reference
            // with every live sparrow.
            RandomFlyingBird template = Template.GetComponent<RandomFlyingBird>();
            Destructible templateDestructible = Template.GetComponent<Destructible>();
            Mesh flying = template.m_flyingModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
            Mesh landed = template.m_landedModel.GetComponentInChildren<MeshFilter>(true).sharedMesh;
            // Instances holds all kinds of updaters; the cast and Is skip everything that isn't a
            // sparrow.
            foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
            {
                RandomFlyingBird bird = updater as RandomFlyingBird;
                if (bird == null || !Is(bird.gameObject))
                    continue;
                bird.m_randomNoise = template.m_randomNoise;
                Destructible destructible = bird.GetComponent<Destructible>();
                if (destructible != null && templateDestructible != null)
                    destructible.m_destroyedEffect = templateDestructible.m_destroyedEffect;
                bird.m_flyingModel.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh = flying;
                bird.m_landedModel.GetComponentInChildren<MeshFilter>(true).sharedMesh = landed;
                // Adding the component to an active bird runs its Awake at once, setting plumage
                // and wingbeat; a bird that already has one keeps its current look.
                if (bird.GetComponent<SparrowLook>() == null)
                    bird.gameObject.AddComponent<SparrowLook>();
            }
        }

        // ---- spawning -------------------------------------------------------

        private static SpawnSystemList Spawns()
        {
            // Built once; RemoveSpawns nulls the field so the next call starts from these
            // defaults.
            if (s_spawns != null)
                return s_spawns;
            // A separate persistent holder; its name is also the component's name, which AddTo
            // uses to spot stale copies.
            GameObject holder = new GameObject("Birdheim_Sparrows");
            Object.DontDestroyOnLoad(holder);
            s_spawns = holder.AddComponent<SpawnSystemList>();
            s_spawns.m_spawners = new List<SpawnSystem.SpawnData>
            {
                new SpawnSystem.SpawnData
                {
                    // AddSpawns overwrites the prefab, the enabled flag, the maximum and the group
                    // sizes of this entry each time it runs.
                    m_name = "Sparrows",
                    m_prefab = Template,
                    m_enabled = true,
                    m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                    m_biomeArea = Heightmap.BiomeArea.Edge | Heightmap.BiomeArea.Median,
                    m_spawnInterval = 240f,
                    m_spawnChance = 50f,
                    m_spawnDistance = 30f,
                    m_groupRadius = 4f,
                    m_spawnAtNight = false,
                    m_spawnAtDay = true,
                    m_minAltitude = 0.5f,
                    m_maxAltitude = 300f,
                    m_maxTilt = 35f,
                    m_inForest = true,
                    m_outsideForest = true,
                    m_insidePlayerBase = true,
                    m_groundOffset = 3f,
                    m_groundOffsetRandom = 3f,
                }
            };
            return s_spawns;
        }

        /// <summary>
        /// Adjusts the single shared entry to the current setting and puts the list into each spawn
        /// system that already exists.
        /// </summary>
        private static void AddSpawns()
        {
            if (Template == null)
                return;
            SpawnSystem.SpawnData data = Spawns().m_spawners[0];
            data.m_prefab = Template;
            // e.g. 0 gives a disabled entry with max 1 and groups of 1; 2 gives max 2 and groups
            // of 2; 6 gives max 6 and groups of 4.
            int perArea = Settings.SparrowsPerArea.Value;
            data.m_enabled = perArea > 0;
            data.m_maxSpawned = Mathf.Max(1, perArea);
            data.m_groupSizeMin = data.m_groupSizeMax = Mathf.Clamp(perArea, 1, 4);
            // Spawn systems created later are handled by the SpawnSystem.Awake postfix.
            foreach (SpawnSystem system in SpawnSystem.m_instances)
                AddTo(system);
        }

        /// <summary>
        /// Leaves the system holding the current list exactly once.
        /// </summary>
        private static void AddTo(SpawnSystem system)
        {
            if (system == null || s_spawns == null || Template == null)
                return;
            // Drop dead lists and stale copies of ours.
            system.m_spawnLists.RemoveAll(list =>
                list == null || (list.name == s_spawns.name && list != s_spawns));
            // The check keeps repeated Ensure calls from adding the list twice.
            if (!system.m_spawnLists.Contains(s_spawns))
                system.m_spawnLists.Add(s_spawns);
        }

        /// <summary>
        /// Takes the list out of every spawn system, then destroys its holder at the end of the
        /// frame.
        /// </summary>
        private static void RemoveSpawns()
        {
            if (s_spawns == null)
                return;
            foreach (SpawnSystem system in SpawnSystem.m_instances)
                system.m_spawnLists.Remove(s_spawns);
            Object.Destroy(s_spawns.gameObject);
            s_spawns = null;
        }

        // ---- calls ----------------------------------------------------------

        // A bird about to call waits a little when another called close by
        // (within 25 m) in the last 2.5 seconds.
        public static void TakeTurns(RandomFlyingBird bird, float dt)
        {
            // Looks one step ahead: it acts only when the timer, less dt, would reach zero,
            // meaning the bird is due to call now.
            if (bird.m_randomNoiseTimer - dt > 0f)
                return;
            Vector3 position = bird.transform.position;
            // Calls older than 2.5 seconds are forgotten before the check.
            s_calls.RemoveAll(call => Time.time - call.time > 2.5f);
            foreach ((float time, Vector3 position) call in s_calls)
            {
                // 625 is 25 squared, so no square root is taken: a call 20 m away (400) makes the
                // bird wait, one 30 m away (900) does not.
                if ((position - call.position).sqrMagnitude < 625f)
                {
                    // The delay is 1.5 to 4 seconds; the waiting bird is not recorded, and it
                    // checks again when its timer runs out.
                    bird.m_randomNoiseTimer += UnityEngine.Random.Range(1.5f, 4f);
                    return;
                }
            }
            // A bird that goes ahead is recorded, so neighbours within 25 m that fall due in the
            // next 2.5 seconds wait.
            s_calls.Add((Time.time, position));
        }

        // ---- resources ------------------------------------------------------

        internal static Stream Resource(string file, string prefix = ResourcePrefix)
        {
            // Returns null when the assembly has no resource of that name; every loader checks for
            // that.
            return typeof(Sparrow).Assembly.GetManifestResourceStream(prefix + file);
        }

        // A mesh in the "SPM1" layout: counts, positions, normals, uvs, optional
        // bone weights, bind poses and triangles.
        internal static Mesh LoadMesh(string file, string name, string prefix = ResourcePrefix)
        {
            // The file is read in order: a magic of four characters, four Int32 header values
            // (vertices, indices, bones, skinned flag), then all positions, all normals, all UVs,
            // four bone indices and four weights per vertex when skinned, a 4×4 matrix per bone,
            // and the indices; a short file throws EndOfStreamException.
            using (Stream stream = Resource(file, prefix))
            {
                if (stream == null)
                {
                    BirdheimPlugin.Log.LogWarning("sparrow: no " + file + " in the assembly");
                    return null;
                }
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // A wrong magic returns null without a warning.
                    if (new string(reader.ReadChars(4)) != "SPM1")
                        return null;
                    int vertexCount = reader.ReadInt32();
                    int indexCount = reader.ReadInt32();
                    int boneCount = reader.ReadInt32();
                    bool skinned = reader.ReadInt32() != 0;

                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < vertexCount; i++)
                        normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < vertexCount; i++)
                        uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());

                    Mesh mesh = new Mesh { name = name };
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;

                    if (skinned)
                    {
                        BoneWeight[] weights = new BoneWeight[vertexCount];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            int bone0 = reader.ReadInt32();
                            int bone1 = reader.ReadInt32();
                            int bone2 = reader.ReadInt32();
                            int bone3 = reader.ReadInt32();
                            weights[i] = new BoneWeight
                            {
                                boneIndex0 = bone0,
                                boneIndex1 = bone1,
                                boneIndex2 = bone2,
                                boneIndex3 = bone3,
                                weight0 = reader.ReadSingle(),
                                weight1 = reader.ReadSingle(),
                                weight2 = reader.ReadSingle(),
                                weight3 = reader.ReadSingle(),
                            };
                        }
                        mesh.boneWeights = weights;
                    }

                    // Bind poses are read whenever boneCount is above zero, whatever the skinned
                    // flag says.
                    Matrix4x4[] bindposes = new Matrix4x4[boneCount];
                    for (int b = 0; b < boneCount; b++)
                    {
                        Matrix4x4 matrix = default(Matrix4x4);
                        // Each matrix is stored row by row.
                        for (int row = 0; row < 4; row++)
                            for (int column = 0; column < 4; column++)
                                matrix[row, column] = reader.ReadSingle();
                        bindposes[b] = matrix;
                    }
                    if (boneCount > 0)
                        mesh.bindposes = bindposes;

                    int[] triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                        triangles[i] = reader.ReadInt32();
                    // Set after the vertices, because Unity checks the indices against the vertex
                    // count; the index count must be a multiple of three.
                    mesh.triangles = triangles;
                    // Bounds come from the loaded positions; tangents are computed from the
                    // normals and UVs, so the normal maps shade correctly.
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    return mesh;
                }
            }
        }

        // A texture as width, height and RGBA bytes.
        internal static Texture2D LoadTexture(string file, bool linear = false, string prefix = ResourcePrefix)
        {
            // The file holds an Int32 width and height, then four bytes per pixel in RGBA order,
            // starting from the bottom row as SetPixels32 expects.
            using (Stream stream = Resource(file, prefix))
            {
                if (stream == null)
                {
                    BirdheimPlugin.Log.LogWarning("sparrow: no " + file + " in the assembly");
                    return null;
                }
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    Color32[] pixels = new Color32[width * height];
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                    // Mipmaps are on; the linear flag tells colour data from normal data.
                    Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true, linear)
                    {
                        name = Path.GetFileNameWithoutExtension(file)
                    };
                    // Clamped and point-filtered, so texels stay sharp rather than blended.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Point;
                    texture.SetPixels32(pixels);
                    // Builds the mipmaps, then frees the CPU copy.
                    texture.Apply(true, true);
                    return texture;
                }
            }
        }

        // A 16-bit PCM WAV as an AudioClip.
        internal static AudioClip LoadClip(string name)
        {
            // Reads a RIFF WAV chunk by chunk and builds a clip from its first data chunk; every
            // sample is read as 16-bit signed.
            using (Stream stream = Resource(name + ".wav", ResourcePrefix))
            {
                if (stream == null)
                {
                    BirdheimPlugin.Log.LogWarning("sparrow: no " + name + ".wav in the assembly");
                    return null;
                }
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Skips the 12-byte RIFF and WAVE header without checking it.
                    reader.ReadBytes(12);
                    // Mono at 44100 Hz is used when no fmt chunk comes before the data chunk.
                    int frequency = 44100;
                    int channels = 1;
                    while (stream.Position < stream.Length)
                    {
                        string chunk = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        if (chunk == "fmt ")
                        {
                            // Skips the format code, reads channels and rate, then skips the rest
                            // of the chunk (size minus the 8 bytes read).
                            reader.ReadInt16();
                            channels = reader.ReadInt16();
                            frequency = reader.ReadInt32();
                            reader.ReadBytes(size - 8);
                        }
                        else
                        {
                            if (chunk == "data")
                            {
                                // e.g. an 88,200-byte stereo chunk holds 44,100 samples, which is
                                // 22,050 per channel, since the clip length counts samples per
                                // channel.
                                int samples = size / 2;
                                float[] data = new float[samples];
                                for (int i = 0; i < samples; i++)
                                    data[i] = reader.ReadInt16() / 32768f;
                                int position = 0;
                                // With stream false, Unity fills the clip through the reader
                                // callback, which copies from data at position and pads with zeros
                                // past the end; the second callback moves position.
                                return AudioClip.Create("Birdheim_" + name, samples / channels, channels, frequency, false,
                                    buffer =>
                                    {
                                        for (int i = 0; i < buffer.Length; i++)
                                            buffer[i] = position + i < samples ? data[position + i] : 0f;
                                        position += buffer.Length;
                                    },
                                    at => position = at);
                            }
                            // Any other chunk is skipped by its declared size.
                            reader.ReadBytes(size);
                        }
                    }
                    // Reached when the file has no data chunk.
                    return null;
                }
            }
        }

        // ---- hooks ----------------------------------------------------------

        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        private static class SpawnSystem_Awake
        {
            /// <summary>
            /// Each new spawn system gets the sparrow list, with the template built first when it
            /// is missing.
            /// </summary>
            private static void Postfix(SpawnSystem __instance)
            {
                if (Template == null)
                    Ensure();
                AddTo(__instance);
            }
        }

        /// <summary>
        /// When a scene starts, the Crow is available, so Ensure can build the template; a template
        /// that already exists is re-registered in the new scene.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix()
            {
                Ensure();
            }
        }
    }
}
