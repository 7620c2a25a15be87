using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace Birdheim;

/// <summary>
/// The voices of the bird in flight.
///
/// Everything is echoed to the other machines and remembered in Recent for the dump.
/// </summary>
internal sealed class BirdSounds {
    public const string Rpc = "Birdheim_Sound";

    /// <summary>What Play raises every clip's volume by.</summary>
    private const float Louder = 1.5f;

    /// <summary>How hard a contact has to be to count as a crash rather than a bump.</summary>
    public const float CrashInto = 7.5f;

    /// <summary>What happened - echoed once to the other machines for each.</summary>
    private enum Sound { Landed, Hop, Leaves, Bump, Crash, Water, Call, Alarm }

    private readonly Companion m_bird;
    private readonly RandomFlyingBird m_vanilla;
    private readonly Species m_kind;
    private float m_crownTimer;
    private float m_bumpTimer;
    private bool m_inCrown;

    // The flying side's own, built on its Companion.
    public BirdSounds(Companion bird) {
        m_bird = bird;
        m_vanilla = bird.GetComponent<RandomFlyingBird>();
        m_kind = bird.Kind;
    }

    // What the other machines build from the body alone, when a sound arrives - they
    // have no Companion.
    private BirdSounds(RandomFlyingBird bird) {
        m_vanilla = bird;
        m_kind = Species.Of(bird.gameObject) ?? Species.Crow;
    }

    bool Small => m_kind == Species.Sparrow;
    float Pitch => Small ? 1.45f : 1f;
    Vector3 Body => m_bird != null ? m_bird.Body : m_vanilla.transform.position + m_vanilla.transform.rotation * m_kind.ModelOffset;

    /// <summary>A wingbeat in flight.</summary>
    public void Wingbeat() {
        float pitch = (Small ? 1.75f : m_kind == Species.Gull ? 0.8f : 1f);
        float volume = (Small ? 0.18f : m_kind == Species.Gull ? 0.3f : 0.28f)
            * (m_bird.Flight.StrongBeat ? 1.7f : m_bird.Flight.Pushing ? 1.3f : 1f);
        Play(s_flaps, volume, pitch);
    }

    // Touching down and hopping; Bump and Crash fire from the collider contacts.
    public void Landed(bool shoulder) => Make(Sound.Landed, 0f, shoulder);
    public void Hop() => Make(Sound.Hop, 0f, false);

    /// <summary>The crown's sound when entering and at a steady rate within it, the
    /// obstacle sounds per contact.</summary>
    public void Moved(float dt, bool inCrown, Companion.Contact contact) {
        float speed = m_bird.Flight.Speed;
        m_crownTimer -= dt;
        m_bumpTimer -= dt;
        if (inCrown) {
            if ((!m_inCrown || m_crownTimer <= 0f) && speed > 2f) {
                Leaves(speed, !m_inCrown);
            }
        }
        m_inCrown = inCrown;
        if (contact.Hit && m_bumpTimer <= 0f) {
            if (contact.Into > CrashInto) {
                Crash(contact.Collider);
            } else if (!(contact.Normal.y > 0.7f && contact.Speed < 6f) && contact.Into >= 1.5f) {
                // A slow settle - onto a branch or the ground - makes no bump; the
                // rustling is for going through, and a hard one is the crash's thud.
                Bump(contact.Collider, contact.Into);
            }
        }
    }

    /// <summary>Rustling from a crown - heard on entering it and at a steady rate while
    /// flying in it, faster the faster the bird goes.</summary>
    public void Leaves(float speed, bool entering) {
        Make(Sound.Leaves, speed, entering);
        m_crownTimer = Mathf.Lerp(0.7f, 0.3f, Mathf.Clamp01(speed / 14f));
    }

    /// <summary>Hitting something ordinary - the thump and the wing rattle.</summary>
    public void Bump(Collider into, float speed) {
        m_bumpTimer = 0.35f;
        Make(Sound.Bump, speed, Wooden(into));
    }

    /// <summary>Hitting something hard - the stronger bump: a timber crack or a thud
    /// with a flurry.</summary>
    public void Crash(Collider into) {
        m_bumpTimer = 0.8f;
        Make(Sound.Crash, 0f, Wooden(into));
    }

    /// <summary>Coming down in water - the splash and a flurry.</summary>
    public void Water() => Make(Sound.Water, 0f, false);

    /// <summary>A call out to the flock - played here and sent to the other machines.</summary>
    public static void Call(RandomFlyingBird bird, int caws) {
        CawCut.Call(bird, bird.transform, caws);
        Send(bird.m_nview, Sound.Call, caws, false);
    }

    /// <summary>The alarm call - played here and sent to the other machines.</summary>
    public static void Alarm(RandomFlyingBird bird) {
        Sparrow.AlarmCall.Create(bird.transform.position, Quaternion.identity, bird.transform, 1f, -1, default);
        Send(bird.m_nview, Sound.Alarm, 0f, false);
    }

    /// <summary>Whether something struck is wood - a tree, a log or a wooden piece.</summary>
    static bool Wooden(Collider collider) {
        if (collider == null) {
            return false;
        }
        if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null) {
            return true;
        }
        WearNTear pieces = collider.GetComponentInParent<WearNTear>();
        return pieces != null && (pieces.m_materialType == WearNTear.MaterialType.Wood || pieces.m_materialType == WearNTear.MaterialType.HardWood);
    }

    // What happened, once: played here, and sent to the other machines to be acted out
    // there with their own copy of the clips.
    void Make(Sound sound, float value, bool flag) {
        Act(sound, value, flag);
        if (m_vanilla != null) {
            Send(m_vanilla.m_nview, sound, value, flag);
        }
    }

    static void Send(ZNetView nview, Sound sound, float value, bool flag) {
        if (nview == null || !nview.IsValid() || ZNet.instance == null || ZNet.instance.GetPeerConnections() == 0) {
            return;
        }
        nview.InvokeRPC(ZNetView.Everybody, Rpc, (int)sound | (flag ? 256 : 0), value);
    }

    void Act(Sound sound, float value, bool flag) {
        switch (sound) {
            case Sound.Landed:
                Play(s_steps, (Small ? 0.3f : 0.5f) * (flag ? 0.6f : 1f), Pitch * 0.9f);
                // And the flick of the wings as it comes together.
                Play(s_flaps, Small ? 0.05f : 0.08f, Pitch * 1.25f, 0.06f);
                break;
            case Sound.Hop:
                Play(s_steps, Small ? 0.2f : 0.35f, Pitch);
                break;
            case Sound.Leaves: {
                float amount = Mathf.Clamp01(value / 14f);
                Play(s_leaves, (flag ? 0.4f : 0.25f) * (0.3f + 0.7f * amount) * (Small ? 0.7f : 1f),
                    Pitch * UnityEngine.Random.Range(0.95f, 1.15f));
                break;
            }
            case Sound.Bump: {
                float speed = Mathf.Clamp01(value / CrashInto);
                Play(flag ? s_wood : s_thud, (flag ? 0.12f : 0.25f) * (0.4f + 0.6f * speed) * (Small ? 0.6f : 1f), Pitch * 1.3f);
                Play(s_flaps, 0.12f * speed, Pitch * 1.2f);
                break;
            }
            case Sound.Crash: {
                float scale = Small ? 0.6f : 1f;
                if (flag) {
                    Play(s_wood, 0.3f * scale, Pitch * 1.2f);
                }
                Play(s_thud, 0.6f * scale, Pitch * 1.25f);
                Play(s_flurry, 0.5f * scale, Pitch * 1.05f, 0.08f);
                break;
            }
            case Sound.Water:
                if (!Small) {
                    Play(s_bigSplash, 0.35f, 1.3f);
                }
                Play(s_splash, Small ? 0.5f : 0.7f, Small ? 1.1f : 0.85f);
                Play(s_flurry, Small ? 0.25f : 0.35f, Pitch * 1.1f, 0.15f);
                break;
            case Sound.Call:
                CawCut.Call(m_vanilla, m_vanilla.transform, (int)value);
                Note($"call {(int)value}");
                break;
            case Sound.Alarm:
                Sparrow.AlarmCall.Create(m_vanilla.transform.position, Quaternion.identity, m_vanilla.transform, 1f, -1, default);
                Note("alarm");
                break;
        }
    }

    /// <summary>The other side of the sound RPC - registered on every bird that comes to
    /// exist. Never its own: the sender has already played those.</summary>
    public static void Register(RandomFlyingBird bird) {
        ZNetView nview = bird.m_nview;
        if (nview == null || !nview.IsValid()) {
            return;
        }
        nview.Unregister(Rpc);
        nview.Register<int, float>(Rpc, (long sender, int what, float value) => Heard(bird, sender, what, value));
    }

    static void Heard(RandomFlyingBird bird, long sender, int what, float value) {
        if (bird == null || sender == ZDOMan.GetSessionID()) {
            return;
        }

        new BirdSounds(bird).Act((Sound)(what & 0xFF), value, (what & 256) != 0);
    }

    /// <summary>Birds that existed before the mod loaded.</summary>
    public static void RegisterLoaded() {
        foreach (IMonoUpdater instance in RandomFlyingBird.Instances) {
            if (instance is RandomFlyingBird bird) {
                Register(bird);
            }
        }
    }

    /// <summary>A spatial one-shot from a small object at the bird - silent with the
    /// volume setting at zero.</summary>
    void Play(AudioClip[] set, float volume, float pitch, float delay = 0f) {
        float level = Settings.MoveSounds.Value;
        if (level <= 0f || volume <= 0f) {
            return;
        }
        Load();
        if (set == null || set.Length == 0) {
            return;
        }
        AudioClip clip = set[UnityEngine.Random.Range(0, set.Length)];
        if (clip == null) {
            return;
        }
        GameObject go = new GameObject("Birdheim_MoveSound");
        go.transform.position = Body;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.outputAudioMixerGroup = s_mixer;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = Small ? 20f : 30f;
        source.dopplerLevel = 0f;
        source.bypassReverbZones = true;
        source.reverbZoneMix = 0f;
        source.volume = Mathf.Clamp01(volume * Louder * level);
        pitch *= UnityEngine.Random.Range(0.94f, 1.06f);
        source.pitch = pitch;
        if (delay > 0f) {
            source.PlayDelayed(delay);
        } else {
            source.Play();
        }
        Note($"{clip.name} vol={source.volume:F2} pitch={pitch:F2}{(delay > 0f ? $" +{delay:F2}s" : "")}");
        UnityEngine.Object.Destroy(go, delay + clip.length / pitch + 0.1f);
    }

    /// <summary>Remembered for the dump, what was asked of and what played - local only.</summary>
    public static readonly Queue<string> Recent = new Queue<string>();

    void Note(string what) {
        Recent.Enqueue($"{Time.time:F2} {(m_bird != null ? "" : "sent: ")}{what}");
        while (Recent.Count > 40) {
            Recent.Dequeue();
        }
    }

    // Sounds owned by Valheim prefabs - pulled from them and given to the source that plays.
    static AudioClip[] s_flaps, s_flurry, s_steps, s_leaves, s_splash, s_bigSplash, s_thud, s_wood;
    static AudioMixerGroup s_mixer;
    static bool s_loaded;

    static void Load() {
        if (s_loaded || ZNetScene.instance == null) {
            return;
        }
        s_loaded = true;
        s_flaps = Clips("Bat", "Flap_Wing");
        s_flurry = Clips("sfx_chicken_idle_wingflap");
        s_steps = Clips("sfx_chicken_footstep");
        s_leaves = Join(Clips("sfx_bush_hit"), Clips("sfx_barley_hit"));
        s_splash = Clips("fx_float_hitwater");
        s_bigSplash = Clips("sfx_land_water");
        s_thud = Clips("fx_sw_addflax", "Bodyfall");
        s_wood = Clips("sfx_gui_repairitem_workbench", "Hit_ImpactWood");
        BirdheimPlugin.Log.LogInfo($"bird sounds: flaps {s_flaps.Length}, flurry {s_flurry.Length}, steps {s_steps.Length}, leaves {s_leaves.Length}, " +
            $"splash {s_splash.Length}+{s_bigSplash.Length}, thud {s_thud.Length}, wood {s_wood.Length}, mixer {(s_mixer != null ? s_mixer.name : "none")}");
    }

    /// <summary>One sound prefab's clips, only those whose names start with the prefix
    /// when one is given; the first mixer group found is kept for playing them.</summary>
    static AudioClip[] Clips(string prefab, string startsWith = null) {
        GameObject obj = ZNetScene.instance.GetPrefab(prefab);
        if (obj == null) {
            BirdheimPlugin.Log.LogWarning($"bird sounds: no prefab {prefab}");
            return Array.Empty<AudioClip>();
        }
        List<AudioClip> result = new List<AudioClip>();
        foreach (ZSFX sound in obj.GetComponentsInChildren<ZSFX>(true)) {
            if (s_mixer == null) {
                AudioSource source = sound.GetComponent<AudioSource>();
                if (source != null) {
                    s_mixer = source.outputAudioMixerGroup;
                }
            }
            if (sound.m_audioClips == null) {
                continue;
            }
            foreach (AudioClip clip in sound.m_audioClips) {
                if (clip != null && (startsWith == null || clip.name.StartsWith(startsWith)) && !result.Contains(clip)) {
                    result.Add(clip);
                }
            }
        }
        return result.ToArray();
    }

    static AudioClip[] Join(AudioClip[] a, AudioClip[] b) {
        AudioClip[] result = new AudioClip[a.Length + b.Length];
        a.CopyTo(result, 0);
        b.CopyTo(result, a.Length);
        return result;
    }

    // The clips belong to the world that was loaded with them, and the next world's
    // prefabs are different objects with their own.
    public static void Unload() {
        foreach (IMonoUpdater instance in RandomFlyingBird.Instances) {
            if (instance is RandomFlyingBird bird && bird.m_nview != null) {
                bird.m_nview.Unregister(Rpc);
            }
        }
        s_loaded = false;
        s_flaps = s_flurry = s_steps = s_leaves = s_splash = s_bigSplash = s_thud = s_wood = null;
        s_mixer = null;
        Recent.Clear();
    }
}

/// <summary>
/// The body of a player on board a ship while the mind is flying.
///
/// While the mind is out, and for a while after it comes back, the body is held where it
/// stood on the deck and put back there when it strays from it or the deck jumps. The
/// ship it stands on is told to the other machines through the server-synced player data.
/// </summary>
internal static class BodyAboard {
    // The ship the body's been seen aboard, and where it stood on its deck.
    private static Ship s_ship;
    private static Vector3 s_spot;
    private static Vector3 s_shipWas;
    private const float After = 15f; // How long after the mind is back a body is still restored.
    private const float Slack = 1f;  // Ship-space gap opened before a body off its spot is corrected.
    private const float Jump = 2.5f; // How far the deck moves in one tick before it counts as a jump.

    // Where a body last stood on a ship's deck while the mind was home.
    private static Ship s_lastDeck;
    private static Vector3 s_lastSpot;
    private static float s_lastDeckAt = -99f;
    private const float DeckMemory = 2f; // How recently on a deck still counts after the mind flies off it.

    // When the mind was last out.
    private static float s_outAt = -99f;
    private static ZDOID s_shipZdo = ZDOID.None; // What the body's been seen on - saying why a ship is no longer there.

    /// <summary>
    /// Each simulated tick: holds the body on its ship, then tells the others which ship
    /// that is.
    /// </summary>
    public static void FixedUpdate() {
        Hold();
        Tell();
    }

    static void Hold() {
        Player local = Player.m_localPlayer;
        bool carried = BirdFlight.Active || Patches.Split;
        if (carried) {
            s_outAt = Time.time;
        } else if (local != null && local.m_body != null && !local.IsDead()) {
            Remember(local);
        }
        if (local == null || local.IsDead() || local.IsTeleporting() || local.IsAttached() || local.m_body == null || (!carried && Time.time - s_outAt > After)) {
            s_ship = null;
            return;
        }
        if (s_ship != null) {
            // A ship that was unloaded leaves a dead reference behind - dropped, with a
            // note of where its object is still known to be.
            if (s_ship.m_nview == null || !s_ship.m_nview.IsValid()) {
                ZDO lost = s_shipZdo != ZDOID.None ? ZDOMan.instance?.GetZDO(s_shipZdo) : null;
                BirdheimPlugin.Log.LogInfo($"the ship under the body is gone: its object {(lost != null ? $"still known at {lost.GetPosition():F0} (zone {ZoneSystem.GetZone(lost.GetPosition())}), {Vector3.Distance(lost.GetPosition(), local.transform.position):F0} m from the body" : "no longer known")}; body zone {ZoneSystem.GetZone(local.transform.position)}, second area {TwoAreas.Local}");
                s_ship = null;
            }
        }
        Rigidbody body = local.m_body;
        Ship standing = local.GetStandingOnShip();
        if (s_ship == null) {
            // Taken up only while the mind is out: the ship the body stands on, or the
            // deck it stood on moments before.
            if (!carried) {
                return;
            }
            if (standing != null) {
                s_ship = standing;
                s_spot = s_ship.transform.InverseTransformPoint(body.position);
            } else if (s_lastDeck != null && s_lastDeck.m_nview != null && s_lastDeck.m_nview.IsValid() && Time.time - s_lastDeckAt < DeckMemory) {
                s_ship = s_lastDeck;
                s_spot = s_lastSpot;
                BirdheimPlugin.Log.LogInfo($"body kept aboard {s_ship.name}: off its deck {Time.time - s_lastDeckAt:F1} s as the mind went out");
            } else {
                return;
            }
            s_shipWas = s_ship.transform.position;
            s_shipZdo = s_ship.m_nview.GetZDO().m_uid;
            return;
        } else {
            Transform deck = s_ship.transform;
            bool shifted = (deck.position - s_shipWas).sqrMagnitude > Jump * Jump;
            // Keeps following where the deck is now.
            s_shipWas = deck.position;
            // Where the body should stand on the deck now.
            Vector3 want = deck.TransformPoint(s_spot);
            bool stray = (body.position - want).sqrMagnitude >= Slack * Slack;
            // The mind is home and the deck steady: follow where the body stands, or let
            // go once it is off the deck.
            if (!carried && !shifted) {
                if (standing == s_ship) {
                    s_spot = deck.InverseTransformPoint(body.position);
                } else if (stray) {
                    // Off this deck some other way - nothing to put it back on any more.
                    s_ship = null;
                }
                return;
            }
            if (!stray && !shifted) {
                if (standing == s_ship) {
                    // Still standing where it stood, within the slack besides - no
                    // gap opened, nothing corrected.
                    s_spot = deck.InverseTransformPoint(body.position);
                }
                return;
            }
            BirdheimPlugin.Log.LogInfo($"body put back aboard {s_ship.name}: {Vector3.Distance(body.position, want):F1} m off{(shifted ? ", the deck jumped" : "")}{(carried ? "" : ", after the flight")}");
            // Just above the deck, moving with it.
            Vector3 on = want + Vector3.up * 0.05f;
            body.position = on;
            local.transform.position = on;
            body.linearVelocity = s_ship.m_body != null ? s_ship.m_body.GetPointVelocity(on) : Vector3.zero;
            // The fall height is measured from where the body is put back.
            local.m_maxAirAltitude = on.y;
            Physics.SyncTransforms();
        }
    }

    static void Remember(Player player) {
        Ship standing = player.GetStandingOnShip();
        if (standing == null) {
            return;
        }
        s_lastDeck = standing;
        s_lastSpot = standing.transform.InverseTransformPoint(player.m_body.position);
        s_lastDeckAt = Time.time;
    }

    // -- What another machine's simulation is told ------------------------------------------

    /// <summary>The ship this world's body is held aboard, as last told to the others.</summary>
    public static ZDO KeptShip { get; private set; }

    static void Tell() {
        ZDO ship = s_ship != null && s_ship.m_nview != null && s_ship.m_nview.IsValid() ? s_ship.m_nview.GetZDO() : null;
        if (ship == KeptShip) {
            return;
        }
        KeptShip = ship;
        if (ZNet.instance == null) {
            return;
        }
        var data = ZNet.instance.m_serverSyncedPlayerData;
        // Removing is the measure when no deck is there: a value left standing would be
        // sent on as though the ship were still there.
        if (ship == null) {
            data.Remove(ShipKey);
        } else {
            data[ShipKey] = $"{ship.m_uid.UserID}:{ship.m_uid.ID}";
        }
    }

    public const string ShipKey = "Birdheim.ship";

    /// <summary>The ship another player's body stands on, as their machine last said -
    /// null when it said no deck, or said one this machine does not know.</summary>
    public static ZDO ShipOf(ZNetPeer peer) {
        if (peer == null || ZDOMan.instance == null || !peer.m_serverSyncedPlayerData.TryGetValue(ShipKey, out string said)) {
            return null;
        }
        string[] part = said.Split(':');
        return part.Length == 2 && long.TryParse(part[0], out long user) && uint.TryParse(part[1], out uint id)
            ? ZDOMan.instance.GetZDO(new ZDOID(user, id))
            : null;
    }

    public static void Unload() {
        s_ship = null;
        s_lastDeck = null;
        Tell();
    }
}

/// <summary>
/// The weather where the body is while the mind flies the bird - read with Valheim's own
/// machinery for the body's biome and this environment period, with the last answer kept
/// while the period, biome and overrides stay the same.
/// </summary>
internal static class BodyWeather {
    // The answer for the spot, kept while it is still the same.
    private static long s_period = long.MinValue;
    private static Heightmap.Biome s_biome;
    private static bool s_ashlands, s_deepnorth;
    private static EnvSetup s_env;

    // When the camera last was on the bird, and how long after that the body's weather
    // is still shown while the environment catches up.
    private static float s_viewOutAt = float.MinValue;
    private const float SettleFor = 10f;

    /// <summary>The weather for the body's spot at this moment, as the environment tick
    /// there would select it - the forced or overriding one when one stands. Null where
    /// there is no weather to say - no environment manager or world generator, or a zero
    /// environment duration.</summary>
    public static EnvSetup At(Vector3 position) {
        EnvMan env = EnvMan.instance;
        if (env == null || WorldGenerator.instance == null || env.m_environmentDuration <= 0L) {
            return null;
        }
        if (!string.IsNullOrEmpty(env.m_forceEnv) || !string.IsNullOrEmpty(env.GetEnvironmentOverride())) {
            // The current environment is whatever these force.
            return env.GetCurrentEnvironment();
        }
        long period = (long)env.m_totalSeconds / env.m_environmentDuration;
        BiomeSector sector = WorldGenerator.instance.GetBiomeSector(position);
        bool ashlands = WorldGenerator.IsAshlands(position.x, position.z);
        bool deepnorth = WorldGenerator.IsDeepnorth(position.x, position.z);
        if (period == s_period && sector.Biome == s_biome && ashlands == s_ashlands && deepnorth == s_deepnorth) {
            return s_env;
        }
        EnvSetup result = null;
        UnityEngine.Random.State was = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        List<EnvEntry> available = env.GetAvailableEnvironments(sector);
        if (available != null && available.Count > 0) {
            result = env.SelectWeightedEnvironment(available);
            foreach (EnvEntry env1 in available) {
                // The Ashlands and Deep North overrides win over the weighted pick.
                if (env1.m_ashlandsOverride && ashlands) {
                    result = env1.m_env;
                }
                if (env1.m_deepnorthOverride && deepnorth) {
                    result = env1.m_env;
                }
            }
        }
        // Restored, so the world's own random draws go on where they were.
        UnityEngine.Random.state = was;
        s_period = period;
        s_biome = sector.Biome;
        s_ashlands = ashlands;
        s_deepnorth = deepnorth;
        s_env = result;
        return result;
    }

    /// <summary>Whether the body's weather should be shown instead of the camera's: while
    /// the camera is on the bird, and after it leaves until the current environment has
    /// caught up with the body's, for at most SettleFor seconds.</summary>
    public static bool Swapped(Vector3 body, out EnvSetup env) {
        env = null;
        if (BirdFlight.CameraOnBird) {
            s_viewOutAt = Time.time;
        } else if (Time.time - s_viewOutAt > SettleFor) {
            return false;
        }
        env = At(body);
        if (env == null) {
            return false;
        }
        if (BirdFlight.CameraOnBird) {
            return true;
        }
        EnvMan envMan = EnvMan.instance;
        EnvSetup current = envMan.m_nextEnv == null ? envMan.GetCurrentEnvironment() : null;
        bool settled = current != null && current.m_name == env.m_name;
        if (settled) {
            s_viewOutAt = float.MinValue;
        }
        return !settled;
    }

    /// <summary>Whether the camera has left the bird and the weather is still catching up.</summary>
    public static bool Settling => !BirdFlight.CameraOnBird && Time.time - s_viewOutAt <= SettleFor;

    public static bool Cold(EnvSetup env) => env.m_isCold || (env.m_isColdAtNight && !EnvMan.IsDay());

    public static bool Freezing(EnvSetup env) => env.m_isFreezing || (env.m_isFreezingAtNight && !EnvMan.IsDay());

    public static void Clear() {
        s_period = long.MinValue;
    }
}
