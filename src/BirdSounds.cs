/*
 * Plays short positional movement sounds for a bird companion and relays each one to peers. It
 * also keeps the local player's body fixed to a ship while they fly as a bird, and works out the
 * weather at the bird's position. Clips come from vanilla prefabs on first use. Make plays a sound
 * through Act and then sends it as one RPC, and Heard on each receiving peer wraps the same bird
 * in a new BirdSounds and runs Act again. BodyAboard runs each physics step, pinning the body to a
 * point in ship space and publishing that ship's ZDO id, while BodyWeather reruns the game's
 * seeded weather pick for a position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

using MagicaCloth2;

namespace Birdheim;

// Flaps at low volume, footsteps, leaves, thuds and splashes - all from the
// vanilla prefabs that already carry them.
/// <summary>
/// The voices of the bird in flight.
///
/// Everything is echoed to the other machines and remembered in Recent for the dump.
/// </summary>
internal sealed class BirdSounds {
    /// <summary>
    /// Clip sets shared by every instance: null until Load has run, and null again after Unload, so
    /// the next Play loads them afresh.
    /// </summary>
    private static AudioClip[] s_flaps, s_flurry, s_steps, s_leaves, s_splash, s_bigSplash, s_thud, s_wood;
    /// <summary>
    /// The mixer group of the first vanilla sound source Clips meets, which every speaker made in
    /// Play is routed through.
    /// </summary>
    private static UnityEngine.Audio.AudioMixerGroup s_mixer;
    private static bool s_loaded;

    // Our own RPC so a peer with the mod hears the same jump the one that landed did.
    public const string Rpc = "Birdheim_Sound";

    // The vanilla levels are quiet even on maximum, and the bird a third of the size.
    private const float Louder = 1.5f;

    /// <summary>
    /// Null when the instance was built by Heard for a received sound, so Wingbeat and Moved, which
    /// read m_bird.Flight, only work on an instance built from a Companion.
    /// </summary>
    private readonly Companion m_bird;
    private readonly RandomFlyingBird m_vanilla;
    private readonly Species m_kind;

    /// <summary>
    /// Countdowns in seconds, lowered by Moved each step; m_inCrown holds last step's answer so
    /// that entering a crown sounds at once instead of waiting for the timer.
    /// </summary>
    private float m_crownTimer, m_bumpTimer;
    private bool m_inCrown;

    /// <summary>
    /// Contact speed into a surface above which Moved plays a crash; Act also divides a bump's
    /// speed by it to get the bump's strength.
    /// </summary>
    public const float CrashInto = 7.5f;

    public BirdSounds(Companion bird) {
        m_bird = bird;
        m_vanilla = bird.GetComponent<RandomFlyingBird>();
        m_kind = bird.Kind;
    }

    // What the RPC has to work from: the real bird if we have it, else a crow.
    private BirdSounds(RandomFlyingBird bird) {
        m_vanilla = bird;
        // A bird whose species can't be told from its object is voiced as a crow.
        m_kind = Species.Of(bird.gameObject) ?? Species.Crow;
    }

    private bool Small => m_kind == Species.Sparrow;

    // Formant pitch: the same wing starts on a crow and squeaks on a sparrow.
    private float Pitch => Small ? 1.45f : 1f;

    // Where the bird's head is, not its feet - otherwise every sound comes from the ground.
    private Vector3 Body => m_bird != null
        ? m_bird.Body
        : m_vanilla.transform.position + m_vanilla.transform.rotation * m_kind.ModelOffset;

    /// <summary>One wing beat, louder on a strong or pushing beat.</summary>
    public void Wingbeat() {
        // For example, a crow on a strong beat gets 0.28 × 1.7 = 0.476, which Play raises by
        // Louder to about 0.71 at full setting.
        float pitch = Small ? 1.75f : m_kind == Species.Gull ? 0.8f : 1f;
        float volume = (Small ? 0.18f : m_kind == Species.Gull ? 0.3f : 0.28f)
            * (m_bird.Flight.StrongBeat ? 1.7f : m_bird.Flight.Pushing ? 1.3f : 1f);
        Play(s_flaps, volume, pitch);
    }

    public void Landed(bool shoulder) => Make(Sound.Landed, shoulder: shoulder);
    public void Hop()                 => Make(Sound.Hop);

    /// <summary>Movement noises - bushes while flying through them, thuds against them.</summary>
    public void Moved(float dt, bool inCrown, Companion.Contact contact) {
        float speed = m_bird.Flight.Speed;

        // Both timers run down every step, even while nothing is touched, so a new contact after a
        // quiet spell sounds at once.
        m_crownTimer -= dt;
        m_bumpTimer -= dt;

        // Leaves sound on entering a crown, then again each time the timer runs out while still
        // inside; at 2 speed or less nothing rustles.
        if (inCrown && (!m_inCrown || m_crownTimer <= 0f) && speed > 2f) {
            Leaves(speed, entering: !m_inCrown);
        }

        m_inCrown = inCrown;

        // One impact sound per cooldown window: Bump and Crash set m_bumpTimer, so a bird scraping
        // along a wall doesn't thud every step.
        if (!contact.Hit || m_bumpTimer > 0f) return;

        if (contact.Into > CrashInto) {
            Crash(contact.Collider);
        } else if (!(contact.Normal.y > 0.7f && contact.Speed < 6f) && contact.Into >= Louder) {
            // A slow settle - onto a branch or the ground - makes no bump; the
            // rustling is for going through, and a hard one is the crash's thud.
            Bump(contact.Collider, contact.Into);
        }
    }

    public void Leaves(float speed, bool entering) {
        Make(Sound.Leaves, speed, entering);
        // Faster flight repeats sooner: at speed 7 the gap is Lerp(0.7, 0.3, 0.5) = 0.5 s, and
        // from speed 14 up it stays at 0.3 s.
        m_crownTimer = Mathf.Lerp(0.7f, 0.3f, Mathf.Clamp01(speed / 14f));
    }

    public void Bump(Collider into, float speed) {
        // A crash holds off further impacts longer (0.8 s) than a bump (0.35 s).
        m_bumpTimer = 0.35f;
        Make(Sound.Bump, speed, Wooden(into));
    }

    public void Crash(Collider into) {
        m_bumpTimer = 0.8f;
        Make(Sound.Crash, shoulder: Wooden(into));
    }

    public void Water() => Make(Sound.Water);

    /// <summary>The caws - vanilla's own, and sent to everyone with the mod.</summary>
    public static void Call(RandomFlyingBird bird, int caws) {
        // Static because it is called with the vanilla bird alone; the caw plays here and the
        // count goes out as the RPC value.
        CawCut.Call(bird, bird.transform, caws);
        Send(bird.m_nview, Sound.Call, caws);
    }

    /// <summary>The alarm whistle, heard here and sent on.</summary>
    public static void Alarm(RandomFlyingBird bird) {
        Sparrow.AlarmCall.Create(bird.transform.position, Quaternion.identity, bird.transform, 1f, -1, default);
        Send(bird.m_nview, Sound.Alarm);
    }

    /// <summary>The healing effect on the player, noted for the monitor and sent on.</summary>
    public static void Heal(Companion bird, Player player, float seconds) {
        HealFx.Play(player, seconds);
        Recent.Enqueue($"{Time.time:F2} heal {seconds:0.0}");
        while (Recent.Count > 40) Recent.Dequeue();
        // The note is written directly because there is no instance to call Note on; without a
        // bird nothing is sent.
        if (bird != null) Send(bird.GetComponent<RandomFlyingBird>()?.m_nview, Sound.Heal, seconds);
    }

    /// <summary>
    /// Trees, logs and built pieces of wood or hardwood count as wooden, which picks the wood knock
    /// over the plain thud.
    /// </summary>
    private static bool Wooden(Collider collider) {
        if (collider == null) return false;

        if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null) return true;

        var nailed = collider.GetComponentInParent<WearNTear>();
        return nailed != null && (nailed.m_materialType == WearNTear.MaterialType.Wood
            || nailed.m_materialType == WearNTear.MaterialType.HardWood);
    }

    /// <summary>Heard right away, and sent to everyone with the mod.</summary>
    private void Make(Sound sound, float value = 0f, bool shoulder = false) {
        // Plays locally first, then sends; Heard drops the echo from our own session, so the
        // sender never hears a sound twice.
        Act(sound, value, shoulder);
        if (m_vanilla != null) Send(m_vanilla.m_nview, sound, value, shoulder);
    }

    private static void Send(ZNetView nview, Sound sound, float value = 0f, bool shoulder = false) {
        // In single player, or with no peers connected, nothing is sent.
        if (nview == null || !nview.IsValid() || ZNet.instance == null || ZNet.instance.GetPeerConnections() == 0) return;
        // Sound and flag travel in one int: a wooden bump, Bump (3) with the flag, goes as 3 | 256
        // = 259.
        nview.InvokeRPC(ZNetView.Everybody, Rpc, (int)sound | (shoulder ? Flag : 0), value);
    }

    /// <summary>
    /// Turns a sound kind into clips, volumes and pitches; the flag means shoulder for a landing
    /// and wood for leaves' entering, bump and crash.
    /// </summary>
    private void Act(Sound sound, float value, bool flag) {
        switch (sound) {
            case Sound.Landed:
                // The thump under the feet; the wings too, where whoever watches sees them.
                Play(s_steps, (Small ? 0.3f : 0.5f) * (flag ? 0.6f : 1f), Pitch * 0.9f);
                Play(s_flaps, Small ? 0.05f : 0.08f, Pitch * 1.25f, 0.06f);
                break;

            case Sound.Hop:
                Play(s_steps, Small ? 0.2f : 0.35f, Pitch);
                break;

            case Sound.Leaves: {
                // Speed 7 gives strength 0.5 and a factor 0.3 + 0.35 = 0.65, so a crow entering a
                // crown plays at 0.4 × 0.65 = 0.26.
                float strength = Mathf.Clamp01(value / 14f);
                Play(s_leaves, (flag ? 0.4f : 0.25f) * (0.3f + 0.7f * strength) * (Small ? 0.7f : 1f),
                    Pitch * UnityEngine.Random.Range(0.95f, 1.15f));
                break;
            }

            case Sound.Bump: {
                // An impact at 3 into the surface gives strength 0.4: a plain thud at 0.25 × (0.4
                // + 0.24) = 0.16, and a wing flurry at 0.048.
                float strength = Mathf.Clamp01(value / CrashInto);
                Play(flag ? s_wood : s_thud, (flag ? 0.12f : 0.25f) * (0.4f + 0.6f * strength) * (Small ? 0.6f : 1f), Pitch * 1.3f);
                Play(s_flaps, 0.12f * strength, Pitch * 1.2f);
                break;
            }

            case Sound.Crash: {
                float size = Small ? 0.6f : 1f;
                if (flag) Play(s_wood, 0.3f * size, Pitch * 1.2f);
                Play(s_thud, 0.6f * size, Pitch * 1.25f);
                Play(s_flurry, 0.5f * size, Pitch * 1.05f, 0.08f);
                break;
            }

            case Sound.Water: {
                // Only the larger birds add the heavy splash; a sparrow's splash is also pitched
                // higher.
                if (!Small) Play(s_bigSplash, 0.35f, 1.3f);
                Play(s_splash, Small ? 0.5f : 0.7f, Small ? 1.1f : 0.85f);
                Play(s_flurry, Small ? 0.25f : 0.35f, Pitch * 1.1f, 0.15f);
                break;
            }

            case Sound.Call:
                // Runs on receivers, where value carries the caw count sent by Call.
                CawCut.Call(m_vanilla, m_vanilla.transform, (int)value);
                Note($"call {(int)value}");
                break;

            case Sound.Alarm:
                Sparrow.AlarmCall.Create(m_vanilla.transform.position, Quaternion.identity, m_vanilla.transform, 1f, -1, default);
                Note("alarm");
                break;

            case Sound.Heal: {
                // The healed player is found by the owner id stored on the bird's ZDO; with no
                // view, no ZDO or an owner of zero, only the note is written.
                ZDO zdo = m_vanilla.m_nview != null && m_vanilla.m_nview.IsValid() ? m_vanilla.m_nview.GetZDO() : null;
                long owner = zdo != null ? zdo.GetLong("Birdheim_owner", 0L) : 0L;
                foreach (Player player in Player.GetAllPlayers())
                    if (player != null && owner != 0L && player.GetPlayerID() == owner) HealFx.Play(player, value);
                Note($"heal {value:0.0}");
                break;
            }
        }
    }

    /// <summary>Hooked on everyone's birds on arrival, not only on ours.</summary>
    public static void Register(RandomFlyingBird bird) {
        // Birds without a valid view get no handler; they can't receive RPCs.
        ZNetView nview = bird.m_nview;
        if (nview == null || !nview.IsValid()) return;

        // Unregistering first means a bird hooked on arrival and again by RegisterLoaded ends up
        // with one handler.
        nview.Unregister(Rpc);
        nview.Register<int, float>(Rpc, (sender, what, value) => Heard(bird, sender, what, value));
    }

    private static void Heard(RandomFlyingBird bird, long sender, int what, float value) {
        // InvokeRPC to everybody reaches the sender too, and the sender has already played the
        // sound in Make or the static callers.
        if (bird == null || sender == ZDOMan.GetSessionID()) return;
        // Undoes the packing in Send: 259 & 0xFF = 3 is Bump, and 259 & 256 sets the flag.
        new BirdSounds(bird).Act((Sound)(what & 0xFF), value, (what & Flag) != 0);
    }

    /// <summary>Hooks the ones already loaded, for when the patch went in late.</summary>
    public static void RegisterLoaded() {
        foreach (var instance in RandomFlyingBird.Instances) {
            if (instance is RandomFlyingBird bird) Register(bird);
        }
    }

    // What goes over the wire - who it was heard as comes from the bird itself.
    private enum Sound { Landed, Hop, Leaves, Bump, Crash, Water, Call, Alarm, Heal }

    /// <summary>
    /// One bit above the byte the sound kind uses, so kinds up to 255 never collide with it.
    /// </summary>
    private const int Flag = 1 << 8;

    /// <summary>Where our own sounds land, for the monitor.</summary>
    public static readonly Queue<string> Recent = new();

    // Our own speaker, from wherever the caller is. One from a set at random - none
    // of the files are ours, they're the cloth's and the stone's and the log's.
    private void Play(AudioClip[] set, float volume, float pitch, float delay = 0f) {
        // A setting of zero silences every sound, and the clips are never even loaded.
        float knob = Settings.MoveSounds.Value;
        if (knob <= 0f || volume <= 0f) return;

        // Loading waits for the first sound, because the prefabs only exist once ZNetScene does.
        Load();
        if (set == null || set.Length == 0) return;

        // A set with nulls, or one left empty because a prefab was missing, quietly plays nothing.
        var clip = set[UnityEngine.Random.Range(0, set.Length)];
        if (clip == null) return;

        var place = new GameObject("Birdheim_MoveSound");
        place.transform.position = Body;
        var speaker = place.AddComponent<AudioSource>();
        speaker.clip = clip;
        speaker.outputAudioMixerGroup = s_mixer;
        speaker.spatialBlend = 1f;
        speaker.rolloffMode = AudioRolloffMode.Linear;
        speaker.minDistance = 2f;
        speaker.maxDistance = Small ? 20f : 30f;
        // Otherwise the bird carrying it moving fast is heard pitched up like a siren.
        speaker.dopplerLevel = 0f;
        // The echo in a cave is the cave's, not a bird's five metres from the wall.
        speaker.bypassReverbZones = true;
        speaker.reverbZoneMix = 0f;
        // Final volume is the requested one × 1.5 × setting, capped at 1: 0.476 at full setting
        // gives 0.714.
        speaker.volume = Mathf.Clamp01(volume * Louder * knob);
        // A ±6% jitter keeps repeated beats from sounding identical; the jittered value is also
        // what the lifetime is worked out from.
        pitch *= UnityEngine.Random.Range(0.94f, 1.06f);
        speaker.pitch = pitch;

        if (delay > 0f) speaker.PlayDelayed(delay);
        else speaker.Play();

        Note($"{clip.name} vol={speaker.volume:F2} pitch={pitch:F2}{(delay > 0f ? $" +{delay:F2}s" : "")}");
        // The object outlives the clip by its delay plus its length at that pitch: a 1 s clip at
        // pitch 1.25 with no delay is gone after 0.9 s.
        UnityEngine.Object.Destroy(place, delay + clip.length / pitch + 0.1f);
    }

    private void Note(string what) {
        // Received sounds, played on an instance without a Companion, are marked "sent:"; the log
        // keeps the newest 40 lines.
        Recent.Enqueue($"{Time.time:F2} {(m_bird != null ? "" : "sent: ")}{what}");
        while (Recent.Count > 40) Recent.Dequeue();
    }

    // The vanilla bat's wings - they're tiny too - and other vanilla prefabs' sounds.
    private static void Load() {
        // s_loaded is set before any lookup, so a prefab missing now stays an empty set and is not
        // searched for again until Unload.
        if (s_loaded || ZNetScene.instance == null) return;
        s_loaded = true;

        s_flaps     = Clips("Bat", "Flap_Wing");
        s_flurry    = Clips("sfx_chicken_idle_wingflap");
        s_steps     = Clips("sfx_chicken_footstep");
        s_leaves    = Join(Clips("sfx_bush_hit"), Clips("sfx_barley_hit"));
        s_splash    = Clips("fx_float_hitwater");
        s_bigSplash = Clips("sfx_land_water");
        s_thud      = Clips("fx_sw_addflax", "Bodyfall");
        s_wood      = Clips("sfx_gui_repairitem_workbench", "Hit_ImpactWood");
        BirdheimPlugin.Log.LogInfo($"bird sounds: flaps {s_flaps.Length}, flurry {s_flurry.Length}, steps {s_steps.Length}, leaves {s_leaves.Length}, " +
            $"splash {s_splash.Length}+{s_bigSplash.Length}, thud {s_thud.Length}, wood {s_wood.Length}, mixer {(s_mixer != null ? s_mixer.name : "none")}");
    }

    private static AudioClip[] Clips(string prefab, string startsWith = null) {
        var source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null) {
            BirdheimPlugin.Log.LogWarning($"bird sounds: no prefab {prefab}");
            return new AudioClip[0];
        }

        var found = new List<AudioClip>();

        foreach (var sfx in source.GetComponentsInChildren<ZSFX>(true)) {
            // Taken from whichever prefab is loaded first that has a source, here the bat's wings.
            if (s_mixer == null) {
                var mixed = sfx.GetComponent<AudioSource>();
                if (mixed != null) s_mixer = mixed.outputAudioMixerGroup;
            }

            if (sfx.m_audioClips == null) continue;

            foreach (var clip in sfx.m_audioClips) {
                if (clip == null) continue;
                // startsWith narrows a prefab's clips to those whose names begin with it; a clip
                // shared by several sources is kept once.
                if (startsWith != null && !clip.name.StartsWith(startsWith)) continue;
                if (!found.Contains(clip)) found.Add(clip);
            }
        }

        return found.ToArray();
    }

    private static AudioClip[] Join(AudioClip[] a, AudioClip[] b) {
        var all = new AudioClip[a.Length + b.Length];
        a.CopyTo(all, 0);
        b.CopyTo(all, a.Length);
        return all;
    }

    /// <summary>Unhooks the RPC and forgets the clips.</summary>
    public static void Unload() {
        // Handlers are only removed from birds still in the instance list.
        foreach (var instance in RandomFlyingBird.Instances) {
            if (instance is RandomFlyingBird bird && bird.m_nview != null) bird.m_nview.Unregister(Rpc);
        }

        s_loaded = false;
        s_wood = s_thud = s_bigSplash = s_splash = s_leaves = s_steps = s_flurry = s_flaps = null;
        s_mixer = null;
        Recent.Clear();
    }
}

/// <summary>Wherever you are while you're a bird -&gt; you stay on it. (on shoulders it's snapped on the pet already.)</summary>
internal static class BodyAboard {
    /// <summary>
    /// s_ship is the ship we are held on as a bird; s_spot is in that ship's local space, so it
    /// moves and turns with the hull.
    /// </summary>
    private static Ship s_ship;       // null until we're on one
    private static Ship s_seat;       // the ship we sit in, if any
    private static Vector3 s_spot;    // where we stand on it, in its own space
    private static Vector3 s_shipWas; // where it was - we stand still while it moves

    // Out of the bird, keep to the ship for a moment longer.
    private const float After = 15f;
    // A floor doesn't stand still - it rides the keel and flexes as we walk across it -
    // and bird movement floats us.
    private const float Slack = 1f;
    // More than this and it was us flying, not the floor.
    private const float Jump = 2.5f;

    /// <summary>
    /// s_outAt is when we last flew; s_lastDeck and s_lastSpot remember the deck we last stood on
    /// while walking, for up to DeckMemory seconds.
    /// </summary>
    private static float s_outAt = -99f, s_lastDeckAt = -99f;
    private static Ship s_lastDeck;
    private static Vector3 s_lastSpot;
    private const float DeckMemory = 2f;

    public const string ShipKey = "Birdheim.ship";

    /// <summary>
    /// The held ship's ZDO id, taken when it is picked up.
    /// </summary>
    private static ZDOID s_shipZdo = ZDOID.None;

    /// <summary>Once per physics step.</summary>
    public static void FixedUpdate() {
        // Hold first, so Tell publishes the ship this step settled on.
        Hold();
        Tell();
    }

    /// <summary>The ship we stand on as a bird, or sit in, for the other players to read.</summary>
    public static ZDO KeptShip { get; private set; }

    private static void Tell() {
        // A ship we are held on wins over the one we sit in.
        Ship wanted = s_ship != null ? s_ship : s_seat;

        ZDO now = wanted != null && wanted.m_nview != null && wanted.m_nview.IsValid() ? wanted.m_nview.GetZDO() : null;
        // Synced data is only written when the answer changes, not every step.
        if (now == KeptShip) return;

        KeptShip = now;
        if (ZNet.instance == null) return;

        var mine = ZNet.instance.m_serverSyncedPlayerData;
        // The ship goes out as "user:id" of its ZDOID, which ShipOf reads back.
        if (now == null) mine.Remove(ShipKey);
        else mine[ShipKey] = now.m_uid.UserID + ":" + now.m_uid.ID;
    }

    /// <summary>Their ship, read from the data their client synced.</summary>
    public static ZDO ShipOf(ZNetPeer peer) {
        // No peer, no ZDOMan or no entry all give null.
        if (peer == null || ZDOMan.instance == null || !peer.m_serverSyncedPlayerData.TryGetValue(ShipKey, out string text)) return null;

        ZDO found = null;
        string[] parts = text.Split(':');
        // Text that doesn't split into exactly two parts, or doesn't parse, gives null, as does an
        // id whose ZDO isn't known here.
        if (parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint id))
            found = ZDOMan.instance.GetZDO(new ZDOID(user, id));

        return found;
    }

    public static void Unload() {
        s_ship = null;
        s_seat = null;
        s_lastDeck = null;
        // Tell after clearing drops the key from the synced data if one was published.
        Tell();
    }

    private static void Hold() {
        Player me = Player.m_localPlayer;
        // The body is held while flying and for After seconds after it; while walking, Remember
        // keeps noting the deck under us.
        bool flying = BirdFlight.Active || Patches.Split;
        if (flying) s_outAt = Time.time;
        else if (me != null && me.m_body != null && !me.IsDead()) Remember(me);

        // Only for a bird: otherwise we'd be stuck wherever a ship is parked.
        s_seat = me != null && !me.IsDead() && (flying || Time.time - s_outAt <= After) ? SeatShip(me) : null;

        // Teleporting, sitting or being dead always release the held ship; outside flight and its
        // grace period so does everything.
        if (me == null || me.IsDead() || me.IsTeleporting() || me.IsAttached() || me.m_body == null || !flying && Time.time - s_outAt > After)
            { s_ship = null; return; }

        // The ship's view went away: let go of it.
        if (s_ship != null && (s_ship.m_nview == null || !s_ship.m_nview.IsValid())) {
            ZDO lost = s_shipZdo != ZDOID.None ? ZDOMan.instance?.GetZDO(s_shipZdo) : null;
            BirdheimPlugin.Log.LogInfo($"the ship under the body is gone: its object {(lost != null ? $"still known at {lost.GetPosition():F0} (zone {ZoneSystem.GetZone(lost.GetPosition())}), {Vector3.Distance(lost.GetPosition(), me.transform.position):F0} m from the body" : "no longer known")}; body zone {ZoneSystem.GetZone(me.transform.position)}, second area {TwoAreas.Local}");
            s_ship = null;
        }

        Rigidbody body = me.m_body;
        // The ship under the body this step, or null.
        Ship under = me.GetStandingOnShip();

        if (s_ship == null) {
            // A hold only ever starts in flight: from the ship under us, or from a deck we walked
            // on within the last two seconds, so stepping off just before turning into the bird
            // still counts.
            if (!flying) return;

            if (under != null) {
                s_ship = under;
                s_spot = s_ship.transform.InverseTransformPoint(body.position);
            } else if (s_lastDeck != null && s_lastDeck.m_nview != null && s_lastDeck.m_nview.IsValid() && Time.time - s_lastDeckAt < DeckMemory) {
                s_ship = s_lastDeck;
                s_spot = s_lastSpot;
                BirdheimPlugin.Log.LogInfo($"body kept aboard {s_ship.name}: off its deck {Time.time - s_lastDeckAt:F1} s as the mind went out");
            } else return;

            // Noting the hull's position now makes the next step's moved check compare against
            // this one.
            s_shipWas = s_ship.transform.position;
            s_shipZdo = s_ship.m_nview.GetZDO().m_uid;
            return;
        }

        var hull = s_ship.transform;
        // A hull that jumped more than 2.5 since the last step (squared, 6.25) counts as a move of
        // its own, and the body is put back on its spot.
        bool moved = (hull.position - s_shipWas).sqrMagnitude > Jump * Jump; // us, or first light
        s_shipWas = hull.position;
        Vector3 stands = hull.TransformPoint(s_spot);
        // Slack is compared with a squared distance; at 1 that is one metre from the spot.
        bool drifted = (body.position - stands).sqrMagnitude >= Slack;

        // Off -> go by the hull, so being carried off a deck doesn't snap us back onto it.
        if (!flying && !moved) {
            // Walking after flight: follow the body while it stands on this ship, and let go once
            // it is off it and a metre away.
            if (under == s_ship) s_spot = hull.InverseTransformPoint(body.position);
            else if (drifted) s_ship = null;
            return;
        }

        // We stand on the floorboards -> leave them alone, or we'd be snapped back to
        // where they stood last frame every frame, which the player-mover reads as a jump.
        if (!drifted && !moved) {
            // Still on the spot: only refresh it while standing on this ship, so slow walking
            // across the deck is kept.
            if (under == s_ship) s_spot = hull.InverseTransformPoint(body.position);
            return;
        }

        BirdheimPlugin.Log.LogInfo($"body put back aboard {s_ship.name}: {Vector3.Distance(body.position, stands):F1} m off{(moved ? ", the deck jumped" : "")}{(flying ? "" : ", after the flight")}");
        // Set 5 cm above the spot, given the hull's own velocity at that point so it rides along,
        // and with the fall height reset there.
        Vector3 at = stands + Vector3.up * 0.05f;
        body.position = at;
        me.transform.position = at;
        body.linearVelocity = s_ship.m_body != null ? s_ship.m_body.GetPointVelocity(at) : Vector3.zero;
        me.m_maxAirAltitude = at.y; // or the fall is measured from the jump-off
        // Pushes the moved transforms into physics now, so this step's contacts see the body where
        // it was put.
        Physics.SyncTransforms();
    }

    private static Ship SeatShip(Player player) {
        // Only a seat whose attach point lies under a ship with a valid view counts.
        if (!player.IsAttached()) return null;

        Transform there = player.GetAttachPoint();
        Ship ship = there != null ? there.GetComponentInParent<Ship>() : null;
        return ship != null && ship.m_nview != null && ship.m_nview.IsValid() ? ship : null;
    }

    private static void Remember(Player player) {
        Ship deck = player.GetStandingOnShip();
        if (deck == null) return;

        // Stored in deck space, so the spot stays right while the ship sails on.
        s_lastDeck = deck;
        s_lastSpot = deck.transform.InverseTransformPoint(player.m_body.position);
        s_lastDeckAt = Time.time;
    }
}

/// <summary>A bird carries its weather with it - otherwise sitting on a player changes it.
/// Outside, weather is a function of place and clock, so ours is too: one copy of it.</summary>
internal static class BodyWeather {
    public static EnvSetup At(Vector3 position) {
        EnvMan em = EnvMan.instance;
        // Null means no answer: with no manager, no world generator or a zero duration, the caller
        // keeps the game's own weather.
        if (em == null || WorldGenerator.instance == null || em.m_environmentDuration <= 0L) return null;
        // Someone else set the weather outright (vanilla console, or "forced" in
        // a config mod): ignoring that would walk birds under rain and sun alike.
        if (!string.IsNullOrEmpty(em.m_forceEnv) || !string.IsNullOrEmpty(em.GetEnvironmentOverride()))
            return em.GetCurrentEnvironment();

        // The weather period is whole seconds over duration; 2500 s with a 666 s duration is
        // period 3.
        long period = (long)em.m_totalSeconds / em.m_environmentDuration;
        BiomeSector sector = WorldGenerator.instance.GetBiomeSector(position, false);
        bool ash = WorldGenerator.IsAshlands(position.x, position.z);
        bool deep = WorldGenerator.IsDeepnorth(position.x, position.z);

        // The cache answers only while period, biome and both overrides all match the last call.
        if (period == s_period && sector.Biome == s_biome && ash == s_ashlands && deep == s_deepnorth) return s_env;

        // Vanilla's own picker seeds the world random with the period and
        // changes the set it picks from by where this is: the biome stream,
        // and the ashlands and deepnorth overrides after it. An overridden place
        // draws a different pool - so answers for one are never borrowed from
        // another of a different class just because the biome was the same.
        EnvSetup picked = null;
        // Seeding with the period makes the pick the same for everyone in that period; the old
        // state is put back afterwards so other users of Unity's random aren't disturbed.
        UnityEngine.Random.State kept = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        var group = em.GetAvailableEnvironments(sector);
        if (group != null && group.Count > 0) {
            picked = em.SelectWeightedEnvironment(group);
            foreach (var entry in group) {
                // The last matching override entry in the group wins, and in one entry deepnorth
                // is checked after ashlands.
                if (entry.m_ashlandsOverride && ash) picked = entry.m_env;
                if (entry.m_deepnorthOverride && deep) picked = entry.m_env;
            }
        }
        UnityEngine.Random.state = kept;

        // A null pick is cached too, so an empty group isn't looked up again until the key
        // changes.
        s_period = period; s_biome = sector.Biome; s_ashlands = ash; s_deepnorth = deep; s_env = picked;
        return picked;
    }

    private static long s_period = long.MinValue;
    private static Heightmap.Biome s_biome;
    private static bool s_ashlands, s_deepnorth;
    private static EnvSetup s_env;

    /// <summary>The weather at the bird's body while the camera is on the bird, and for a
    /// while after it, until the game's own weather has caught up with it.</summary>
    public static bool Swapped(Vector3 body, out EnvSetup env) {
        env = null;
        // While the camera is on the bird, the hand-off clock keeps resetting; once off, the
        // bird's weather holds for up to SettleFor seconds.
        if (BirdFlight.CameraOnBird) s_viewOutAt = Time.time;
        else if (Time.time - s_viewOutAt > SettleFor) return false;

        // Null from At gives up the swap at once.
        env = At(body);
        if (env == null) return false;
        if (BirdFlight.CameraOnBird) return true;

        // Still ours until the climb-out has finished: the outgoing blend is a
        // weighted mix of two set-ups read every frame, not outgoing weights and
        // an all-clear zero on the same frame.
        EnvMan em = EnvMan.instance;
        // Done when the game has no blend pending and its current set-up has the same name as the
        // bird's.
        bool done = em.m_nextEnv == null && em.GetCurrentEnvironment() is {} current && current.m_name == env.m_name;
        // float.MinValue puts the clock far past SettleFor, which also ends Settling.
        if (done) s_viewOutAt = float.MinValue;

        return !done;
    }

    // How long to keep a hand-off open.
    private const float SettleFor = 10f;
    /// <summary>
    /// Last time the camera was on the bird; starting at float.MinValue means no hand-off is open.
    /// </summary>
    private static float s_viewOutAt = float.MinValue;

    /// <summary>
    /// True during the open hand-off, even after Swapped has found it done, until the ten seconds
    /// have passed.
    /// </summary>
    public static bool Settling => !BirdFlight.CameraOnBird && Time.time - s_viewOutAt <= SettleFor;

    /// <summary>Cold or freezing, always or only at night, as the set-up says.</summary>
    public static bool Cold(EnvSetup env) => env.m_isCold || env.m_isColdAtNight && !EnvMan.IsDay();
    /// <summary>
    /// Same rule as Cold: the night-only flag only counts while it isn't day.
    /// </summary>
    public static bool Freezing(EnvSetup env) => env.m_isFreezing || env.m_isFreezingAtNight && !EnvMan.IsDay();

    // Forgets the cached answer.
    public static void Clear() => s_period = long.MinValue;
}
