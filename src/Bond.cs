using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Birdheim;

internal static class Bond
{
    // On the player's save, surviving logouts.
    private const string NameKey = "Birdheim.name";
    private const string OldRestKey = "Birdheim.rest"; // old save, gone
    private const string StrengthKey = "Birdheim.strength"; // seconds of wing left
    private const string ShoulderKey = "Birdheim.shoulder"; // bird ridden along
    private const string HasKey = "Birdheim.has";
    private const string SpeciesKey = "Birdheim.species";
    private const string StayPrefix = "Birdheim.stay."; // one place per world
    public const string WelcomedKey = "Birdheim_welcomed"; // on the spawned bird

    private static float s_checkTimer;
    private static Player s_loadedFor;
    private static float s_statusTimer;
    private static Vector3 s_outside;
    private static bool s_haveOutside;
    private static bool s_jumped;
    private static float s_strength = -1f;
    private static float s_stuckReplacedAt = -999f;
    private static float s_letGoArmed = -99f;
    public static float FarBehind =>
        Mathf.Max(Settings.RangeAtZero.Value, Mathf.Max(Settings.RangeAtFifty.Value, Settings.RangeAtHundred.Value)) + 20f;

    public static bool HasBird(Player player) => player != null &&
        (player.m_customData.TryGetValue(HasKey, out string has) ? has == "1" : Settings.StarterBird.Value);

    private static readonly string[] s_names =
    {
        "Krummi", "Hrafn", "Krakr", "Svartr", "Kolr", "Skuggi", "Nott", "Toki", "Fjodr", "Grainn", "Askr", "Rokkr",
    };

    public static string Name(Player player)
    {
        if (player == null)
        {
            return Loc.L("bond.crow");
        }

        if (!player.m_customData.TryGetValue(NameKey, out string name) || string.IsNullOrEmpty(name)
            || !IsPlain(name)) // a name that cannot be shown gets a proper one
        {
            name = s_names[Mathf.Abs((int)(player.GetPlayerID() % s_names.Length))];
            player.m_customData[NameKey] = name;
        }

        return name;
    }

    // Text replies go through MessageHud, which draws the default font: names outside plain ASCII would not show.
    private static bool IsPlain(string name)
    {
        foreach (char c in name)
        {
            if (c > 127)
            {
                return false;
            }
        }

        return true;
    }

    // One quiet note from the bird (the top-left log, Feather sprite).
    public static void Tell(Player player, string text)
    {
        if (player == null)
        {
            return;
        }

        player.Message(MessageHud.MessageType.TopLeft, text, 0, Icons.Feather());
        BirdheimPlugin.Log.LogInfo($"told: {text}");
    }

    // The unmissable kind: centred, without an icon.
    public static void TellCenter(Player player, string text)
    {
        if (player == null)
        {
            return;
        }

        player.Message(MessageHud.MessageType.Center, text);
        BirdheimPlugin.Log.LogInfo($"told: {text}");
    }

    // Renames the bird: only plain printable characters are kept; the live bird gets the name too.
    public static void Rename(Player player, string text)
    {
        if (player == null || text == null)
        {
            return;
        }

        if (Flock.Unresolved)
        {
            Tell(player, Loc.L("common.not_now"));
            return;
        }

        var plain = new StringBuilder();
        foreach (char c in text.Normalize(NormalizationForm.FormD))
        {
            if (c >= 32 && c < 127 && c != '<' && c != '>')
            {
                plain.Append(c);
            }
        }

        string name = plain.ToString().Trim();
        if (name.Length == 0)
        {
            return;
        }

        player.m_customData[NameKey] = name;
        Companion bird = Companion.Local;
        if (bird != null && bird.NView != null && bird.NView.IsValid())
        {
            bird.NView.GetZDO().Set("Birdheim_name", name);
        }
    }

    // What you own: the default kind unless another is saved.
    public static Species SpeciesOf(Player player) =>
        player != null && player.m_customData.TryGetValue(SpeciesKey, out string prefab) && Species.ByPrefab(prefab) is {} chosen
            ? chosen
            : Species.Default;

    // What you have learned, 0..1.
    public static float SkillFactor(Player player) =>
        player != null ? player.GetSkillFactor(Birdsight.Type) : 0f;

    // In a single loaded area the reach is capped at 100 m.
    public static float Range(Player player)
    {
        if (LoadingGuard.SingleArea)
        {
            return Mathf.Min(RangeAt(SkillFactor(player)), 100f);
        }

        return RangeAt(SkillFactor(player));
    }

    public static float UnknownReach(Player player) =>
        Mathf.Lerp(Settings.UnknownAtZero.Value, Settings.UnknownAtHundred.Value, SkillFactor(player));

    // Exactly the configured numbers at 0, 50 and 100, on a power curve through them.
    // Straight line where the curve would be undefined.
    public static float RangeAt(float t)
    {
        float zero = Settings.RangeAtZero.Value;
        float fifty = Settings.RangeAtFifty.Value;
        float hundred = Settings.RangeAtHundred.Value;
        t = Mathf.Clamp01(t);

        float fraction = Mathf.Abs(hundred - zero) > 0.01f ? (fifty - zero) / (hundred - zero) : 0.5f;
        if (fraction <= 0.01f || fraction >= 0.99f) // a line through all three
        {
            return Mathf.Lerp(zero, hundred, t);
        }

        float exponent = Mathf.Log(fraction) / Mathf.Log(0.5f);
        return zero + (hundred - zero) * Mathf.Pow(t, exponent);
    }

    public static float MaxTime(Player player) =>
        Mathf.Lerp(Settings.TimeAtZero.Value, Settings.TimeAtHundred.Value, SkillFactor(player));

    // Where the player is; indoors, the last place they stood outside. Without one yet, the player's place.
    public static Vector3 Followed(Player player)
    {
        if (player == null)
        {
            return Vector3.zero;
        }

        return player.InInterior() && s_haveOutside ? s_outside : player.transform.position;
    }

    public static bool ShoulderWanted(Player player) =>
        player != null && player.m_customData.TryGetValue(ShoulderKey, out string wanted) && wanted == "1";

    private static void SetShoulderWanted(Player player, bool on)
    {
        if (on)
        {
            player.m_customData[ShoulderKey] = "1";
        }
        else
        {
            player.m_customData.Remove(ShoulderKey);
        }
    }

    public static void ToggleShoulder(Player player)
    {
        if (player == null || !HasBird(player))
        {
            return;
        }

        string name = Name(player);
        if (player.InInterior())
        {
            Tell(player, Loc.L("common.waits_for_you_outside", name));
            return;
        }

        if (Companion.Local != null && Companion.Local.GoingHome) // it is between perches: saying otherwise would lie
        {
            Tell(player, Loc.L("common.is_on_its_way_into_the", name));
            return;
        }

        bool on = !ShoulderWanted(player);
        SetShoulderWanted(player, on);
        Whistle.Blow(player, on ? Whistle.Call.Shoulder : Whistle.Call.Away);

        Companion bird = Companion.Local;
        if (on)
        {
            if (bird != null)
            {
                bird.ToShoulder(); // in the air: settle now
            }
            else if (StayingAt(player, out _))
            {
                Recall(player, whistle: false); // asleep at its stay: it comes to the shoulder
                Companion.Local?.ToShoulder(); // and sits down as soon as it is there (it may already be)
            }

            Tell(player, Loc.L("bond.you_whistle_to_your_shoulder", name));
        }
        else
        {
            bird?.OffShoulder();
            Tell(player, Loc.L("bond.takes_off_from_your_shoulder", name));
        }
    }

    // Seconds of wing regained per second, growing with skill.
    public static float RecoveryRate(Player player) =>
        Mathf.Lerp(Settings.RecoveryAtZero.Value, Settings.RecoveryAtHundred.Value, SkillFactor(player));

    // Below this much strength the bird is too tired to fly.
    public static float MinimumToFly(Player player) => Mathf.Max(2f, MaxTime(player) * Settings.FlyAgainAt.Value);
    // Unproven worlds have no strength yet; do not let that placeholder pose as a wing bar.
    public static float Strength => Mathf.Max(0f, s_strength);

    public static float StrengthFraction(Player player) =>
        MaxTime(player) > 0f ? Mathf.Clamp01(Strength / MaxTime(player)) : 0f;

    public static bool Tired(Player player) => Strength < MinimumToFly(player);
    public static bool Rested(Player player) => Strength >= MaxTime(player) - 0.01f;

    // Seconds until it can fly again, and until it is fully rested.
    public static float TimeToFly(Player player) =>
        Mathf.Max(0f, MinimumToFly(player) - Strength) / RecoveryRate(player);

    public static float TimeToRested(Player player) =>
        Mathf.Max(0f, MaxTime(player) - Strength) / RecoveryRate(player);

    // Uses up wing strength.
    public static void Spend(float seconds)
    {
        s_strength = Mathf.Max(0f, Strength - seconds);
    }

    // Sets the strength, kept between none and the most the player's skill allows.
    public static void SetStrength(float seconds)
    {
        s_strength = Mathf.Clamp(seconds, 0f, MaxTime(Player.m_localPlayer));
    }

    private static void Recover(Player player, float dt)
    {
        if (s_strength < 0f)
        {
            return; // the next tick loads the saved amount
        }

        Companion companion = Companion.Local;
        // No recovery while you fly the bird, unless it is perched.
        bool flying = BirdFlight.Active && (companion == null || companion.State != Companion.Mode.ControlledPerched);
        float max = MaxTime(player);
        if (s_strength > max)
        {
            s_strength = max; // the maximum dropped: clamped
        }

        // A guarding bird does not recover.
        bool guarding = companion != null && companion.CurrentGoal == Companion.Goal.Guard;
        if (!flying && !guarding && s_strength < max)
        {
            s_strength = Mathf.Min(max, s_strength + RecoveryRate(player) * dt);
        }

        s_statusTimer -= dt;
        if (s_statusTimer > 0f)
        {
            return;
        }

        s_statusTimer = 1f;
        if (BirdFlight.Active || Rested(player) || !HasBird(player))
        {
            RestEffect.Hide(player); // flying, rested, or no bird
        }
        else
        {
            RestEffect.Show(player, TimeToRested(player), Tired(player));
        }

        BirdLight.Publish(companion, StrengthFraction(player));
        if (companion != null)
        {
            BirdLight.Attach(companion.gameObject);
        }
    }

    // Right before the player is saved: the known land and the bird's strength go with it.
    public static void BeforeSave(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }

        KnownLand.Save(player);
        if (s_strength < 0f)
        {
            return; // never judged: do not overwrite a saved amount with the placeholder
        }

        player.m_customData[StrengthKey] = s_strength.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static void Unload()
    {
        BeforeSave(Player.m_localPlayer);
        RestEffect.Hide(Player.m_localPlayer);
        s_strength = -1f;
        s_loadedFor = null;
    }

    public static void Update(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            return;
        }

        // A new character: its saved strength, or full.
        if (s_loadedFor != player)
        {
            s_loadedFor = player;
            player.m_customData.Remove(OldRestKey);
            s_strength = player.m_customData.TryGetValue(StrengthKey, out string saved)
                && float.TryParse(saved, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float loaded)
                ? Mathf.Clamp(loaded, 0f, MaxTime(player)) : MaxTime(player);
            s_statusTimer = 0f;
            s_haveOutside = false;
            s_jumped = true; // the place it last was bears no relation to where you now stand
        }

        if (!player.InInterior())
        {
            s_outside = player.transform.position; // where the bird waits when you go in
            s_haveOutside = true;
        }

        Recover(player, dt);
        Whistle.Register();
        if (player.IsDead() || player.IsTeleporting())
        {
            s_jumped = true; // dying or teleporting may put the bird far away
        }

        s_checkTimer -= dt;
        if (s_checkTimer > 0f)
        {
            return;
        }

        s_checkTimer = 1f;
        if (player.IsDead() || player.IsTeleporting())
        {
            return;
        }

        Welcome(player);
        if (!HasBird(player))
        {
            return;
        }

        Companion companion = Companion.Local;
        if (companion != null && (!companion.NView.IsValid() || !companion.NView.IsOwner()))
        {
            Remove(companion); // the world flipped our ownership away
            companion = null;
        }

        // None known: take one of ours already in the world.
        if (companion == null)
        {
            companion = Adopt(player);
        }

        if (companion == null)
        {
            if (StayingAt(player, out _))
            {
                return; // staying somewhere
            }

            if (player.InInterior())
            {
                return;
            }

            Spawn(player);
            return;
        }

        RemoveOthers(player, companion);
        // Stuck, and not under a roof: replaced, at most every 30 s.
        bool stuck = companion.Stuck && Time.time - s_stuckReplacedAt > 30f
            && !Perches.UnderRoof(player.transform.position + Vector3.up * 1.2f);
        // After a death or teleport, one left outside the loaded ground is replaced.
        bool lost = s_jumped && !KeptBird.InLoadedArea(companion.transform.position);
        s_jumped = false;
        if (!companion.IsControlled && !companion.Staying && !companion.GoingHome && !player.InInterior()
            && (stuck || lost || Vector3.Distance(companion.transform.position, player.transform.position) > FarBehind))
        {
            if (stuck)
            {
                s_stuckReplacedAt = Time.time;
                BirdheimPlugin.Log.LogInfo(
                    $"the bird got no closer for 5 s at {companion.transform.position}: one comes from the sky instead");
            }
            else
            {
                float distance = Vector3.Distance(companion.transform.position, player.transform.position);
                BirdheimPlugin.Log.LogInfo(
                    $"the bird left {distance:F0} m behind{(lost ? " by a jump" : "")}: one comes from the sky instead");
            }

            Remove(companion);
            Spawn(player);
        }
    }

    // Which bird a new one would make you let go, if any.
    public static string WouldLetGo(Player player, out bool flyingHome)
    {
        flyingHome = false;
        if (player == null || !HasBird(player))
        {
            return null;
        }

        if (Flock.HousedNames(player).Count + 2 > MostBirds(player))
        {
            return Name(player);
        }

        // With a bird house in range, or a far one with room, the bird goes there instead of being let go.
        Companion bird = Companion.Local;
        Vector3 stand = bird != null ? bird.transform.position : player.transform.position;
        if (bird != null && !bird.IsControlled && BirdHouse.NearestWithRoom(stand, Flock.HomeReach) != null)
        {
            return null;
        }

        if (Flock.FarHouseWithRoom(player, stand, out _))
        {
            flyingHome = true;
            return null;
        }

        return Name(player);
    }

    // Asks once before a bird would be let go; asking again within six seconds confirms.
    public static bool ConfirmLetGo(Player player)
    {
        string lost = WouldLetGo(player, out bool flyingHome);
        if (lost == null)
        {
            return true;
        }

        if (Time.time - s_letGoArmed < 6f)
        {
            s_letGoArmed = -99f;
            return true;
        }

        s_letGoArmed = Time.time;
        TellCenter(player, Loc.L("bond.would_be_let_go_no_bird", lost));
        return false;
    }

    // Looks for a bird to adopt right away; asks the player to wait while the flock is not resolved.
    public static void WelcomeNow(Player player)
    {
        if (Flock.Unresolved && !BirdFlight.Active)
        {
            Tell(player, Loc.L("common.wait_a_moment"));
        }

        Welcome(player);
    }

    // Adopt one wild bird tamed by this player, once; the old one goes to a house or to the wild.
    private static void Welcome(Player player)
    {
        if (BirdFlight.Active || BirdFlight.Blend > 0f || Flock.Unresolved) // tried again later
        {
            return;
        }

        long id = player.GetPlayerID();
        foreach (IMonoUpdater updater in RandomFlyingBird.Instances.ToArray())
        {
            if (updater is not RandomFlyingBird fresh || fresh.m_nview == null
                || !fresh.m_nview.IsValid() || !fresh.m_nview.IsOwner())
            {
                continue;
            }

            ZDO zdo = fresh.m_nview.GetZDO();
            if (zdo.GetLong("Birdheim_owner", 0L) != id || zdo.GetLong("Birdheim_tamer", 0L) != id
                || (zdo.GetBool(WelcomedKey, false) && HasBird(player)))
            {
                continue;
            }

            string myName = HasBird(player) ? Name(player) : null;
            Species kin = Species.Of(fresh.gameObject) ?? Species.Crow;
            int most = MostBirds(player);
            bool houseLocked = !HousePiece.Unlocked(player);
            // no bird of yours and no room left: the new one flies off, with the reason
            if (myName == null && Flock.HousedNames(player).Count >= most)
            {
                Unwelcome(fresh);
                Tell(player, houseLocked
                    ? Loc.L("bond.flies_off_you_keep_already_more", Loc.L(kin.TheNoun), Birds(most))
                    : Loc.L("bond.flies_off_you_keep_already_take", Loc.L(kin.TheNoun), Birds(most)));
                return;
            }

            Companion old = Companion.Local != null && Companion.Local.gameObject != fresh.gameObject ? Companion.Local : null;
            // The old one can be housed only with room for it and the new one.
            bool pair = Flock.HousedNames(player).Count + 2 <= most;
            // a bird house nearby: the old bird flies into it
            BirdHouse near = pair && old != null && !old.IsControlled ? BirdHouse.NearestWithRoom(old.transform.position, Flock.HomeReach) : null;
            if (near != null && Flock.SendHome(player, old, near, 0, -1) is null)
            {
                Tell(player, Loc.L("bond.flies_into_the_bird_house_to", myName, Loc.L(kin.Noun)));
                return;
            }

            // Otherwise a far house with room may take the old bird.
            Vector3 home = default;
            bool onward = myName != null && pair && Flock.FarHouseWithRoom(player,
                old != null ? old.transform.position : player.transform.position, out home);
            zdo.Set(WelcomedKey, true); // the encounter is done whatever happens to it now

            if (onward)
            {
                Flock.SendFarHome(player, new HousedBird { Name = myName, Species = SpeciesOf(player).Prefab,
                    Strength = Strength, Gear = Gear.Snapshot() }, home);
            }

            if (onward)
            {
                Gear.Clear(); // its gear went with it
            }

            if (myName != null && old != null)
            {
                // the old bird drops what it carries
                Cargo.DropAll(old.Body);
                Gear.DropAll(old.Body);
            }
            else if (myName != null)
            {
                Cargo.DropAll(player.transform.position + Vector3.up * 0.5f);
                Gear.DropAll(player.transform.position + Vector3.up * 0.5f);
                // a staying bird of yours out of reach is removed
                ZDO nest = StayingAt(player, out _) ? ZDOMan.instance?.GetZDO(StayingObject(player)) : null;
                if (nest != null && !nest.HasOwner()) // not loaded: take it first so it can be destroyed
                {
                    nest.SetOwner(ZDOMan.GetSessionID());
                }

                if (nest != null && nest.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(nest);
                }
            }

            if (old != null)
            {
                ZNetView oldView = old.NView;
                Release(old, dropBand: !onward); // the band is dropped unless it flies home
                if (onward && oldView != null && oldView.IsValid() && oldView.IsOwner())
                {
                    oldView.GetZDO().Set("Birdheim_leaving", true);
                }
            }

            player.m_customData.Remove(StayKeyFor());
            player.m_customData[HasKey] = "1";
            player.m_customData[NameKey] = NewName(player, myName);
            SetStrength(MaxTime(player));
            player.m_customData[SpeciesKey] = kin.Prefab;
            Companion bird = fresh.GetComponent<Companion>();
            if (bird == null)
            {
                bird = fresh.gameObject.AddComponent<Companion>();
            }

            bird.OwnerId = id;
            Companion.ApplyVisualOffset(fresh);
            bird.Flight.Reset(fresh.transform.position, Vector3.up * 2f, fresh.transform.forward);
            bird.State = Companion.Mode.Flying;
            SetShoulderWanted(player, true);
            bird.WantsShoulder = true;
            bird.CurrentGoal = Companion.Goal.Shoulder;
            Companion.Local = bird;
            zdo.Set("Birdheim_name", Name(player));
            Taming.TamedEffect(fresh.transform.position);
            string kind = Loc.L(kin.TheNoun), named = Name(player);
            string message = myName == null ? Loc.L("bond.is_yours_now_you_call_it", kind, named)
                : onward ? Loc.L("bond.is_yours_now_you_call_it_flies_home", kind, named, myName)
                : !pair && houseLocked ? Loc.L("bond.is_yours_now_you_call_it_flies_off_to_the_wild_you_keep_at_most_more", kind, named, myName, Birds(most))
                : !pair ? Loc.L("bond.is_yours_now_you_call_it_flies_off_to_the_wild_you_keep_at_most", kind, named, myName, Birds(most))
                : old != null ? Loc.L("bond.is_yours_now_you_call_it_flies_off_to_the_wild_no", kind, named, myName)
                : Loc.L("bond.is_yours_now_you_call_it_flies_off_to_the_wild", kind, named, myName);
            TellCenter(player, message);
            return;
        }
    }

    public static int MostBirds(Player player) => HousePiece.Unlocked(player) ? Settings.MostBirds.Value : Mathf.Min(Settings.MostBirdsEarly.Value, Settings.MostBirds.Value);

    private static string Birds(int count) => count == 1 ? Loc.L("bond.one_bird") : Loc.L("bond.birds", count);

    private static void Unwelcome(RandomFlyingBird wild)
    {
        ZDO zdo = wild.m_nview.GetZDO();
        zdo.Set("Birdheim_owner", 0L);
        zdo.Set("Birdheim_cargo", 0);
        Taming.Forget(zdo);
        zdo.Set(ZDOVars.s_landed, false);
        wild.m_spawnPoint = wild.transform.position + UnityEngine.Random.insideUnitSphere * 60f; // a new home away from here
        CompanionHover.Detach(wild.gameObject);
        BirdLight.Detach(wild.gameObject);
        BirdheimPlugin.Log.LogInfo($"a tamed {Loc.En(Species.Of(wild.gameObject)?.Noun) ?? "bird"} let go: the limit");
    }

    private static string NewName(Player player, string previous) // one that no housed bird and not the previous one has
    {
        List<string> taken = Flock.HousedNames(player);
        if (previous != null)
        {
            taken.Add(previous);
        }

        for (int tries = 0; tries < 40; tries++)
        {
            string candidate = s_names[UnityEngine.Random.Range(0, s_names.Length)];
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        return s_names[UnityEngine.Random.Range(0, s_names.Length)]; // every name taken: any will do
    }

    // Lets the bird go wild: the world object stays, only the companion goes.
    public static void Release(Companion bird, bool dropBand = true)
    {
        if (bird == null)
        {
            return;
        }

        if (Companion.Local == bird) // destroyed afterwards; never hold a dead reference
        {
            Companion.Local = null;
        }

        if (bird.NView != null && bird.NView.IsValid() && bird.NView.IsOwner())
        {
            ZDO zdo = bird.NView.GetZDO(); // clear the tags, so no loader mistakes it for yours
            zdo.Set("Birdheim_owner", 0L);
            zdo.Set("Birdheim_cargo", 0);
            Taming.Forget(zdo);
            zdo.Set(WelcomedKey, false);
            zdo.Set(ZDOVars.s_landed, false);
            zdo.Set("Birdheim_stay", false);
            zdo.Persistent = false; // not kept with the world
            bird.Vanilla.m_spawnPoint = bird.transform.position + UnityEngine.Random.insideUnitSphere * 60f; // a new home away from here
            if (dropBand)
            {
                BandItem.DropAt(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : bird.transform.position);
            }
        }

        CompanionHover.Detach(bird.gameObject);
        BirdLight.Detach(bird.gameObject);
        UnityEngine.Object.Destroy(bird);
    }

    // One stay place per world.
    private static string StayKeyFor() => StayPrefix + (ZNet.instance != null ? ZNet.instance.GetWorldName() : "");

    public static bool StayingAt(Player player, out Vector3 point)
    {
        point = Vector3.zero;
        if (player == null || !player.m_customData.TryGetValue(StayKeyFor(), out string stored) || string.IsNullOrEmpty(stored))
        {
            return false;
        }

        string[] bits = stored.Split('|')[0].Split(',');
        return bits.Length == 3
            && float.TryParse(bits[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out point.x)
            && float.TryParse(bits[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out point.y)
            && float.TryParse(bits[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out point.z);
    }

    // The staying bird, by id, for when its spot is unloaded.
    private static ZDOID StayingObject(Player player)
    {
        if (!player.m_customData.TryGetValue(StayKeyFor(), out string stored))
        {
            return ZDOID.None;
        }

        string[] bits = stored.Split('|');
        if (bits.Length < 2)
        {
            return ZDOID.None;
        }

        string[] parts = bits[1].Split(':');
        return parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint id)
            ? new ZDOID(user, id)
            : ZDOID.None;
    }

    public static void ToggleStay(Player player)
    {
        Companion bird = Companion.Local;
        if (player == null || bird == null)
        {
            return;
        }

        if (bird.GoingHome)
        {
            Tell(player, Loc.L("common.is_on_its_way_into_the", Name(player)));
            return;
        }

        SetStay(player, bird, !bird.Staying);
    }

    public static void StayHere(Player player)
    {
        Companion bird = Companion.Local;
        if (player == null || bird == null)
        {
            return;
        }

        SetStay(player, bird, true);
    }

    private static void SetStay(Player player, Companion bird, bool stay)
    {
        bird.SetStaying(stay);
        string name = Name(player);
        if (stay)
        {
            SetShoulderWanted(player, false);
            bird.WantsShoulder = false;
            Vector3 p = bird.StayPoint;
            player.m_customData[StayKeyFor()] = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:F2},{1:F2},{2:F2}|{3}", p.x, p.y, p.z, bird.NView.GetZDO().m_uid); // uid of the stay object: found again anywhere
            Tell(player, Loc.L("bond.will_stay_here", name));
        }
        else
        {
            player.m_customData.Remove(StayKeyFor());
            Tell(player, Loc.L("bond.follows_you_again", name));
        }
    }

    // Call it back: from wherever it stays.
    public static void Recall(Player player, bool whistle = true)
    {
        if (player == null || !HasBird(player))
        {
            return;
        }

        string name = Name(player);
        if (Companion.Local != null && Companion.Local.GoingHome)
        {
            Tell(player, Loc.L("common.is_on_its_way_into_the", name));
            return;
        }

        if (whistle)
        {
            Whistle.Blow(player, Whistle.Call.Come);
        }

        Companion bird = Companion.Local;
        if (bird != null)
        {
            if (bird.Staying)
            {
                bird.SetStaying(false);
            }

            if (bird.WantsShoulder && bird.State != Companion.Mode.Shoulder)
            {
                bird.ToShoulder(); // it wants the shoulder: it comes there
            }

            bool already = bird.State == Companion.Mode.Shoulder
                || (bird.State == Companion.Mode.Flying && Vector3.Distance(bird.transform.position, Followed(player)) < 12f);
            if (!already && !bird.WantsShoulder && bird.State == Companion.Mode.Flying)
            {
                bird.TakeOff(Companion.Goal.Return, false); // flying: off after the player
            }
            else if (!already && !bird.WantsShoulder)
            {
                bird.ComeBack(); // was sitting somewhere: off it
            }

            bird.Answer(already, player);
        }
        else
        {
            // no bird here: the saved staying one is removed and a new one comes
            ZDO here = ZDOMan.instance?.GetZDO(StayingObject(player)); // not owned: take it first so it can be destroyed
            if (here != null && !here.HasOwner())
            {
                here.SetOwner(ZDOMan.GetSessionID());
            }

            if (here != null && here.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(here);
            }

            if (StayingAt(player, out _))
            {
                Spawn(player)?.Answer(false, player);
            }
        }

        player.m_customData.Remove(StayKeyFor()); // back; it stays only on purpose
        if (whistle)
        {
            Tell(player, Loc.L("bond.you_whistle_for", name));
        }
    }

    private static void RemoveOthers(Player player, Companion keep)
    {
        long id = player.GetPlayerID();
        foreach (IMonoUpdater updater in RandomFlyingBird.Instances.ToArray())
        {
            if (updater is not RandomFlyingBird bird || bird.gameObject == keep.gameObject
                || bird.m_nview == null || !bird.m_nview.IsValid() || !bird.m_nview.IsOwner())
            {
                continue;
            }

            ZDO zdo = bird.m_nview.GetZDO();
            if (zdo.GetLong("Birdheim_owner", 0L) != id)
            {
                continue;
            }

            bool mine = zdo.GetLong("Birdheim_tamer", 0L) == id;
            if (mine && !zdo.GetBool(WelcomedKey, false))
            {
                continue; // new: the encounter is welcomed first
            }

            ZNetScene.instance.Destroy(bird.gameObject);
        }
    }

    public static Companion Adopt(Player player)
    {
        Companion chosen = null;
        long id = player.GetPlayerID();
        foreach (IMonoUpdater updater in RandomFlyingBird.Instances.ToArray())
        {
            if (updater is not RandomFlyingBird bird || bird.m_nview == null
                || !bird.m_nview.IsValid() || !bird.m_nview.IsOwner() || bird.m_nview.GetZDO().GetLong("Birdheim_owner", 0L) != id)
            {
                continue;
            }

            if (chosen != null)
            {
                ZNetScene.instance.Destroy(bird.gameObject); // never two at once
            }
            else
            {
                chosen = bird.GetComponent<Companion>();
                if (chosen == null)
                {
                    chosen = bird.gameObject.AddComponent<Companion>();
                }

                chosen.OwnerId = id;
                Companion.ApplyVisualOffset(bird);
            }
        }

        Companion.Local = chosen;
        if (chosen != null)
        {
            chosen.NView.GetZDO().Set("Birdheim_name", Name(player));
            chosen.WantsShoulder = ShoulderWanted(player) && !chosen.Staying;
            Cargo.Publish();
            Gear.Publish();
        }

        return chosen;
    }

    // A new companion, coming in from 30 m away and 18 m above the ground.
    public static Companion Spawn(Player player)
    {
        Vector3 anchor = player.transform.position;
        Vector2 side = UnityEngine.Random.insideUnitCircle.normalized;
        Vector3 at = anchor + new Vector3(side.x, 0f, side.y) * 30f;
        at.y = Mathf.Max(at.y, ZoneSystem.instance.GetSolidHeight(at)) + 18f;

        return SpawnAt(player, at, VectorMath.Flat(anchor - at).normalized * 10f);
    }

    public static Companion SpawnAt(Player player, Vector3 at, Vector3 velocity)
    {
        Species own = SpeciesOf(player);
        GameObject prefab = ZNetScene.instance.GetPrefab(own.Prefab) ?? ZNetScene.instance.GetPrefab("Crow"); // an unknown prefab name must not strand you
        if (prefab == null)
        {
            return null;
        }

        Vector3 toward = VectorMath.Flat(player.transform.position - at);
        if (toward.sqrMagnitude < 0.01f)
        {
            toward = Vector3.forward;
        }

        GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(toward.normalized));
        ZNetView nv = instance.GetComponent<ZNetView>();
        nv.GetZDO().Persistent = false;
        nv.GetZDO().Set("Birdheim_owner", player.GetPlayerID());
        Companion.ApplyVisualOffset(instance.GetComponent<RandomFlyingBird>());

        Companion bird = instance.AddComponent<Companion>();
        bird.OwnerId = player.GetPlayerID();
        bird.Flight.Reset(at, velocity, toward);
        bird.State = Companion.Mode.Flying;
        bird.WantsShoulder = ShoulderWanted(player);
        bird.CurrentGoal = bird.WantsShoulder ? Companion.Goal.Shoulder : Companion.Goal.Wait;
        Companion.Local = bird;

        nv.GetZDO().Set("Birdheim_name", Name(player)); // name in the zdo too, so others see the right one
        Cargo.Publish(); // an empty one reads empty
        Gear.Publish(); // and no kept gear, when there is none

        BirdheimPlugin.Log.LogInfo($"bird spawned for {player.GetPlayerName()} at {at}");
        return bird;
    }

    // Puts the bird away: it is removed and what it carried is cleared.
    public static void PutAway(Player player)
    {
        Companion companion = Companion.Local;
        if (companion != null)
        {
            Remove(companion);
        }

        Cargo.Clear();
        Gear.Clear();
        player.m_customData[HasKey] = "0";
        player.m_customData.Remove(StayKeyFor());
        SetShoulderWanted(player, false);
        RestEffect.Hide(player);
    }

    // A housed bird comes out and becomes the companion, with what it recovered while housed.
    public static void TakeOut(Player player, HousedBird housed, Vector3 at)
    {
        if (Companion.Local != null)
        {
            Remove(Companion.Local);
        }

        player.m_customData[HasKey] = "1";
        player.m_customData[NameKey] = housed.Name;
        player.m_customData[SpeciesKey] = Species.ByPrefab(housed.Species) != null
            ? housed.Species : Species.Default.Prefab; // unknown kind: the default
        player.m_customData.Remove(StayKeyFor());
        SetShoulderWanted(player, true);
        double away = Math.Max(0, GameTime.Now - housed.StoredAt);
        SetStrength(housed.Strength + RecoveryRate(player) * (float)Math.Min(away, 1000000.0)); // it rested while housed
        // Cargo and gear are set before the body spawns, so Spawn's publish sends them.
        Cargo.Set(housed.Cargo, player.transform.position + Vector3.up);
        Gear.Set(housed.Gear, player.transform.position + Vector3.up);
        Vector3 flat = VectorMath.Flat(player.transform.position - at);
        flat = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
        Companion bird = SpawnAt(player, at, Vector3.up * 2.6f + flat * 1.5f);
        if (bird != null)
        {
            bird.WantsShoulder = true;
            bird.CurrentGoal = Companion.Goal.Shoulder;
        }
    }

    // Removes the companion: the world object when it is ours, otherwise only the component.
    public static void Remove(Companion bird)
    {
        if (bird == null)
        {
            return;
        }

        if (Companion.Local == bird)
        {
            Companion.Local = null;
        }

        if (bird.NView != null && bird.NView.IsValid() && bird.NView.IsOwner())
        {
            ZNetScene.instance.Destroy(bird.gameObject);
        }
        else
        {
            // not ours: destroying the world object would hit its owner; only the component goes
            UnityEngine.Object.Destroy(bird);
        }
    }
}
