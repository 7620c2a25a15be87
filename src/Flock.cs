using System.Collections.Generic;
using UnityEngine;

namespace Birdheim;

// The bird houses: putting the bird in, taking housed birds out and letting them go. Each character keeps a note of
// the houses their birds rest in, in their own custom data, and a bird on its way to a far house is noted there too.
internal static class Flock
{
    private sealed class Pending
    {
        public int Id;
        public BirdHouse House;
        public ZDOID HouseId;
        public long Player;
        public string Coming;
        public bool LetGo;
        public bool Homing; // a flying-home bird settling in a house it reached
        public float SentAt;

        public Pending()
        {
        }
    }

    // A housed bird on its way to a far house.
    private const string HomingPrefix = "Birdheim.homing.";
    private const int HomingFormat = 1;

    private sealed class Homing
    {
        public Vector3 At;
        public HousedBird Bird;

        public Homing()
        {
        }
    }

    private const string NotePrefix = "Birdheim.housed.";
    private const int NoteFormat = -2;
    private const float AnswerWait = 8f;

    // An answer that came after its request stopped waiting is still followed for a little while.
    private const float LateWait = 120f;

    public const float HomeReach = 150f;

    private sealed class Note
    {
        public Vector3 At;
        public int Id;
        public string Name;
        public string Species;

        public Note()
        {
        }
    }

    // The open ask of a house. Only one at a time.
    private static Pending s_pending;
    private static Pending s_late;

    // An answer that came while there was no local player: handled once there is one.
    private sealed class Parked
    {
        public Pending Pending;
        public bool Late;
        public BirdHouse House;
        public string Refusal;
        public HousedBird Left;

        public Parked()
        {
        }
    }

    private static Parked s_parked;
    private static float s_noteTimer;

    // Letting a bird go to the wild needs to be asked twice.
    private static int s_letGo;
    private static float s_letGoAt;

    public static bool Busy => s_pending != null || Companion.Local && Companion.Local.GoingHome;

    // Actions still in flight, including a late request that is still followed.
    public static bool Unresolved =>
        Busy || s_parked != null || (s_late != null && s_late.Coming != null && Time.time - s_late.SentAt < LateWait);

    // Put the player's bird into this house; without a bird along one is whistled in first.
    public static void AskStore(Player player, BirdHouse house)
    {
        if (!player || !house || !Bond.HasBird(player)) return;
        string name = Bond.Name(player);
        Companion bird = Companion.Local;
        if (bird != null && bird.GoingHome) { Bond.Tell(player, Loc.L("flock.is_already_on_its_way_in", name)); return; }
        if (s_pending != null) return;
        if (Unresolved) { Bond.Tell(player, Loc.L("common.wait_a_moment")); return; }
        if (!PrivateArea.CheckAccess(house.transform.position, 0f, true, false))
        {
            Bond.Tell(player, Loc.L("flock.this_bird_house_is_inside_someone")); return;
        }
        if (!house.HasRoom)
        {
            // Say whether the player holds a seat there already.
            Bond.Tell(player,
                house.HasBirdOf(player.GetPlayerID())
                    ? Loc.L("flock.the_bird_house_is_full_use", name)
                    : Loc.L("flock.the_bird_house_is_full"));
            return;
        }
        if (!bird) { if ((bird = WhistleIn(player)) == null) return; }
        // The bird goes into the seat the camera is aimed at.
        Transform pov = GameCamera.instance ? GameCamera.instance.transform : null;
        int wanted = pov != null ? house.AimedSeat(new Ray(pov.position, pov.forward)) : -1;
        string refusal = SendHome(player, bird, house, 0, wanted);
        Bond.Tell(player, refusal ?? Loc.L("flock.flies_into_the_bird_house", name));
    }

    // Whistles in a bird that is staying somewhere. Null when no bird came; the player has been told why.
    private static Companion WhistleIn(Player player)
    {
        string name = Bond.Name(player);
        if (!Bond.StayingAt(player, out _))
        {
            Bond.Tell(player, Loc.L("common.is_not_here_yet", name)); return null;
        }
        Bond.Recall(player, true);
        if (!Companion.Local)
        {
            Bond.Tell(player, Loc.L("common.is_not_here_yet", name));
        }
        return Companion.Local;
    }

    // Start flying home to a seat of the house. Null when started; otherwise a reason, of which the caller tells the player.
    public static string SendHome(Player player, Companion bird, BirdHouse house, int thenTake, int wanted = -1)
    {
        if (!bird || bird.IsControlled)
            return Loc.L("flock.cannot_go_in_just_now", Bond.Name(player));
        int seat = thenTake != 0 ? house.SeatOf(thenTake) : wanted >= 0 ? wanted : house.FreeSeat();
        if (seat < 0)
            return thenTake == 0 ? Loc.L("flock.the_bird_house_is_full") : Loc.L("flock.that_bird_is_not_in_the");
        bird.GoHome(house, seat, thenTake);
        BirdheimPlugin.Log.LogInfo($"the bird flies into bird house {house.Id}, seat {seat}{(thenTake != 0 ? $", swapping with {thenTake}" : "")}");
        return null;
    }

    // Take a housed bird out of the house; a bird along is swapped in for it.
    public static void AskTake(Player player, BirdHouse house, int id)
    {
        HousedBird taken = house.Find(id);
        if (!player || taken == null || taken.Owner != player.GetPlayerID()) return;
        if (Unresolved) { Bond.Tell(player, Loc.L("flock.wait_a_moment_a_bird_is")); return; }
        // No bird along: the housed one is simply taken out.
        if (!Bond.HasBird(player)) { Send(player, house, null, id); return; }
        string name = Bond.Name(player);
        Companion bird = Companion.Local;
        if (!bird) { if ((bird = WhistleIn(player)) == null) return; }
        string refusal = SendHome(player, bird, house, id);
        Bond.Tell(player, refusal ?? Loc.L("flock.flies_into_the_bird_house_and", name, taken.Name));
    }

    // The bird arrived at the house: ask the house to take it in.
    public static void Arrived(Companion bird)
    {
        Player player = Player.m_localPlayer;
        BirdHouse house = bird.Home;
        if (!player || house == null || !house.Valid || s_pending != null) { bird.EndHome(); return; }
        HousedBird coming = new()
        {
            Name = Bond.Name(player), Species = (bird.Kind ?? Bond.SpeciesOf(player)).Prefab, Strength = Bond.Strength,
            Cargo = Cargo.Snapshot(), Gear = Gear.Snapshot(), Seat = bird.HomeSeat
        };
        Send(player, house, coming, bird.HomeTake);
    }

    // 'Let go' is two keystrokes: first to choose (nothing is changed), then to mean it.
    public static void AskLetGo(Player player, BirdHouse house, int id)
    {
        HousedBird chosen = house.Find(id);
        if (!player || chosen == null || chosen.Owner != player.GetPlayerID()) return;
        if (Unresolved) { Bond.Tell(player, Loc.L("flock.wait_a_moment_a_bird_is")); return; }
        if (!LetGoArmed(id))
        {
            s_letGo = id; s_letGoAt = Time.time;
            Bond.Tell(player, Loc.L("flock.press_again_to_let_go_back", chosen.Name));
            return;
        }
        s_letGo = 0;
        Send(player, house, null, id, true);
    }

    public static bool LetGoArmed(int id) => s_letGo == id && Time.time - s_letGoAt < 4f;

    private static void Send(Player player, BirdHouse house, HousedBird coming, int leaving, bool letGo = false, bool homing = false)
    {
        s_pending = new Pending
        {
            Id = Random.Range(1, int.MaxValue), House = house, HouseId = house.Id, Player = player.GetPlayerID(),
            Coming = coming != null ? coming.Name : null, LetGo = letGo, Homing = homing, SentAt = Time.time
        };
        house.Ask(s_pending.Id, player, coming, leaving);
    }

    // The answer of a house to a request.
    public static void Answered(BirdHouse house, ZDOID houseId, int request, string refusal, HousedBird left)
    {
        Pending pending;
        bool late = false;
        Player player = Player.m_localPlayer;
        if (s_pending != null && s_pending.Id == request)
        {
            pending = s_pending;
            s_pending = null;
        }
        else if (s_late != null && s_late.Id == request && Time.time - s_late.SentAt < LateWait)
        {
            pending = s_late;
            s_late = null;
            late = true;
        }
        else
        {
            BirdheimPlugin.Log.LogWarning(
                $"bird house {houseId}: an answer nobody waits for ({request}, '{refusal}')");
            // What a bird nobody waits for carried is put down at its seat in the house.
            Player mine = Player.m_localPlayer;
            if (left != null && mine != null && left.Owner == mine.GetPlayerID() &&
                (Cargo.DropAll(left.Cargo, BirdHouse.SeatOf(house, houseId, left.Seat, mine.transform.position + Vector3.up)) +
                 Gear.DropAll(left.Gear, BirdHouse.SeatOf(house, houseId, left.Seat, mine.transform.position + Vector3.up))) > 0)
                BirdheimPlugin.Log.LogWarning($"what {left.Name} carried is put down at the house");
            return;
        }

        if (player == null) { s_parked = new Parked { Pending = pending, Late = late, House = house, Refusal = refusal, Left = left }; return; }
        if (player.GetPlayerID() != pending.Player)
        {
            BirdheimPlugin.Log.LogWarning($"bird house {houseId}: an answer for another character, let be");
            return;
        }
        Handle(player, house, pending, late, refusal, left);
    }

    // What an answer means for the player: refused, applied, or a late arrival.
    private static void Handle(Player player, BirdHouse house, Pending pending, bool late,
        string refusal, HousedBird left)
    {
        if (pending.Homing)
        {
            if (refusal.Length == 0) HomeAt(player);
            return;
        }
        if (refusal.Length > 0)
        {
            // A late refusal says nothing the player is waiting for.
            if (late) return;
            Bond.Tell(player, refusal == "full" ? Loc.L("flock.the_bird_house_is_full") : Loc.L("flock.that_bird_is_not_in_the"));
            // The walk home ends when the refused request was the bird's own.
            if (pending.Coming != null) Companion.Local?.EndHome();
            return;
        }
        string comingName = null;
        if (pending.Coming != null)
        {
            // Late: the bird along is no longer the one that went in, so it is not put away.
            if (late && (!Bond.HasBird(player) || Bond.Name(player) != pending.Coming))
            {
                BirdheimPlugin.Log.LogWarning(
                    $"{pending.Coming} went into bird house {pending.HouseId} late, while {(!Bond.HasBird(player) ? "no bird" : Bond.Name(player))} is along");
            }
            else
            {
                comingName = pending.Coming;
                Bond.PutAway(player);
            }
        }
        // The bird comes out at its seat in the house.
        Vector3 spot = left == null ? Vector3.zero : BirdHouse.SeatOf(house, pending.HouseId, left.Seat, player.transform.position + Vector3.up);
        if (left != null && pending.LetGo)
        {
            // Let go: flown off to the wild, its band dropped.
            if (house) house.HideView(left.Id);
            BirdHouse.Free(left, spot);
            BandItem.DropAt(player.transform.position);
            Bond.Tell(player, Loc.L("flock.flies_off_to_the_wild", left.Name));
            return;
        }
        if (left != null)
        {
            if (house) house.HideView(left.Id);
            Bond.TakeOut(player, left, spot + Vector3.up * 0.1f);
        }
        if (comingName != null && left != null)
            Bond.Tell(player, Loc.L("flock.comes_with_you_rests_in_the", left.Name, comingName));
        else if (comingName != null) Bond.Tell(player, Loc.L("flock.rests_in_the_bird_house_now_and", comingName));
        else if (left != null) Bond.Tell(player, Loc.L("flock.comes_with_you", left.Name));
    }

    public static void Update(float dt)
    {
        if (!ZNetScene.instance)
        {
            // World change: the pending exchange went with the old scene.
            s_pending = null;
            s_late = null;
            s_parked = null;
            return;
        }

        BirdHouse.RegisterAnswers();
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (s_parked != null)
        {
            Parked parked = s_parked;
            s_parked = null;
            if (player.GetPlayerID() == parked.Pending.Player) Handle(player, parked.House, parked.Pending, parked.Late, parked.Refusal, parked.Left);
            else BirdheimPlugin.Log.LogWarning("a bird house's answer for another character, let be");
        }

        if (s_late != null && Time.time - s_late.SentAt >= LateWait)
        {
            // The late answer did not come either: the house's list decides.
            Pending late = s_late;
            s_late = null;
            Settle(player, late);
        }

        if (s_pending != null && Time.time - s_pending.SentAt > AnswerWait)
        {
            bool homing = s_pending.Homing;
            bool inside = s_pending.Coming != null && !homing;
            BirdheimPlugin.Log.LogWarning("a bird house did not answer");
            s_late = s_pending; s_pending = null;
            if (!homing) Bond.Tell(player, Loc.L("flock.the_bird_house_does_not_answer"));
            if (inside) Companion.Local?.EndHome();
        }

        s_noteTimer -= dt;
        if (s_noteTimer > 0f) return;
        s_noteTimer = 5f;
        ForgetGoneHouses(player);
        BringHome(player);
    }

    // A bird put in without an answer coming back: if the house's list holds it, it is put away.
    private static void Settle(Player player, Pending pending)
    {
        if (!player || pending == null || pending.Coming == null || ZDOMan.instance == null || player.GetPlayerID() != pending.Player) return;
        ZDO zdo = ZDOMan.instance.GetZDO(pending.HouseId);
        if (zdo == null) return;
        long me = player.GetPlayerID();
        if (!BirdHouse.ListOf(zdo).Exists(bird => bird.Request == pending.Id && bird.Owner == me)) return;
        // A bird flying home that the list holds has reached its house.
        if (pending.Homing) { HomeAt(player); return; }
        if (!Bond.HasBird(player) || Bond.Name(player) != pending.Coming) return;
        BirdheimPlugin.Log.LogWarning($"{pending.Coming} is in bird house {pending.HouseId} by its list, though no answer came");
        Bond.PutAway(player);
        Bond.Tell(player, Loc.L("flock.rests_in_the_bird_house_now", pending.Coming));
    }

    public static void Unload()
    {
        s_pending = null;
        s_late = null;
        s_parked = null;
    }

    // The notes are kept per world in the character's custom data.
    private static string NoteKey() =>
        NotePrefix + (ZNet.instance ? ZNet.instance.GetWorldName() : "");

    private static List<Note> Notes(Player player) =>
        Notes(player, NoteKey());

    private static string HomingKey() =>
        HomingPrefix + (ZNet.instance ? ZNet.instance.GetWorldName() : "");

    private static Homing HomingOf(Player player)
    {
        if (!player || !player.m_customData.TryGetValue(HomingKey(), out string encoded) ||
            string.IsNullOrEmpty(encoded)) return null;
        try
        {
            ZPackage package = new(encoded);
            if (package.ReadInt() != HomingFormat) return null;
            Homing homing = new() { At = package.ReadVector3() };
            homing.Bird = new HousedBird
            {
                Name = package.ReadString(), Species = Legacy.Name(package.ReadString()), Strength = package.ReadSingle()
            };
            byte[] cargo = package.ReadByteArray();
            homing.Bird.Cargo = cargo.Length != 0 ? cargo : null;
            if (package.GetPos() < package.Size())
            {
                byte[] worn = package.ReadByteArray();
                homing.Bird.Gear = worn.Length != 0 ? worn : null;
            }
            return homing;
        }
        catch (System.Exception error)
        {
            BirdheimPlugin.Log.LogWarning("the bird flying home could not be read: " + error.Message);
            return null;
        }
    }

    private static void SaveHoming(Player player, Homing homing)
    {
        if (homing == null)
        {
            player.m_customData.Remove(HomingKey());
            return;
        }
        ZPackage package = new();
        package.Write(HomingFormat);
        package.Write(homing.At);
        package.Write(homing.Bird.Name ?? "");
        package.Write(homing.Bird.Species ?? "");
        package.Write(homing.Bird.Strength);
        package.Write(homing.Bird.Cargo ?? new byte[0]);
        package.Write(homing.Bird.Gear ?? new byte[0]);
        player.m_customData[HomingKey()] = package.GetBase64();
    }

    // The bird whose house is still to be reached.
    public static string HomingName(Player player) => HomingOf(player)?.Bird.Name;

    // The nearest bird house with room left, loaded or not. None while a bird is already flying home.
    public static bool FarHouseWithRoom(Player player, Vector3 from, out Vector3 at)
    {
        at = Vector3.zero;
        if (!player || HomingOf(player) != null) return false;
        BirdHouse own = BirdHouse.NearestWithRoom(from, 100000f);
        float best = own ? Vector3.Distance(from, own.transform.position) : float.MaxValue;
        if (own) at = own.transform.position;
        // Houses with no loaded component: their ZDOs.
        if (ZDOMan.instance != null)
        {
            int hash = HousePiece.Hash;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                int prefab = zdo.GetPrefab();
                if (prefab != hash && prefab != HousePiece.SmallHash) continue;
                Vector3 position = zdo.GetPosition();
                float distance = Vector3.Distance(from, position);
                if (distance >= best) continue;
                bool mine = false;
                foreach (BirdHouse house in BirdHouse.All)
                    if (house.Valid && SameHouse(house.transform.position, position)) { mine = true; break; }
                if (mine) continue;
                int places = prefab == HousePiece.SmallHash ? 1 : Settings.HouseCapacity.Value;
                if (BirdHouse.ListOf(zdo).Count >= places) continue;
                best = distance;
                at = position;
            }
        }
        return best < float.MaxValue;
    }

    // The bird goes on its way to a far house: it is noted as flying there.
    public static void SendFarHome(Player player, HousedBird bird, Vector3 at)
    {
        SaveHoming(player, new Homing { At = at, Bird = bird });
        List<Note> notes = Notes(player);
        notes.Add(new Note { At = at, Id = 0, Name = bird.Name, Species = bird.Species });
        SaveNotes(player, notes);
        BirdheimPlugin.Log.LogInfo($"{bird.Name} flies home to the bird house at {at.x:F0},{at.z:F0}");
    }

    // A flying bird settles in a house near the player with room, the house it was flying to first.
    private static void BringHome(Player player)
    {
        Homing homing = HomingOf(player);
        if (homing == null || s_pending != null || s_late != null) return;
        BirdHouse home = null;
        float limit = 60f;
        float best = limit;
        foreach (BirdHouse house in BirdHouse.All)
        {
            if (!house.Valid || !house.HasRoom) continue;
            if (!PrivateArea.CheckAccess(house.transform.position, 0f, false, false)) continue;
            float distance = Vector3.Distance(player.transform.position, house.transform.position);
            if (distance >= limit) continue;
            if (SameHouse(house.transform.position, homing.At)) distance -= 1000f; // its own journey's end wins
            if (distance >= best) continue;
            best = distance;
            home = house;
        }
        if (home == null) return;
        Send(player, home, homing.Bird, 0, false, true);
    }

    private static void HomeAt(Player player)
    {
        Homing homing = HomingOf(player);
        if (homing == null) return;
        SaveHoming(player, null);
        List<Note> notes = Notes(player);
        if (notes.RemoveAll(note => note.Id == 0) > 0) SaveNotes(player, notes);
        Bond.Tell(player, Loc.L("flock.has_flown_home_to_the_bird", homing.Bird.Name));
    }

    // The house a bird was flying to is gone: another one is looked for, or the bird comes back.
    private static void Rehome(Player player, List<Note> notes)
    {
        Homing homing = HomingOf(player);
        if (homing == null) return;
        SaveHoming(player, null);
        notes.RemoveAll(note => note.Id == 0);
        SaveNotes(player, notes);
        if (FarHouseWithRoom(player, player.transform.position, out Vector3 at)) SendFarHome(player, homing.Bird, at);
        else if (!Bond.HasBird(player))
        {
            Bond.TakeOut(player, homing.Bird, player.transform.position + Vector3.up * 3f);
            Bond.Tell(player, Loc.L("flock.comes_back_to_you", homing.Bird.Name));
        }
        else Bond.Tell(player, Loc.L("flock.found_no_bird_house_and_flies", homing.Bird.Name));
    }

    private static List<Note> Notes(Player player, string key)
    {
        List<Note> notes = new();
        if (!player || !player.m_customData.TryGetValue(key, out string encoded) || string.IsNullOrEmpty(encoded)) return notes;
        try
        {
            ZPackage package = new(encoded);
            if (package.ReadInt() != NoteFormat) return notes;
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
                notes.Add(new Note { At = package.ReadVector3(), Id = package.ReadInt(), Name = package.ReadString(), Species = Legacy.Name(package.ReadString()) });
        }
        catch (System.Exception e)
        {
            BirdheimPlugin.Log.LogWarning("the note of housed birds could not be read: " + e.Message);
        }
        return notes;
    }

    private static void SaveNotes(Player player, List<Note> notes)
    {
        if (notes.Count == 0) { player.m_customData.Remove(NoteKey()); return; }
        ZPackage package = new();
        package.Write(NoteFormat);
        package.Write(notes.Count);
        foreach (Note note in notes)
        {
            package.Write(note.At);
            package.Write(note.Id);
            package.Write(note.Name ?? "");
            package.Write(note.Species ?? "");
        }
        player.m_customData[NoteKey()] = package.GetBase64();
    }

    // Brings the notes of this house in line with the birds it holds for the local player.
    public static void Reconcile(BirdHouse house)
    {
        Player player = Player.m_localPlayer;
        if (!player || !house.Valid) return;
        long me = player.GetPlayerID();
        Vector3 here = house.transform.position;
        List<Note> notes = Notes(player);
        bool changed = notes.RemoveAll(note => note.Id != 0 && SameHouse(note.At, here)
                && !ContainsMine(house, note.Id, me)) > 0;
        // And what the note does not know of.
        foreach (HousedBird bird in house.Birds)
            if (bird.Owner == me && !notes.Exists(note => SameHouse(note.At, here) && note.Id == bird.Id))
            {
                notes.Add(new Note { At = here, Id = bird.Id, Name = bird.Name, Species = bird.Species });
                changed = true;
            }
        if (changed) SaveNotes(player, notes);
    }

    private static bool SameHouse(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1f;

    private static bool ContainsMine(BirdHouse house, int id, long me)
    {
        foreach (HousedBird bird in house.Birds)
            if (bird.Id == id && bird.Owner == me) return true;
        return false;
    }

    // A note of a house that stands no more is forgotten once its area is ready near the player and the house is not there.
    private static void ForgetGoneHouses(Player player)
    {
        List<Note> notes = Notes(player);
        if (notes.Count == 0 ||
            ZNetScene.instance == null || ZoneSystem.instance == null) return;
        int dropped = notes.RemoveAll(note => Vector3.Distance(player.transform.position, note.At) < 40f &&
            ZNetScene.instance.IsAreaReady(note.At) && !BirdHouse.All.Exists(house => house.Valid && SameHouse(house.transform.position, note.At)));
        if (dropped == 0) return;
        BirdheimPlugin.Log.LogInfo($"{dropped} noted bird(s) forgotten: their bird house is gone");
        SaveNotes(player, notes);
        // The house a bird was flying to is gone: it looks for another.
        if (HomingOf(player) != null && !notes.Exists(note => note.Id == 0)) Rehome(player, notes);
    }

    // The names of the birds the notes say rest in a house.
    public static List<string> HousedNames(Player player)
    {
        List<string> names = new();
        foreach (Note note in Notes(player)) names.Add(note.Name);
        return names;
    }

    // Where the housed birds rest, with the distance to the nearest noted house.
    public static string NoneAlong(Player player)
    {
        List<Note> notes = Notes(player);
        if (notes.Count == 0)
        {
            // Birds noted under another world's key.
            string current = NoteKey();
            foreach (string key in new List<string>(player.m_customData.Keys))
                if (key.StartsWith(NotePrefix, System.StringComparison.Ordinal) && key != current &&
                        Notes(player, key).Count > 0)
                    return Loc.L("flock.your_birds_rest_in_a_bird", key.Substring(NotePrefix.Length));
            return null;
        }
        Note nearest = notes[0];
        foreach (Note note in notes)
            if (Vector3.Distance(note.At, player.transform.position) < Vector3.Distance(nearest.At, player.transform.position)) nearest = note;
        List<string> names = new();
        foreach (Note note in notes) names.Add(note.Name);
        int distance = Mathf.RoundToInt(Vector3.Distance(nearest.At, player.transform.position));
        if (names.Count == 1) return Loc.L("flock.rests_in_the_bird_house_m", names[0], distance);
        string joined = Loc.L("common.and", string.Join(Loc.L("common.list_comma"), names.GetRange(0, names.Count - 1)), names[names.Count - 1]);
        return Loc.L("flock.rest_in_the_bird_house_m", joined, distance);
    }

    public static string Describe(Player player)
    {
        List<string> entries = new();
        foreach (Note note in Notes(player))
            entries.Add($"{note.Name} ({note.Species}) in the house at {note.At.x:F0},{note.At.z:F0}");
        return $"pending={(s_pending != null ? $"{s_pending.Id} coming={s_pending.Coming ?? "-"} for {Time.time - s_pending.SentAt:F1} s" : "-")} busy={Busy} noted: {(entries.Count > 0 ? string.Join("; ", entries) : "none")}";
    }
}
