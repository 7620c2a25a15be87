/*
 * Flies, lands and seats one companion bird on the client that owns its ZNetView. Each FixedUpdate
 * picks exactly one behaviour from a fixed priority chain: controlled flight, dash, trip home,
 * meal, work, escape, stay, hold, guard, mob, shoulder, follow. Each behaviour either sits
 * (SitStep), lands (Land then LandStep) or flies (Fly), and Fly steers the FlightModel and then
 * sweeps the move against colliders, terrain and water. Calls from other code only set flags and
 * goals (Staying, WantsShoulder, GoingHome, meal, work, dash) that the next step acts on. m_at is
 * the root's position; it is copied into Flight.Position before a step and read back after it.
 * LateUpdate then places the transform, scale and rest pose, and Publish mirrors shoulder, landed
 * and ship-relative state into the ZDO for other clients.
 */
using System;
using UnityEngine;

namespace Birdheim;

// The player's own bird. It flies itself through its FlightModel: follows, circles, perches, sits on
// the shoulder, stays, goes into a bird house, eats, works and fights for the gear. While BirdFlight
// flies it (Controlled/ControlledPerched) it obeys the FlightControls it is given.
internal sealed class Companion : MonoBehaviour
{
    // Perched first: a staying bird that sits is let go with its area (KeptBird tests State != 0).
    public enum Mode { Perched, Flying, Follow, Circling, Landing, Grounded, Comfort, Shoulder, Dismounted, Controlled, ControlledPerched }

    /// <summary>
    /// A label that the steps set as they run; FixedUpdate drops Guard and Mob back to Wait once
    /// they lapse.
    /// </summary>
    public enum Goal { Wait, Shoulder, Return, Circle, Mob, Guard, Escape, ToRoost }

    // One step's collision: speed into the surface, the bird's speed, the surface.
    public struct Contact
    {
        /// <summary>
        /// Also set when the step ended below terrain height; that contact has an upward normal and
        /// no Collider.
        /// </summary>
        public bool Hit;
        /// <summary>
        /// The speed along the inverse normal, zero when moving away; Sweep removes this part of
        /// the velocity.
        /// </summary>
        public float Into;
        /// <summary>
        /// The velocity's magnitude before Sweep changes it.
        /// </summary>
        public float Speed;
        public Vector3 Normal;
        public Collider Collider;
    }

    /// <summary>
    /// Written by SetStaying and read back in Awake, so a staying bird sits at its point again
    /// after a reload.
    /// </summary>
    private const string StayKey = "Birdheim_stay", StayAtKey = "Birdheim_stayAt";
    /// <summary>
    /// Cruise is the default speed given to Toward. Assist is how much velocity per second Fly may
    /// pull the model toward the wanted one. Past LeaveAt metres (flat) from the anchor a sitting
    /// bird leaves and a landing is given up. Past FarAt it flies back with Goal.Return at Cruise +
    /// 5.
    /// </summary>
    private const float Cruise = 11f, Assist = 25f, LeaveAt = 20f, FarAt = 26f;

    /// <summary>
    /// Cleared in OnDestroy when it points at this bird.
    /// </summary>
    public static Companion Local { get; set; }
    /// <summary>
    /// A stable hash, so every client reads the same ZDO key; Awake reads the owner's id from it.
    /// </summary>
    public static readonly int OwnerHash = "Birdheim_owner".GetStableHashCode();
    /// <summary>
    /// Foe looks for threats only within 10 s of this time; the start value of -99 keeps it quiet
    /// at first.
    /// </summary>
    public static float LastHitTime = -99f;

    public ZNetView NView;
    public RandomFlyingBird Vanilla;
    public FlightModel Flight;
    public Species Kind;
    public long OwnerId;
    public Mode State { get; set; }
    public Goal CurrentGoal { get; set; }
    public bool WantsShoulder { get; set; }
    public bool RightShoulder = true;
    /// <summary>
    /// The perch it sits on or is landing at; Lift sets it to default, so Valid is false while in
    /// free flight.
    /// </summary>
    public Perch Target;
    // What BirdFlight asks while it flies the bird, and the wind it flies in.
    public FlightControls Controls;
    /// <summary>
    /// Only Flown passes this to Flight.Step; Fly steps with zero wind.
    /// </summary>
    public Vector3 Wind;

    public bool Staying { get; private set; }
    public Vector3 StayPoint { get; private set; }
    public bool GoingHome { get; private set; }
    public BirdHouse Home { get; private set; }
    public int HomeSeat { get; private set; }
    public int HomeTake { get; private set; }
    /// <summary>
    /// Set by Near while it tries to reach the player; Lonely clears it while sitting and in the
    /// slower flight modes.
    /// </summary>
    public bool Stuck { get; private set; }

    public bool IsControlled => State == Mode.Controlled || State == Mode.ControlledPerched;
    public bool Eating => m_meal != 0;
    public bool Working => m_work != null;
    public bool Dashing => m_dashLeft > 0f;
    /// <summary>
    /// True during a meal, work, a dash, a trip home, controlled flight, a guard still running, or
    /// mobbing.
    /// </summary>
    public bool Busy => Eating || Working || Dashing || GoingHome || IsControlled || Time.time < m_guardUntil || CurrentGoal == Goal.Mob;
    /// <summary>
    /// The root stands at the feet, so the body is the species' model offset from it.
    /// </summary>
    public Vector3 Body => transform.TransformPoint(KindOrCrow.ModelOffset);

    /// <summary>
    /// Crow is the fallback when Species.Of found nothing.
    /// </summary>
    private Species KindOrCrow => Kind ?? Species.Crow;
    /// <summary>
    /// Landing, Comfort and Dismounted count as flying here, so Lift and Models treat those as
    /// airborne.
    /// </summary>
    private bool Sitting => State is Mode.Perched or Mode.Grounded or Mode.Shoulder or Mode.ControlledPerched;
    /// <summary>
    /// Used for every sphere cast and for the gap left beside food.
    /// </summary>
    private float Radius => Mathf.Clamp(KindOrCrow.BodyRadius, 0.05f, 0.3f);

    private BirdSounds m_sounds;
    private RestMoves m_rest;
    private ShoulderFeet m_feet;
    /// <summary>
    /// The landed model's local pose at Awake. LateUpdate adds rest moves on top of it, and
    /// OnDestroy puts it back.
    /// </summary>
    private Vector3 m_landedAt, m_landedScale = Vector3.one;
    private Quaternion m_landedTurn = Quaternion.identity;
    /// <summary>
    /// m_lastPosition is Flight.Position at the end of the previous FixedUpdate; Flown compares
    /// against it to tell whether BirdFlight moved the model.
    /// </summary>
    private Vector3 m_at, m_lastPosition;
    private Quaternion m_rot = Quaternion.identity;
    /// <summary>
    /// m_toward is the distance last measured by Toward; Fly shortens its look-ahead to stop short
    /// of that target and then resets it to MaxValue.
    /// </summary>
    private float m_yaw, m_scale = 1f, m_toward = float.MaxValue;
    /// <summary>
    /// The mode LandStep sits in on arrival.
    /// </summary>
    private Mode m_sitAs;
    /// <summary>
    /// m_perchAt is the earliest time Keep searches for a perch, and m_misses counts failed
    /// searches. m_unflown is how long BirdFlight has been inactive under control. m_fitFor and
    /// m_unfitFor time how long the shoulder has been usable or not.
    /// </summary>
    private float m_landingSince, m_perchAt, m_misses, m_beat, m_callAt, m_unflown, m_unfitFor, m_fitFor;
    /// <summary>
    /// m_inWater lets the splash sound play only when it enters water.
    /// </summary>
    private bool m_flapping, m_inWater, m_arrived;
    /// <summary>
    /// The best distance Near has seen and when it got it.
    /// </summary>
    private float m_closest = float.MaxValue, m_closerAt;
    // A straight dash or stoop: the root's end point, the time left and what follows it.
    private Vector3 m_dashTo, m_dashAfter;
    /// <summary>
    /// Seconds left of the dash; above zero, FixedUpdate runs DashStep before anything else.
    /// </summary>
    private float m_dashLeft;
    private Action m_dashDone;
    private Vector3 m_guardCentre;
    /// <summary>
    /// Each *Until is a Time.time deadline. m_orbit's sign sets which way Circle goes round and
    /// which side it follows on.
    /// </summary>
    private float m_guardUntil = -1f, m_escapeUntil = -1f, m_orbit = 1f;
    private Vector3 m_escapeDir;
    private Character m_foe;
    /// <summary>
    /// Foe rescans no sooner than this time.
    /// </summary>
    private float m_foeCheck;
    // A meal: 1 from the ground, 2 from the hand.
    private int m_meal;
    private ItemDrop m_food;
    private string m_mealName;
    private Player m_feeder;
    /// <summary>
    /// m_left is the seconds left of a meal or of work; m_peckAt counts down to the next peck.
    /// </summary>
    private float m_left, m_peckAt;
    /// <summary>
    /// Non-null means working; WorkStep runs it when the pecking time is up.
    /// </summary>
    private Action m_work;
    private Perch m_workSpot;
    private Vector3 m_pecked;
    /// <summary>
    /// With m_bowLength 0 and m_bowTime 1, no bow plays until Bow is called.
    /// </summary>
    private float m_bowDeg, m_bowLength, m_bowTime = 1f, m_waggle;
    /// <summary>
    /// Shared by every Sweep; hits past the first 16 are not seen.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[16];

    private void Awake()
    {
        NView = GetComponent<ZNetView>();
        Vanilla = GetComponent<RandomFlyingBird>();
        Kind = Species.Of(gameObject);
        Flight = new FlightModel();
        // Gull and Sparrow get their own tuning; other kinds keep FlightModel's defaults.
        if (Kind == Species.Gull) FlightModel.Gull(Flight);
        else if (Kind == Species.Sparrow) FlightModel.Sparrow(Flight);
        // Starts at the current position with no speed, facing where the transform faces.
        Flight.Reset(transform.position, Vector3.zero, transform.forward);
        m_at = m_lastPosition = transform.position;
        m_rot = transform.rotation;
        m_yaw = transform.eulerAngles.y;
        State = Mode.Flying;
        // Its landed pose is kept so rest moves can be offsets and OnDestroy can restore it.
        if (Vanilla != null && Vanilla.m_landedModel != null)
        {
            Transform landed = Vanilla.m_landedModel.transform;
            m_landedAt = landed.localPosition;
            m_landedTurn = landed.localRotation;
            m_landedScale = landed.localScale;
        }
        m_sounds = new BirdSounds(this);
        m_rest = new RestMoves(Kind);
        m_feet = ShoulderFeet.Attach(this);
        CompanionHover.Attach(gameObject); // its owner is set after the bird's Awake, and Refresh leaves companions alone
        // Without a valid net view nothing is read from the ZDO, and the bird stays a flyer with
        // no owner id.
        if (NView == null || !NView.IsValid()) return;
        ZDO zdo = NView.GetZDO();
        // Destroy(this) removes only this component; the bird's object stays, and OnDestroy
        // restores its models.
        if (zdo.GetBool("Birdheim_leaving", false))
        {
            Destroy(this); // on its way to a far house: no one's companion any more
            return;
        }
        OwnerId = zdo.GetLong(OwnerHash);
        Staying = zdo.GetBool(StayKey, false);
        StayPoint = zdo.GetVec3(StayAtKey, transform.position);
        // Only a bird loaded within 1 m of its stay point sits there at once; one further off is
        // flown back by StayStep.
        if (Staying && Vector3.Distance(transform.position, StayPoint) < 1f)
        {
            Target = Spot(StayPoint);
            // Flight.Position is set too, so the first SitStep and Publish see the stay point.
            m_at = Flight.Position = StayPoint;
            // Quiet, so loading plays no landing sound.
            Sit(Mode.Perched, quiet: true);
        }
    }

    private void OnDestroy()
    {
        // Lets go of the shoulder feet, if any.
        m_feet?.End();
        if (Local == this) Local = null;
        // Undoes the shoulder scale; Models(false) shows the flying model and hides the landed
        // one.
        transform.localScale = Vector3.one;
        Models(false);
        if (Vanilla != null && Vanilla.m_landedModel != null)
        {
            Transform landed = Vanilla.m_landedModel.transform;
            landed.localPosition = m_landedAt;
            landed.localRotation = m_landedTurn;
            landed.localScale = m_landedScale;
        }
        // Only the owner writes, clearing the shoulder flag so others no longer show it seated on
        // a shoulder.
        if (NView != null && NView.IsValid() && NView.IsOwner()) NView.GetZDO().Set("Birdheim_shoulder", false);
    }

    // ---- the statics ------------------------------------------------------------

    // The flying model is lifted by the species' body offset, so that the root stands at the feet in
    // the air as on a perch. Measured from the prefab, so calling it again changes nothing.
    public static void ApplyVisualOffset(RandomFlyingBird bird)
    {
        // Needs the scene's prefab to read the unmodified offset from.
        if (bird == null || bird.m_flyingModel == null || ZNetScene.instance == null) return;
        GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(bird.gameObject));
        RandomFlyingBird proto = prefab != null ? prefab.GetComponent<RandomFlyingBird>() : null;
        // The prefab itself is skipped, since its offset is the base that every copy adds to.
        if (proto == null || proto == bird || proto.m_flyingModel == null) return;
        Species kind = Species.Of(bird.gameObject) ?? Species.Crow;
        bird.m_flyingModel.transform.localPosition = proto.m_flyingModel.transform.localPosition + kind.ModelOffset;
    }

    /// <summary>
    /// A living character that is not a player, is untamed, and whose AI is MonsterAI.
    /// </summary>
    public static bool IsThreat(Character c) =>
        c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() && c.GetBaseAI() is MonsterAI;

    public static float HeightAboveGround(Vector3 p)
    {
        // Terrain height when the zone system knows it, else 1000 m below the point.
        float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float g) ? g : p.y - 1000f;
        // A ray from 0.1 m above the point raises the ground to any solid surface beneath it, such
        // as a roof.
        if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 1000f, Perches.SolidMask, QueryTriggerInteraction.Ignore))
            ground = Mathf.Max(ground, hit.point.y);
        // Height over the higher of surface and liquid. Example: point y 10, terrain 4, roof 7,
        // water 3 gives 3.
        return p.y - Mathf.Max(ground, Floating.GetLiquidLevel(p, 1f));
    }

    // The free space around a point: the nearest solid along the axes and the diagonals, up to 20 m.
    public static float Clearance(Vector3 p)
    {
        // Starts at 20 m and only ever shrinks.
        float clear = 20f;
        // 26 rays, every direction in the 3×3×3 grid but the centre; each ray only reaches as far
        // as the nearest hit so far, so the result is the minimum.
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector3 way = new Vector3(x, y, z);
                    if (way == Vector3.zero) continue;
                    if (Physics.Raycast(p, way.normalized, out RaycastHit hit, clear, Perches.SolidMask, QueryTriggerInteraction.Ignore))
                        clear = hit.distance;
                }
        return clear;
    }

    // Where the feet go on a player's shoulder, and which way the bird faces there.
    public static Vector3 Seat(Player player, bool right, out Quaternion rot)
    {
        Transform body = player.transform;
        // Yaw only, so the bird sits level whatever the body's pitch.
        rot = Quaternion.Euler(0f, body.eulerAngles.y, 0f);
        Animator animator = player.m_animator != null ? player.m_animator : player.GetComponentInChildren<Animator>();
        // Bone lookups need a humanoid rig.
        if (animator != null && animator.isHuman)
        {
            Transform shoulder = animator.GetBoneTransform(right ? HumanBodyBones.RightShoulder : HumanBodyBones.LeftShoulder);
            Transform arm = animator.GetBoneTransform(right ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm);
            if (shoulder != null && arm != null)
                return Vector3.Lerp(shoulder.position, arm.position, 0.55f) + Vector3.up * 0.05f;
        }
        // Without bones: 1.55 m up and 0.2 m to the chosen side.
        return body.position + Vector3.up * 1.55f + body.right * (right ? 0.2f : -0.2f);
    }

    // ---- what others ask of it ---------------------------------------------------

    public void SetStaying(bool stay)
    {
        // Staying and going to the shoulder exclude each other, so the shoulder wish is dropped.
        Staying = stay;
        if (stay)
        {
            WantsShoulder = false;
            CurrentGoal = Goal.Wait;
            // Already sitting on something fixed: that spot becomes the stay point, and Grounded
            // turns to Perched so StayStep only sits.
            if (State is Mode.Perched or Mode.Grounded or Mode.ControlledPerched)
            {
                StayPoint = m_at;
                if (State == Mode.Grounded) State = Mode.Perched;
            }
            else
            {
                // A perch near where it is, else the ground under it.
                Vector3 ground = Below(m_at).Point;
                // Unseen hides the bird's own colliders so the search cannot find its body.
                Perch spot = Unseen(() => Perches.Find(m_at, 0.5f, 6f, m_at, m_rot * Vector3.forward, ground, 24, 0f, 0.5f, 30f));
                // No perch found: the surface straight under it.
                if (!spot.Valid) spot = Below(m_at);
                StayPoint = spot.Point;
                // From the shoulder it first lifts off, then lands on the spot.
                if (State == Mode.Shoulder) TakeOff(Goal.Wait, false);
                // A flown bird keeps being flown; only its stay point is stored.
                if (!IsControlled) Land(spot, Mode.Perched);
            }
        }
        else if (State == Mode.Perched)
        {
            // Released from staying, a perched bird goes back to the shoulder or the player; any
            // other state carries on.
            TakeOff(WantsShoulder ? Goal.Shoulder : Goal.Return, false);
        }
        if (NView == null || !NView.IsValid()) return;
        ZDO zdo = NView.GetZDO();
        // Both keys are written on every call, so Awake finds the latest point.
        zdo.Set(StayKey, stay);
        zdo.Set(StayAtKey, StayPoint);
        zdo.Persistent = stay; // a staying bird waits in the world; a follower goes with the player
    }

    public void ToShoulder()
    {
        // Goes through SetStaying so the ZDO keys and persistence change too.
        if (Staying) SetStaying(false);
        WantsShoulder = true;
        // Already seated or flown by BirdFlight: only the wish is recorded, and ShoulderStep acts
        // on it later.
        if (State == Mode.Shoulder || IsControlled) return;
        CurrentGoal = Goal.Shoulder;
        // A sitting bird must take off first; a flying one is brought in by ShoulderStep.
        if (Sitting) TakeOff(Goal.Shoulder, false);
    }

    public void OffShoulder()
    {
        WantsShoulder = false;
        if (IsControlled) return;
        // Seated or on the way in, it takes off; otherwise only a shoulder or circle goal is
        // dropped.
        if (State is Mode.Shoulder or Mode.Comfort or Mode.Dismounted) TakeOff(Goal.Wait, false);
        else if (CurrentGoal is Goal.Shoulder or Goal.Circle) CurrentGoal = Goal.Wait;
    }

    public void TakeOff(Goal goal, bool startled)
    {
        // Controlled flight ignores every take-off.
        if (IsControlled) return;
        CurrentGoal = goal;
        if (goal == Goal.Escape)
        {
            // Escape lasts 3.5 s, flown by FixedUpdate along this direction: random on the flat
            // with a 0.6 upward part, normalised.
            m_escapeUntil = Time.time + 3.5f;
            Vector2 side = UnityEngine.Random.insideUnitCircle.normalized;
            m_escapeDir = new Vector3(side.x, 0.6f, side.y).normalized;
        }
        // A startled bird jumps at 4 m/s, a calm one at 2.5; on a flying bird Lift only cancels
        // landing.
        Lift(startled ? 4f : 2.5f);
        // Holds back the next perch search by 6 s or 2 s.
        m_perchAt = Time.time + (startled ? 6f : 2f);
        if (startled) Caw(1);
    }

    public void ComeBack() => TakeOff(WantsShoulder ? Goal.Shoulder : Goal.Return, false);

    // A whistle heard: it answers, and one already there shows it heard.
    public void Answer(bool already, Player player)
    {
        // Two calls when it comes, one when it was already there.
        Caw(already ? 1 : 2);
        if (player != null && Sitting) Face(player.transform.position);
        if (already) Idle(UnityEngine.Random.value);
    }

    public void Petted(Vector3 from)
    {
        // In the air a pat only wags the wings.
        if (!Sitting)
        {
            m_waggle = 0.6f;
            return;
        }
        // On the shoulder it keeps the player's facing.
        if (State != Mode.Shoulder) Face(from);
        m_rest.Start(RestMoves.Move.Fluff);
        Bow(12f, 0.4f);
    }

    public void Caw(int count)
    {
        if (Vanilla != null && Vanilla.m_randomNoise != null) BirdSounds.Call(Vanilla, count);
    }

    public void GearCaw() => Caw(1);

    // A rest move when it sits; a wag of the wings in the air.
    public void Idle(float roll)
    {
        // On the ground or a shoulder a random rest move picked from roll; in the air a wing
        // waggle.
        if (Sitting) m_rest.StartAny(roll);
        else m_waggle = 0.6f;
    }

    public void Bow(float degrees, float seconds)
    {
        m_bowDeg = degrees;
        // The 0.05 s floor keeps LateUpdate from dividing by zero.
        m_bowLength = Mathf.Max(0.05f, seconds);
        m_bowTime = 0f;
    }

    public void GoHome(BirdHouse house, int seat, int thenTake)
    {
        // Going home ends staying, meals and work first, so none of them outranks it in
        // FixedUpdate.
        if (house == null) return;
        if (Staying) SetStaying(false);
        EndMeal();
        EndWork();
        GoingHome = true;
        Home = house;
        HomeSeat = seat;
        HomeTake = thenTake;
        // Cleared so Flock.Arrived is called once this trip.
        m_arrived = false;
        TakeOff(Goal.ToRoost, false);
    }

    public void EndHome()
    {
        // Only a bird that was on its way home takes off again.
        bool wasHome = GoingHome;
        GoingHome = false;
        Home = null;
        m_arrived = false;
        if (wasHome && !IsControlled) TakeOff(WantsShoulder ? Goal.Shoulder : Goal.Return, false);
    }

    /// <summary>
    /// On the shoulder at any distance; otherwise sitting within 2.5 m of the player.
    /// </summary>
    public bool CanEatFromHand(Player player) =>
        player != null && !IsControlled && !Eating && (State == Mode.Shoulder
            || Sitting && Vector3.Distance(transform.position, player.transform.position) < 2.5f);

    public void EatFromHand(Player player, string itemName)
    {
        // Kind 2 has no food object and no landing: MealStep pecks wherever the bird is.
        m_meal = 2;
        m_feeder = player;
        m_mealName = itemName;
        m_left = Settings.EatTime.Value;
        // Zero means the first peck comes at once.
        m_peckAt = 0f;
        if (player != null && State != Mode.Shoulder) Face(player.transform.position);
    }

    public void GoEat(ItemDrop drop)
    {
        if (drop == null) return;
        EndWork();
        // Kind 1 eats from the ground; MealStep ends it if the drop goes or loses its mark.
        m_meal = 1;
        m_food = drop;
        m_feeder = Player.m_localPlayer;
        m_left = Settings.EatTime.Value;
        m_peckAt = 0f;
        Land(FoodSpot(), Mode.Grounded);
    }

    // Beside the food, on the side it comes from.
    private Perch FoodSpot()
    {
        Vector3 at = m_food.transform.position;
        // The flat way from food to bird. Example: bird 3 m east, radius 0.15, gives a spot 0.35 m
        // east of the food, on the surface there.
        Vector3 side = VectorMath.Flat(m_at - at);
        return Below(at + (side.sqrMagnitude > 0.01f ? side.normalized : Vector3.forward) * (0.2f + Radius));
    }

    public void GoWork(Perch spot, Vector3 peckAt, float peckSeconds, Action done)
    {
        EndMeal();
        // An empty delegate for null, because a non-null m_work is what marks the bird as working.
        m_work = done ?? delegate { };
        m_workSpot = spot;
        m_pecked = peckAt;
        m_left = peckSeconds;
        m_peckAt = 0f;
        Land(spot, Mode.Grounded);
    }

    public void EndWork()
    {
        if (m_work == null) return;
        m_work = null;
        // Only a bird on the ground or coming in takes off; otherwise it carries on where it is.
        if (State == Mode.Grounded || State == Mode.Landing) TakeOff(WantsShoulder ? Goal.Shoulder : Goal.Wait, false);
    }

    // A straight dive so that the body meets `meet` in `seconds`, carried on a little the way the
    // shot flew.
    public void Dash(Vector3 meet, float seconds, Vector3 shotVelocity)
    {
        if (IsControlled) return;
        // No callback; m_dashAfter below sets the velocity it leaves the dash with.
        Straight(meet, seconds, null);
        // 3 m/s on along the shot plus 2 m/s up, or straight up at 3 m/s when the shot had no
        // speed.
        m_dashAfter = shotVelocity.sqrMagnitude > 0.01f ? shotVelocity.normalized * 3f + Vector3.up * 2f : Vector3.up * 3f;
    }

    // Circles the centre for as long as it is called, and a moment beyond.
    public void Guard(Vector3 centre)
    {
        if (IsControlled || GoingHome || Staying) return;
        m_guardCentre = centre;
        // Lasts 1 s past the latest call, so a caller must keep calling.
        m_guardUntil = Time.time + 1f;
        CurrentGoal = Goal.Guard;
    }

    public void Strike(Vector3 aim, float seconds, Action onArrive)
    {
        // Under control there is no strike flight; the callback runs at once.
        if (IsControlled)
        {
            onArrive?.Invoke();
            return;
        }
        Straight(aim, seconds, onArrive ?? delegate { });
        // After the strike it climbs at 5 m/s and backs off 2 m/s away from the aim on the flat.
        m_dashAfter = Vector3.up * 5f + VectorMath.Flat(transform.position - aim).normalized * 2f;
    }

    private void Straight(Vector3 bodyAt, float seconds, Action done)
    {
        // Lift(0) leaves a perch without the hop sound, since Lift plays it only for an upward
        // push.
        Lift(0f);
        State = Mode.Flying;
        // Stores a root position, so the body, not the feet, meets the point.
        m_dashTo = bodyAt - (Body - transform.position);
        m_dashLeft = Mathf.Max(0.1f, seconds);
        m_dashDone = done;
    }

    // ---- the step ------------------------------------------------------------------

    private void FixedUpdate()
    {
        // Only the owner moves the bird; other clients see the transform it syncs.
        if (NView == null || !NView.IsValid() || !NView.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        Player player = Player.m_localPlayer;
        if (State != Mode.Shoulder && m_feet != null) m_feet.End(); // the sitting mesh is for the shoulder alone
        // The first match wins; for example a meal outranks staying, so a staying bird fed from
        // the hand eats before it sits again.
        if (IsControlled) Flown(dt);
        else if (m_dashLeft > 0f) DashStep(dt);
        else if (GoingHome) HomeStep(dt);
        else if (m_meal != 0) MealStep(dt, player);
        else if (m_work != null) WorkStep(dt);
        else if (Time.time < m_escapeUntil) Fly(dt, m_escapeDir * Cruise, true);
        else if (Staying) StayStep(dt);
        else if (player == null) Hold(dt);
        else if (Time.time < m_guardUntil) Circle(dt, m_guardCentre, 3.5f, 9f, Goal.Guard);
        else if (Foe(player) is { } foe) Circle(dt, foe.transform.position + Vector3.up * 5f, 4f, 9f, Goal.Mob);
        else if (WantsShoulder && !player.InInterior()) ShoulderStep(dt, player);
        else Keep(dt, player);
        // Expired guard and lost foes hand the goal back to Wait.
        if (CurrentGoal == Goal.Guard && Time.time >= m_guardUntil && m_dashLeft <= 0f) CurrentGoal = Goal.Wait;
        if (CurrentGoal == Goal.Mob && m_foe == null) CurrentGoal = Goal.Wait;
        // Runs every step to keep Stuck and the idle calls current.
        Lonely(dt);
        // Flown compares the next step's position against this.
        m_lastPosition = Flight.Position;
        if (!NView.IsValid()) return; // put away in this step (into a house): its ZDO is gone
        Publish();
    }

    private void LateUpdate()
    {
        if (NView == null || !NView.IsValid() || !NView.IsOwner()) return;
        float dt = Time.deltaTime;
        Player player = Player.m_localPlayer;
        // Bow: a half sine over m_bowLength. Example: Bow(30, 0.3) pitches to 30° at 0.15 s and
        // back by 0.3 s.
        m_bowTime += dt;
        m_waggle = Mathf.Max(0f, m_waggle - dt);
        float bow = m_bowTime < m_bowLength ? m_bowDeg * Mathf.Sin(Mathf.PI * m_bowTime / m_bowLength) : 0f;
        // A 0.6 s waggle runs 1.2 cycles of ±25° roll as it counts down.
        float roll = m_waggle > 0f ? 25f * Mathf.Sin(m_waggle * 4f * Mathf.PI) : 0f;
        bool shoulder = State == Mode.Shoulder && player != null;
        // Eases at 2 units per second to the species' shoulder scale while seated, else to 1.
        m_scale = Mathf.MoveTowards(m_scale, shoulder && KindOrCrow.ShoulderScale > 0f ? KindOrCrow.ShoulderScale : 1f, dt * 2f);
        transform.localScale = Vector3.one * m_scale;
        if (shoulder)
        {
            // The seat is recomputed each frame, so it follows the animated bones.
            m_at = Seat(player, RightShoulder, out m_rot);
            Flight.Position = m_lastPosition = m_at;
            // The model moves with the player, so a take-off inherits their speed.
            Flight.Velocity = player.GetVelocity();
        }
        // Bow and roll go on the transform only, never into m_rot.
        transform.SetPositionAndRotation(m_at, m_rot * Quaternion.Euler(bow, 0f, roll));
        if (shoulder) m_feet?.Settle(player, false, dt);
        // Rest moves change only the landed model, and only while sitting.
        if (Vanilla != null && Vanilla.m_landedModel != null && Sitting)
        {
            // Sleepiness applies only perched or on the shoulder.
            m_rest.Step(dt, RestMoves.SleepyWeather() && State is Mode.Perched or Mode.Shoulder);
            Transform landed = Vanilla.m_landedModel.transform;
            landed.localRotation = m_landedTurn * m_rest.Turn;
            landed.localPosition = m_landedAt + Vector3.up * m_rest.Lift;
            landed.localScale = Vector3.Scale(m_landedScale, m_rest.Puff);
        }
    }

    // Flown by BirdFlight: the controls it is given, or the steps it takes itself.
    private void Flown(float dt)
    {
        // Half a second without BirdFlight releases control: a perched bird stays Perched, a
        // flying one flies back with Goal.Return.
        if (!BirdFlight.Active)
        {
            if ((m_unflown += dt) < 0.5f) return;
            m_unflown = 0f;
            CurrentGoal = Goal.Return;
            State = State == Mode.ControlledPerched ? Mode.Perched : Mode.Flying;
            return;
        }
        m_unflown = 0f;
        bool given = Controls != null;
        if (State == Mode.ControlledPerched)
        {
            SitStep(dt);
            // Sitting under control, it waits for flap or burst.
            if (!given || !(Controls.Flap || Controls.Burst)) return;
            Vector3 ahead = VectorMath.Flat(Controls.Aim);
            ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : VectorMath.Flat(transform.forward).normalized;
            // Dive with flap or burst hops along the perch instead of taking off.
            if (Controls.Dive)
            {
                Hop(ahead);
                return;
            }
            // Leaves with the perch's velocity plus 2.5 m/s up and 2 m/s ahead.
            Vector3 carry = Target.Velocity;
            Lift(2.5f);
            Flight.Reset(m_at, carry + Vector3.up * 2.5f + ahead * 2f, ahead);
            State = Mode.Controlled;
            return;
        }
        Vector3 from = m_lastPosition;
        // The threshold is 0.1 mm of movement.
        bool stepped = (Flight.Position - from).sqrMagnitude > 1e-8f; // BirdFlight stepped it itself
        if (!stepped && given) Flight.Step(dt, Controls, Wind);
        m_flapping = given && Controls.Flap;
        Vector3 to = Flight.Position, velocity = Flight.Velocity;
        Contact contact = Sweep(from, ref to, ref velocity, out Vector3 point);
        Flight.Position = to;
        Flight.Velocity = velocity;
        Moved(dt, contact);
        // It sits when the surface is at most about 45.6° from flat (normal y over 0.7) and it
        // hits slower than 5 m/s.
        if (contact.Hit && contact.Normal.y > 0.7f && contact.Speed < 5f)
        {
            Perch landed = new Perch { Point = point, Normal = contact.Normal, On = contact.Collider, Kind = KindOf(contact.Collider), Valid = true };
            // Board ties the perch to any ship under it, so the bird rides along.
            landed.Board(Perches.ShipOf(contact.Collider));
            Target = landed;
            m_at = Flight.Position = point;
            Sit(Mode.ControlledPerched, quiet: false);
        }
    }

    private void DashStep(float dt)
    {
        Vector3 from = m_at;
        // Each step covers dt/left of what remains, which keeps the speed constant and arrives as
        // time runs out. Example: 0.5 s left and dt 0.02 moves 4%.
        float step = Mathf.Min(1f, dt / m_dashLeft);
        m_at = Vector3.Lerp(m_at, m_dashTo, step);
        m_dashLeft -= dt;
        // The speed is derived only so that Pose and sounds match.
        Flight.Velocity = (m_at - from) / dt;
        Flight.Position = m_at;
        Pose(Flight.Velocity);
        if (m_dashLeft > 0f) return;
        m_dashLeft = 0f;
        // Leaves the dash flying along m_dashAfter.
        Flight.Reset(m_at, m_dashAfter, m_dashAfter);
        // Cleared before the call, so a dash started from inside the callback keeps its own
        // callback.
        Action done = m_dashDone;
        m_dashDone = null;
        done?.Invoke();
    }

    private void HomeStep(float dt)
    {
        // The house is gone: the trip ends and the bird returns.
        if (Home == null || !Home.Valid)
        {
            EndHome();
            return;
        }
        CurrentGoal = Goal.ToRoost;
        if (State == Mode.Perched)
        {
            SitStep(dt);
            return;
        }
        if (State != Mode.Landing)
            Land(new Perch { Point = Home.SeatPoint(HomeSeat), Normal = Vector3.up, Kind = "piece", Valid = true }, Mode.Perched);
        if (!LandStep(dt, 12f)) return;
        m_yaw = Home.SeatYaw(HomeSeat);
        // Comes after the yaw is set, so a re-landed bird faces the seat the same way.
        if (m_arrived) return; // back on the seat after a fright: the house was asked already
        m_arrived = true;
        Flock.Arrived(this);
    }

    private void MealStep(float dt, Player player)
    {
        // A ground meal ends when the drop is gone or no longer marked.
        if (m_meal == 1 && (m_food == null || !Feeding.IsMarked(m_food)))
        {
            EndMeal(); // taken by someone, or gone
            TakeOff(WantsShoulder ? Goal.Shoulder : Goal.Wait, false);
            return;
        }
        // A ground meal begins once it is down beside the food.
        if (m_meal == 1 && State != Mode.Grounded)
        {
            if (State != Mode.Landing) Land(FoodSpot(), Mode.Grounded);
            LandStep(dt, 8f);
            return;
        }
        if (Sitting) SitStep(dt); // on the shoulder it is seated in LateUpdate
        else Hold(dt);
        if (m_meal == 1) Face(m_food.transform.position);
        Peck(dt);
        // Each step takes dt off the meal time; eating finishes at zero.
        if ((m_left -= dt) > 0f) return;
        string what = m_mealName;
        if (m_meal == 1)
        {
            // A ground meal is named from the food itself.
            what = Localization.instance.Localize(m_food.m_itemData.m_shared.m_name);
            ZNetView food = m_food.m_nview;
            if (food != null && food.IsValid())
            {
                // Takes ownership when needed, then destroys the food through the scene.
                if (!food.IsOwner()) food.ClaimOwnership();
                ZNetScene.instance.Destroy(m_food.gameObject);
            }
        }
        Player feeder = m_feeder != null ? m_feeder : player;
        bool ground = m_meal == 1;
        // Meal state is cleared before Feeding.Eaten runs.
        EndMeal();
        Feeding.Eaten(feeder, what);
        // After a hand meal it stays where it is.
        if (ground) TakeOff(WantsShoulder ? Goal.Shoulder : Goal.Wait, false);
    }

    private void EndMeal()
    {
        m_meal = 0;
        m_food = null;
        m_feeder = null;
    }

    private void WorkStep(float dt)
    {
        if (State != Mode.Grounded)
        {
            if (State != Mode.Landing) Land(m_workSpot, Mode.Grounded);
            // 25 s without getting down ends the work.
            if (!LandStep(dt, 10f) && Time.time - m_landingSince > 25f) EndWork();
            return;
        }
        SitStep(dt);
        Face(m_pecked);
        Peck(dt);
        if ((m_left -= dt) > 0f) return;
        // Cleared before the call, as with a dash.
        Action done = m_work;
        EndWork();
        done();
    }

    private void Peck(float dt)
    {
        if ((m_peckAt -= dt) > 0f) return;
        // A 30° bow every 0.55–0.9 s.
        m_peckAt = UnityEngine.Random.Range(0.55f, 0.9f);
        Bow(30f, 0.3f);
    }

    private void StayStep(float dt)
    {
        if (State == Mode.Perched)
        {
            SitStep(dt);
            return;
        }
        // Lands again when the current target drifted over 0.5 m from the stay point.
        if (State != Mode.Landing || Vector3.Distance(Target.Point, StayPoint) > 0.5f) Land(Spot(StayPoint), Mode.Perched);
        CurrentGoal = Goal.Wait;
        // After 40 s without arriving it lands again, which restarts the timer.
        if (!LandStep(dt, Cruise) && Time.time - m_landingSince > 40f) Land(Spot(StayPoint), Mode.Perched);
    }

    private void ShoulderStep(float dt, Player player)
    {
        bool fit = Fit(player);
        // Example: unfit, then fit for 0.6 s while Dismounted, moves it to Comfort.
        m_fitFor = fit ? m_fitFor + dt : 0f;
        m_unfitFor = fit ? 0f : m_unfitFor + dt;
        Vector3 seat = Seat(player, RightShoulder, out Quaternion rot);
        switch (State)
        {
            case Mode.Shoulder:
                CurrentGoal = Goal.Shoulder;
                if (!fit)
                {
                    // Lifted off when the shoulder becomes unusable.
                    Lift(2f); // off it while the shoulder is no place to sit
                    State = Mode.Dismounted;
                }
                return;
            case Mode.Dismounted:
                // 4 s unfit gives up to circling; 0.5 s fit again starts the approach.
                if (m_unfitFor > 4f) State = Mode.Circling;
                else if (m_fitFor > 0.5f) State = Mode.Comfort;
                // Holds 1.5 m above the seat and 1 m behind the player.
                Fly(dt, Toward(seat + Vector3.up * 1.5f - player.transform.forward, Cruise, player.GetVelocity()), true);
                return;
            case Mode.Comfort:
                CurrentGoal = fit ? Goal.Shoulder : Goal.Circle;
                if (!fit)
                {
                    State = Mode.Circling;
                    return;
                }
                float away = Vector3.Distance(m_at, seat);
                // Past 6 m the approach starts over through the default branch.
                if (away > 6f)
                {
                    State = Mode.Flying;
                    return;
                }
                // The last stretch matches the player's pace and eases into the seat.
                float speed = Mathf.Clamp(away * 3f, 1.5f, 9f) + player.GetVelocity().magnitude;
                // Example: 2 m off with the player still gives clamp(6, 1.5, 9) = 6 m/s.
                Vector3 next = Vector3.MoveTowards(m_at, seat, speed * dt);
                Flight.Velocity = (next - m_at) / dt;
                Flight.Position = m_at = next;
                Pose(Flight.Velocity.sqrMagnitude > 0.25f ? Flight.Velocity : rot * Vector3.forward);
                // Seats within 6 cm.
                if (away > 0.06f) return;
                m_rot = rot;
                Sit(Mode.Shoulder, quiet: true);
                m_sounds.Landed(true);
                m_feet?.Begin();
                return;
            default:
                // Any sitting or landing bird lifts off to head for the shoulder.
                if (State is Mode.Perched or Mode.Grounded or Mode.Landing) Lift(2.5f);
                CurrentGoal = fit ? Goal.Shoulder : Goal.Circle;
                if (!fit)
                {
                    Circle(dt, Bond.Followed(player) + Vector3.up * 7f, 6f, 8f, Goal.Circle);
                    return;
                }
                float far = Vector3.Distance(m_at, seat);
                Near(far);
                if (far < 5f)
                {
                    // Takes the shoulder on the player's side it comes from.
                    RightShoulder = Vector3.Dot(m_at - player.transform.position, player.transform.right) >= 0f;
                    State = Mode.Comfort;
                    return;
                }
                State = Mode.Flying;
                // Aims above the seat by 20% of the distance, at most 3 m, at Cruise + 3.
                Fly(dt, Toward(seat + Vector3.up * Mathf.Min(3f, far * 0.2f), Cruise + 3f, player.GetVelocity()), true);
                return;
        }
    }

    // A shoulder to sit on: not in water, not falling, not dead, not away.
    private static bool Fit(Player player) =>
        !player.IsDead() && !player.IsTeleporting() && !player.InInterior()
        && Floating.GetLiquidLevel(player.transform.position, 1f) < player.transform.position.y + 1f
        && player.GetVelocity().magnitude < 12f;

    // Follows the player: along when they move, a perch or a circle when they stand, at the last
    // outdoor spot while they are indoors.
    private void Keep(float dt, Player player)
    {
        bool indoors = player.InInterior();
        Vector3 anchor = Bond.Followed(player);
        // Indoors the player's pace is ignored.
        Vector3 pace = indoors ? Vector3.zero : player.GetVelocity();
        float moving = VectorMath.Flat(pace).magnitude;
        float away = VectorMath.Flat(m_at - anchor).magnitude;
        if (State is Mode.Shoulder or Mode.Comfort or Mode.Dismounted)
        {
            // The seat would be indoors, so it is put 3 m above the anchor.
            if (indoors && State == Mode.Shoulder) m_at = Flight.Position = anchor + Vector3.up * 3f; // it waits outside
            Lift(2f);
            State = Mode.Flying;
        }
        if (CurrentGoal is not (Goal.Wait or Goal.Return or Goal.Circle)) CurrentGoal = Goal.Wait;
        // A Return goal ends within 12 m.
        if (CurrentGoal == Goal.Return && away < 12f) CurrentGoal = Goal.Wait;
        if (State is Mode.Perched or Mode.Grounded)
        {
            SitStep(dt);
            // A ground seat only needs no enemy within 7 m; other perches must pass StillGood.
            bool good = Target.Kind == "ground" && State == Mode.Grounded ? !Perches.EnemyNear(Target.Point, 7f) : Perches.StillGood(ref Target, anchor);
            // Leaves when the perch is bad, when returning, past 20 m, or past 12 m while the
            // player moves. Example: the player runs 4 m/s at 13 m away; it takes off with Wait.
            if (!good || CurrentGoal == Goal.Return || away > LeaveAt || moving > 2.5f && away > 12f)
                TakeOff(away > FarAt ? Goal.Return : Goal.Wait, false);
            return;
        }
        if (State == Mode.Landing)
        {
            bool good = Target.Kind == "ground" || Perches.StillGood(ref Target, anchor);
            // Keeps landing while the perch holds, the player is slow or near, the perch is within
            // 20 m of the anchor, and under 20 s have passed.
            if (good && (moving < 2.5f || away < 10f) && VectorMath.Flat(Target.Point - anchor).magnitude < LeaveAt && Time.time - m_landingSince < 20f)
            {
                LandStep(dt, Cruise);
                return;
            }
            State = Mode.Flying;
            // An abandoned landing waits 2 s before the next search.
            m_perchAt = Time.time + 2f;
        }
        Near(away);
        if (away > FarAt || CurrentGoal == Goal.Return)
        {
            State = Mode.Flying;
            Fly(dt, Toward(anchor + Vector3.up * 5f, Cruise + 5f, pace), true);
            return;
        }
        if (moving > 1.5f)
        {
            // Along with the player: behind and above, at their pace.
            State = away < 10f ? Mode.Follow : Mode.Flying;
            if (CurrentGoal == Goal.Circle) CurrentGoal = Goal.Wait;
            // 3 m behind, 4 m up and 1.5 m to one side.
            Vector3 behind = anchor - pace.normalized * 3f + Vector3.up * 4f + Vector3.Cross(Vector3.up, pace.normalized) * m_orbit * 1.5f;
            Fly(dt, Toward(behind, Cruise, pace), true);
            m_misses = 0;
            return;
        }
        // A perch search every 2.5 s while the player stands.
        if (Time.time >= m_perchAt)
        {
            m_perchAt = Time.time + 2.5f;
            Perch perch = Choose(player, anchor, indoors);
            if (perch.Valid)
            {
                m_misses = 0;
                CurrentGoal = Goal.Wait;
                Land(perch, Mode.Perched);
                return;
            }
            // On the third failed search it settles on the ground 3–6 m from the anchor.
            if (++m_misses >= 3)
            {
                // Nothing to sit on: down on the ground near the player.
                Vector2 side = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 6f);
                Perch ground = Below(anchor + new Vector3(side.x, 0f, side.y));
                ground.Kind = "ground";
                m_misses = 0;
                CurrentGoal = Goal.Wait;
                Land(ground, Mode.Grounded);
                return;
            }
        }
        // Between searches, and whenever one fails, it circles 7 m above the anchor.
        Circle(dt, anchor + Vector3.up * 7f, 6f, 7f, Goal.Circle);
    }

    // A perch near the player: a spot on their ship, or the best of the world's.
    private Perch Choose(Player player, Vector3 anchor, bool indoors)
    {
        Ship ship = indoors ? null : player.GetStandingOnShip();
        // On a ship the perch comes from the ship's own spots.
        if (ship != null) return ShipSpots.Pick(ship, player.transform.position, Target.Point);
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
        return Unseen(() => Perches.Find(anchor, 3f, 14f, eye.position, eye.forward, anchor, 36, 2.5f, 1f, Perches.BelowHigh(anchor)));
    }

    private Character Foe(Player player)
    {
        // Mobbing needs the watch setting, a hit within 10 s, and the player outdoors.
        if (!Settings.Watch.Value || Time.time - LastHitTime > 10f || player.InInterior())
            return m_foe = null;
        // Drops a foe that died or is over 25 m from the player.
        if (m_foe != null && (m_foe.IsDead() || Vector3.Distance(m_foe.transform.position, player.transform.position) > 25f)) m_foe = null;
        // Rescans twice a second.
        if (Time.time < m_foeCheck) return m_foe;
        m_foeCheck = Time.time + 0.5f;
        // The nearest threat within 15 m replaces it; if none is nearer, a foe kept above stays.
        float best = 15f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsThreat(c)) continue;
            float d = Vector3.Distance(c.transform.position, player.transform.position);
            if (d < best)
            {
                best = d;
                m_foe = c;
            }
        }
        return m_foe;
    }

    private void Hold(float dt)
    {
        if (Sitting)
        {
            SitStep(dt);
            return;
        }
        // Without a player it comes down to what lies under it.
        if (State != Mode.Landing) Land(Below(m_at), Mode.Perched);
        LandStep(dt, 6f);
    }

    private void Circle(float dt, Vector3 centre, float radius, float speed, Goal goal)
    {
        // Sitting birds lift off to circle.
        if (Sitting) Lift(2.5f);
        State = Mode.Circling;
        CurrentGoal = goal;
        Vector3 off = VectorMath.Flat(m_at - centre);
        off = off.sqrMagnitude > 0.01f ? off.normalized : Vector3.forward;
        // Aims 40° ahead on the ring, so it keeps going round rather than inward.
        Vector3 ahead = centre + Quaternion.AngleAxis(m_orbit * 40f, Vector3.up) * off * radius;
        // The height swings by ±CircleWave about the centre.
        ahead.y = centre.y + Settings.CircleWave.Value * Mathf.Sin(Time.time * 0.7f);
        // Arrive off, so it keeps full speed on the ring.
        Fly(dt, Toward(ahead, speed, Vector3.zero, arrive: false), true);
    }

    // ---- motion ---------------------------------------------------------------------

    // The wanted velocity toward a point, slowing to arrive, on top of a carried one.
    private Vector3 Toward(Vector3 point, float cruise, Vector3 carry, bool arrive = true)
    {
        Vector3 to = point - m_at;
        float distance = to.magnitude;
        // Kept so Fly can stop its look-ahead short of this point.
        m_toward = distance;
        if (distance < 0.01f) return carry;
        // Slows as if braking at 6 m/s². Example: 3 m away gives sqrt(36) = 6 m/s, under Cruise
        // 11.
        float speed = arrive ? Mathf.Min(cruise, Mathf.Sqrt(2f * 6f * distance)) : cruise;
        return carry + to / distance * speed;
    }

    // One step on the wing: the flight model flies toward the wanted velocity, an assist keeps it
    // there, and the world keeps it out of the ground and walls.
    private void Fly(float dt, Vector3 want, bool solid)
    {
        float speed = want.magnitude;
        if (solid && speed > 0.1f)
        {
            // Out of the way of what lies ahead, short of where it goes, and up off the ground.
            Vector3 way = want / speed;
            // Looks speed × 0.8 + 1.5 m ahead, but 1 m short of the target. Example: 11 m/s and 5
            // m to go gives 4 m.
            float look = Mathf.Min(speed * 0.8f + 1.5f, m_toward - 1f);
            m_toward = float.MaxValue;
            if (look > 0.1f && Physics.SphereCast(m_at + Vector3.up * Radius, Radius, way, out RaycastHit hit, look, Perches.SolidMask, QueryTriggerInteraction.Ignore)
                && !hit.collider.transform.IsChildOf(transform))
                want += (hit.normal + Vector3.up) * speed * 0.8f;
            float low = HeightAboveGround(m_at + want * 0.4f);
            // Where it will be in 0.4 s is under 2 m high: it climbs at least (2 − height) × 3.
            // Example: 0.5 m gives 4.5 m/s up.
            if (low < 2f) want.y = Mathf.Max(want.y, (2f - low) * 3f);
        }
        var controls = new FlightControls();
        float now = Flight.Speed;
        controls.Aim = speed > 0.1f ? want / speed : Flight.Nose;
        // Flaps when it needs more speed, wants to climb or is slow; flares when over 3 m/s too
        // fast.
        controls.Flap = speed > now - 0.5f || want.y > 0.5f || now < 4f;
        controls.Flare = now > speed + 3f;
        controls.Climb = Mathf.Clamp01(want.y / 4f);
        Vector3 from = m_at;
        Flight.Position = from;
        Flight.Step(dt, controls, Vector3.zero);
        // A NaN from the model is replaced by a fresh start at the wanted velocity.
        if (float.IsNaN(Flight.Velocity.x) || float.IsNaN(Flight.Position.x)) Flight.Reset(from, want, want);
        // Then pulled toward the wanted velocity by at most Assist × dt.
        Flight.Velocity = Vector3.MoveTowards(Flight.Velocity, want, Assist * dt);
        m_flapping = controls.Flap;
        Vector3 to = from + Flight.Velocity * dt, velocity = Flight.Velocity;
        // Unsolid flight, used by LandStep within 6 m, skips the sweep.
        Contact contact = solid ? Sweep(from, ref to, ref velocity, out _) : default;
        Flight.Position = to;
        Flight.Velocity = velocity;
        Moved(dt, contact);
    }

    // The step's move against the world: stopped and slid along what it hits, kept above the
    // ground and the water.
    private Contact Sweep(Vector3 from, ref Vector3 to, ref Vector3 velocity, out Vector3 point)
    {
        Contact contact = new Contact { Speed = velocity.magnitude };
        point = to;
        Vector3 delta = to - from;
        float length = delta.magnitude, radius = Radius;
        if (length > 1e-4f)
        {
            // Cast from the body's centre height, a little thinner than the body.
            int count = Physics.SphereCastNonAlloc(from + Vector3.up * radius, radius * 0.9f, delta / length, s_hits, length, Perches.SolidMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_hits[i];
                // Keeps the nearest hit, skipping its own colliders and starting overlaps that
                // report no point.
                if (hit.distance >= nearest || hit.collider.transform.IsChildOf(transform) || hit.distance <= 0f && hit.point == Vector3.zero) continue;
                nearest = hit.distance;
                contact.Hit = true;
                contact.Normal = hit.normal;
                contact.Collider = hit.collider;
                point = hit.point;
            }
            if (contact.Hit)
            {
                // Stops 2 cm short of the hit.
                to = from + delta / length * Mathf.Max(0f, nearest - 0.02f);
                point = new Vector3(to.x, Mathf.Max(to.y, point.y), to.z);
            }
        }
        // Terrain under the end point lifts it to the surface.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out float ground) && to.y < ground)
        {
            if (!contact.Hit) contact = new Contact { Hit = true, Normal = Vector3.up, Speed = contact.Speed };
            to.y = ground;
            point = to;
        }
        if (contact.Hit)
        {
            contact.Into = Mathf.Max(0f, -Vector3.Dot(velocity, contact.Normal));
            // Removes the speed into the surface and 20% more. Example: 4 m/s into a wall leaves
            // 0.8 m/s away from it.
            velocity += contact.Normal * contact.Into * 1.2f; // slides along, with a little bounce
        }
        // Water lifts the bird to its level with at least 2 m/s upward.
        float water = Floating.GetLiquidLevel(to, 1f);
        bool wet = to.y < water;
        if (wet)
        {
            to.y = water;
            velocity.y = Mathf.Max(velocity.y, 2f);
            if (!m_inWater) m_sounds.Water();
        }
        m_inWater = wet;
        return contact;
    }

    private void Moved(float dt, Contact contact)
    {
        m_at = Flight.Position;
        // Faces along its course when faster than 0.5 m/s, else along its nose.
        Pose(Flight.Course.sqrMagnitude > 0.25f ? Flight.Course : Flight.Nose);
        m_sounds.Moved(dt, Perches.InCrown(Body), contact);
        if (!m_flapping) return;
        // A wingbeat sound once each wingbeat period while flapping.
        if ((m_beat -= dt) > 0f) return;
        m_beat = Flight.WingbeatPeriod;
        m_sounds.Wingbeat();
    }

    // Faces along the way it goes, banked as the flight model has it.
    private void Pose(Vector3 along)
    {
        Models(false);
        // Banks as the model's up says, unless that is too short to use.
        Vector3 up = Flight.Up.sqrMagnitude > 0.5f ? Flight.Up : Vector3.up;
        if (along.sqrMagnitude > 1e-4f) m_rot = Quaternion.LookRotation(along.normalized, up);
        m_yaw = m_rot.eulerAngles.y;
        transform.SetPositionAndRotation(m_at, m_rot);
    }

    // Off whatever it sits on, with a little jump.
    private void Lift(float up)
    {
        // In the air it only turns a landing back into flight.
        if (!Sitting)
        {
            if (State == Mode.Landing) State = Mode.Flying;
            return;
        }
        if (State == Mode.Shoulder) m_feet?.End();
        Vector3 ahead = VectorMath.Flat(m_rot * Vector3.forward);
        ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
        // On the shoulder it leaves with the player's speed, else with the perch's.
        Vector3 carry = State == Mode.Shoulder && Player.m_localPlayer != null ? Player.m_localPlayer.GetVelocity() : Target.Velocity;
        if (up > 0f) m_sounds.Hop();
        State = Mode.Flying;
        // Starts 5 cm up with the jump and 1.5 m/s forward.
        Flight.Reset(m_at + Vector3.up * 0.05f, carry + Vector3.up * up + ahead * 1.5f, ahead);
        m_at = Flight.Position;
        Target = default;
        // Resets Near's progress for the new flight.
        m_closest = float.MaxValue;
        m_closerAt = Time.time;
    }

    private void Land(Perch perch, Mode sitAs)
    {
        // An invalid perch becomes the surface under it.
        if (!perch.Valid) perch = Below(m_at);
        if (Sitting) Lift(2.5f);
        Target = perch;
        m_sitAs = sitAs;
        m_landingSince = Time.time;
        State = Mode.Landing;
    }

    // The approach to Target: on the wing while far, then a glide that eases onto the point. True
    // once it sits.
    private bool LandStep(float dt, float cruise)
    {
        // Ride moves a ship-borne target along with the ship.
        Target.Ride(out _, out _);
        Vector3 point = Target.Point;
        float away = Vector3.Distance(m_at, point);
        if (away > 4f)
        {
            // Over 4 m it flies to 1.2 m above the point, sweeping against the world only beyond 6
            // m.
            Fly(dt, Toward(point + Vector3.up * 1.2f, cruise, Target.Velocity), away > 6f);
            return false;
        }
        // A glide at 2.2 m/s per metre left, from 1.2 to 7 m/s. Example: 3 m gives 6.6 m/s.
        float speed = Mathf.Clamp(away * 2.2f, 1.2f, 7f);
        Vector3 next = Vector3.MoveTowards(m_at, point, speed * dt);
        Vector3 way = next - m_at;
        Flight.Velocity = way / dt + Target.Velocity;
        Flight.Position = m_at = next;
        m_flapping = true;
        Pose(VectorMath.Flat(way).sqrMagnitude > 1e-6f ? VectorMath.Flat(way) : m_rot * Vector3.forward);
        // Sits within 4 cm.
        if (away > 0.04f) return false;
        Sit(m_sitAs, quiet: false);
        return true;
    }

    private void Sit(Mode mode, bool quiet)
    {
        State = mode;
        m_yaw = m_rot.eulerAngles.y;
        m_rest.Start(RestMoves.Move.Settle);
        Models(true);
        // The first idle call comes 20–60 s after landing.
        m_callAt = Time.time + UnityEngine.Random.Range(20f, 60f);
        if (!quiet) m_sounds.Landed(false);
        // Keeps the perch's speed, so a take-off inherits it.
        Flight.Velocity = Target.Velocity;
    }

    // Sitting: riding the perch (a ship turns it), turning slowly toward the player.
    private void SitStep(float dt)
    {
        // The shoulder seat is set in LateUpdate.
        if (State == Mode.Shoulder) return;
        // A turning ship turns the bird with it.
        if (Target.Ride(out _, out float turned)) m_yaw += turned;
        if (Target.Valid) m_at = Target.Point;
        Player player = Player.m_localPlayer;
        if (player != null && State != Mode.ControlledPerched && m_meal == 0 && m_work == null && !GoingHome)
        {
            Vector3 to = VectorMath.Flat(player.transform.position - m_at);
            // Turns at 60°/s toward a player over 1 m away, unless busy or flown.
            if (to.sqrMagnitude > 1f) m_yaw = Mathf.MoveTowardsAngle(m_yaw, Quaternion.LookRotation(to).eulerAngles.y, 60f * dt);
        }
        m_rot = Quaternion.Euler(0f, m_yaw, 0f);
        Models(true);
        // Keeps the flight model on the perch, ready to take off from there.
        Flight.Position = m_at;
        Flight.Velocity = Target.Velocity;
        Flight.Nose = m_rot * Vector3.forward;
        transform.SetPositionAndRotation(m_at, m_rot);
    }

    // Run and forward while flown and sitting: a short hop along the perch.
    private void Hop(Vector3 ahead)
    {
        // Looks down 2 m from 1 m above a point 0.6 m ahead; surfaces steeper than the landing
        // limit are refused.
        if (!Perches.TopSurface(m_at + ahead * 0.6f + Vector3.up * 1f, 2f, out RaycastHit hit) || hit.normal.y < 0.7f) return;
        Perch next = new Perch { Point = hit.point, Normal = hit.normal, On = hit.collider, Kind = KindOf(hit.collider), Valid = true };
        next.Board(Perches.ShipOf(hit.collider));
        Target = next;
        m_at = hit.point;
        m_yaw = Quaternion.LookRotation(ahead).eulerAngles.y;
        m_sounds.Hop();
    }

    private void Face(Vector3 point)
    {
        Vector3 to = VectorMath.Flat(point - m_at);
        if (to.sqrMagnitude > 0.01f) m_yaw = Quaternion.LookRotation(to).eulerAngles.y;
    }

    private void Models(bool landed)
    {
        if (Vanilla == null) return;
        bool single = Vanilla.m_singleModel;
        // Single-model birds always show the flying model; SetActive is called only on change.
        if (Vanilla.m_flyingModel != null && Vanilla.m_flyingModel.activeSelf != (single || !landed)) Vanilla.m_flyingModel.SetActive(single || !landed);
        if (Vanilla.m_landedModel != null && Vanilla.m_landedModel.activeSelf != (!single && landed)) Vanilla.m_landedModel.SetActive(!single && landed);
    }

    // Progress toward the player: stuck when it got no closer for 5 s.
    private void Near(float away)
    {
        // Counts as progress when 0.5 m better than the best so far, or anywhere within 8 m.
        if (away < m_closest - 0.5f || away < 8f)
        {
            m_closest = away;
            m_closerAt = Time.time;
        }
        // No progress for 5 s means stuck.
        Stuck = Time.time - m_closerAt > 5f;
    }

    // Now and then a call while it sits about; never stuck while it sits.
    private void Lonely(float dt)
    {
        if (!Sitting)
        {
            // Flying and Follow keep Near's verdict; the other airborne modes reset it.
            if (State is Mode.Flying or Mode.Follow) return;
            m_closerAt = Time.time;
            Stuck = false;
            return;
        }
        Stuck = false;
        m_closest = float.MaxValue;
        m_closerAt = Time.time;
        // Only perched birds call, 1 or 2 calls every 25–70 s.
        if (State != Mode.Perched || Time.time < m_callAt) return;
        m_callAt = Time.time + UnityEngine.Random.Range(25f, 70f);
        Caw(UnityEngine.Random.Range(1, 3));
    }

    // A spot on whatever is under a point, the ground at worst.
    private Perch Below(Vector3 at)
    {
        // Searches down 400 m from 3 m above the point.
        if (Unseen(() => Perches.TopSurface(at + Vector3.up * 3f, 400f, out RaycastHit found) ? found : (RaycastHit?)null) is { } hit)
        {
            Perch perch = new Perch { Point = hit.point, Normal = hit.normal, On = hit.collider, Kind = KindOf(hit.collider), Valid = true };
            perch.Board(Perches.ShipOf(hit.collider));
            return perch;
        }
        // Without a surface, terrain height, or the point's own height when terrain is unknown.
        float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g) ? g : at.y;
        return new Perch { Point = new Vector3(at.x, ground, at.z), Normal = Vector3.up, Kind = "ground", Valid = true };
    }

    // The stay spot as a perch: what it stands on there.
    private Perch Spot(Vector3 at)
    {
        Perch perch = Below(at);
        // A surface more than 0.5 m off is not trusted; the exact stay point is kept with that
        // surface's kind.
        if (Mathf.Abs(perch.Point.y - at.y) > 0.5f) perch = new Perch { Point = at, Normal = Vector3.up, Kind = perch.Kind, On = perch.On, Valid = true };
        return perch;
    }

    // A search of the world that does not see the bird's own body (it would sit on itself).
    private T Unseen<T>(Func<T> search)
    {
        // Every collider under the bird is turned off for the search.
        Collider[] own = GetComponentsInChildren<Collider>();
        bool[] was = new bool[own.Length];
        for (int i = 0; i < own.Length; i++)
        {
            was[i] = own[i].enabled;
            own[i].enabled = false;
        }
        try
        {
            return search();
        }
        finally
        {
            // finally restores them even if the search throws.
            for (int i = 0; i < own.Length; i++) own[i].enabled = was[i];
        }
    }

    private static string KindOf(Collider collider)
    {
        // No collider counts as ground.
        if (collider == null) return "ground";
        string layer = LayerMask.LayerToName(collider.gameObject.layer);
        if (layer == "terrain") return "ground";
        if (layer == "piece") return "piece";
        if (Perches.ShipOf(collider) != null) return "ship";
        // Anything left is a tree when a TreeBase or TreeLog is above it, else rock.
        return collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null ? "tree" : "rock";
    }

    // What others read off the bird's ZDO: the shoulder, the ship it rides, whether it sits.
    private void Publish()
    {
        ZDO zdo = NView.GetZDO();
        bool shoulder = State == Mode.Shoulder;
        // Each key is written only when it changes.
        if (zdo.GetBool("Birdheim_shoulder", false) != shoulder) zdo.Set("Birdheim_shoulder", shoulder);
        if (zdo.GetBool("Birdheim_shoulderRight", false) != RightShoulder) zdo.Set("Birdheim_shoulderRight", RightShoulder);
        if (zdo.GetBool(ZDOVars.s_landed, false) != Sitting) zdo.Set(ZDOVars.s_landed, Sitting);
        // A ship is published only while sitting off the shoulder.
        Ship ship = Sitting && !shoulder ? Target.Ship : null;
        ZNetView deck = ship != null ? ship.GetComponent<ZNetView>() : null;
        ZDOID id = deck != null && deck.IsValid() ? deck.GetZDO().m_uid : ZDOID.None;
        if (zdo.GetZDOID("Birdheim_ship") != id) zdo.Set("Birdheim_ship", id);
        if (ship == null) return;
        // Stored in ship space so others can place it as the ship moves.
        Vector3 at = ship.transform.InverseTransformPoint(m_at);
        if ((zdo.GetVec3("Birdheim_shipAt", Vector3.zero) - at).sqrMagnitude > 1e-4f) zdo.Set("Birdheim_shipAt", at);
        // Yaw relative to the ship, rewritten after 0.5° of change.
        float yaw = Mathf.DeltaAngle(ship.transform.eulerAngles.y, m_yaw);
        if (Mathf.Abs(zdo.GetFloat("Birdheim_shipYaw", 0f) - yaw) > 0.5f) zdo.Set("Birdheim_shipYaw", yaw);
    }
}
