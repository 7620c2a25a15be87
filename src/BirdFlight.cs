/*
 * Lets the local player fly their companion bird and puts the camera behind it. Update runs each
 * frame: it ends the flight if the player, the bird or the bird's control is lost, reads the fly
 * key through Keys, steps Fly while a flight is on, and moves s_blend toward 1 or 0. Keys turns
 * taps and holds into a flight start, a shoulder toggle or a recall, and Begin hands the bird its
 * first FlightControls. Fly rebuilds the controls every frame from the mouse, the movement
 * buttons, the height ceiling, the ground and the reach, then spends strength. Finish undoes all
 * of it, and ApplyCamera, run after the game's camera, reads the shared aim and view state to
 * place the camera.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Birdheim;

// Flying the bird: the fly key's tap, hold and double tap, the flight's controls handed to the bird
// (which steps its FlightModel with them), the strength it costs, the reach it is held in, and the
// camera that blinks from the body to the bird and back.
internal static class BirdFlight
{
    // Why a flight ended: the player's own choice, a hit on the bird, a hit on the body, the
    // character lost, repeated faults.
    public enum End { Voluntary, Crash, Hurt, Lost, Unknown }

    /// <summary>
    /// s_blend covers 0 to 1 in BlendTime seconds, or in FadeTime once a flight ends in fading.
    /// CameraOnBird flips at 0.5, so the camera switches after 0.3 s normally and after 0.8 s when
    /// fading.
    /// </summary>
    private const float BlendTime = 0.6f, FadeTime = 1.6f;
    /// <summary>
    /// A press held 0.5 s is a recall. A second tap within 0.35 s toggles the shoulder, so a single
    /// tap only starts a flight once those 0.35 s pass with no second tap.
    /// </summary>
    private const float HoldFor = 0.5f, TwiceWithin = 0.35f;
    /// <summary>
    /// Degrees of turn per unit of mouse delta, before the sensitivity settings multiply it.
    /// </summary>
    private const float MouseDegrees = 0.2f;
    /// <summary>
    /// With a scale of 1, the wings weaken from 100 m above ground and reach 0.6 of their lift at
    /// 125 m, where the nose is also held at or below -0.3.
    /// </summary>
    private const float Ceiling = 100f, CeilingLift = 0.6f;
    /// <summary>
    /// Ground assist acts when the lower of the current height and the height 0.8 s ahead is under
    /// 4 m. At 1 m the aim's y is raised to at least (4 - 1) / 4 × 0.6 = 0.45.
    /// </summary>
    private const float AssistBelow = 4f;
    private const float MostWind = 8f;
    /// <summary>
    /// Added once per whole second flown off a perch. Perched time does not count.
    /// </summary>
    private const float SkillPerSecond = 0.1f;
    /// <summary>
    /// The camera's distance behind the bird stays between 1.5 and 12. Each scroll unit moves it by
    /// ZoomStep times the game's zoom sensitivity.
    /// </summary>
    private const float NearDistance = 1.5f, FarDistance = 12f, ZoomStep = 0.05f;
    private const float MarkersAhead = 40f;

    private static bool s_active, s_fading, s_freeLook, s_wasFree, s_looping, s_placed, s_low;
    private static float s_blend, s_strain, s_effort, s_range, s_unknownReach, s_intoUnknown;
    private static Vector3 s_origin;
    private static float s_yaw, s_pitch, s_lookYaw, s_lookPitch;
    private static Quaternion s_view = Quaternion.identity;
    private static float s_distance = 4f;
    /// <summary>
    /// s_checkIn counts down to the next 0.25 s check, and s_flownFor keeps the part of a second
    /// not yet rewarded. s_pulsedAt starts far in the past so the first reach pulse is not delayed.
    /// </summary>
    private static float s_checkIn, s_flownFor, s_pulsedAt = -99f;
    // The fly key: when it went down (-1 while up), whether its hold was taken, the last tap
    // waiting for a second one, and a key kept down from an end of flight.
    private static float s_downAt = -1f, s_tapAt = -99f;
    private static bool s_held, s_swallow;

    public static bool Active => s_active;
    public static float Blend => s_blend;
    /// <summary>
    /// At 0.5 the blink is at its darkest, and the camera moves between body and bird at that
    /// point.
    /// </summary>
    public static bool CameraOnBird => s_blend >= 0.5f;
    public static bool Fading => s_fading;
    public static float Strain => s_strain;
    public static float Effort => s_effort;
    public static float Range => s_range;
    public static float UnknownReach => s_unknownReach;
    public static float IntoUnknown => s_intoUnknown;
    public static Vector3 Origin => s_origin;
    public static bool FreeLook => s_freeLook;
    public static bool EyesFollow => Settings.EyesFollowBird.Value;

    // Where the eyes aim: the aim's pitch and yaw, its up carried through a loop.
    public static Quaternion AimRotation()
    {
        Vector3 aim = LoopAim.Direction(s_pitch, s_yaw);
        // The up vector is crossed from the loop axis, so it turns with the aim through a loop.
        // When the aim lies along that axis the cross is near zero, and the code falls back to
        // world up.
        Vector3 up = Vector3.Cross(aim, LoopAim.Axis(s_yaw));
        return Quaternion.LookRotation(aim, up.sqrMagnitude > 1e-4f ? up : Vector3.up);
    }

    // A menu, the inventory, the map, the chat, the console or a text box is open.
    public static bool UiOpen() =>
        Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()
        || Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large
        || Chat.instance != null && Chat.instance.HasFocus();

    // The shortcut went down this frame, and the game takes keys now.
    public static bool Pressed(KeyboardShortcut key) => key.IsDown() && !UiOpen();

    // Why no flight can start now, or null.
    public static string CannotStart(Player player)
    {
        // The checks run in order and the first failure is the message shown. s_blend > 0 keeps a
        // new flight from starting until the previous return blink has fully finished.
        if (!Settings.Flying.Value)
            return Loc.L("birdflight.flying_is_off");
        if (PatchHealth.FlightMissing)
            return Loc.L("birdflight.flying_unavailable");
        if (player == null || player.IsDead() || player.IsTeleporting() || s_active || s_blend > 0f)
            return Loc.L("common.not_now");
        if (!Bond.HasBird(player))
            return Loc.L("birdflight.no_bird");

        string name = Bond.Name(player);
        if (player.InInterior())
            return Loc.L("common.waits_for_you_outside", name);
        if (Bond.Tired(player))
            return Loc.L("birdflight.too_tired", name, Mathf.CeilToInt(Bond.TimeToFly(player)));

        Companion bird = Companion.Local;
        if (bird != null && bird.GoingHome)
            return Loc.L("common.is_on_its_way_into_the", name);
        // The bird must be owned by this machine and within Bond.Range of the player on the ground
        // plane, with height ignored.
        if (bird == null || bird.NView == null || !bird.NView.IsValid() || !bird.NView.IsOwner()
            || VectorMath.Flat(bird.transform.position - player.transform.position).magnitude > Bond.Range(player))
            return Loc.L("birdflight.no_bird_near", name);
        return null;
    }

    public static void Update(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            // Without a player, everything resets at once: the blend snaps to 0 and any pending
            // tap or hold is dropped.
            if (s_active)
                Stop(End.Lost);
            s_blend = 0f;
            s_fading = false;
            s_downAt = -1f;
            s_tapAt = -99f;
            return;
        }

        Companion bird = Companion.Local;
        // A lost or uncontrolled bird ends the flight as Unknown. The death check below then finds
        // the flight already inactive, and Finish ignores the second call.
        if (s_active && (bird == null || bird.NView == null || !bird.NView.IsValid() || !bird.IsControlled))
            Stop(End.Unknown);
        if (s_active && player.IsDead())
            Stop(End.Hurt);

        // Keys runs before Fly, so a leave or fly press this frame ends the flight before another
        // step is flown.
        Keys(player, bird);
        if (s_active)
            Fly(player, bird, dt);

        // The step is dt divided by the blend time. At 60 fps with BlendTime 0.6, that is about
        // 0.028 per frame.
        s_blend = Mathf.MoveTowards(s_blend, s_active ? 1f : 0f, dt / (s_fading ? FadeTime : BlendTime));
        // Fading stays set until the blend reaches 0, so the whole way back uses FadeTime.
        if (!s_active && s_blend <= 0f)
            s_fading = false;
    }

    public static void Stop(End why) => Finish(why, false, false);

    // ---- the keys ----------------------------------------------------------------

    private static void Keys(Player player, Companion bird)
    {
        KeyboardShortcut fly = Settings.FlyKey.Value;
        // After a key ends a flight, the fly key is ignored until it is released. Without this,
        // that same press would go on to count as a hold and recall the bird.
        if (s_swallow)
        {
            if (fly.IsPressed())
                return;
            s_swallow = false;
        }

        if (s_active)
        {
            // The leave key ends the flight with leave set, so Finish has the bird stay where it
            // is rather than come back.
            if (Pressed(Settings.LeaveKey.Value))
            {
                s_swallow = true;
                Finish(End.Voluntary, false, true);
            }
            else if (Pressed(fly))
            {
                s_swallow = true;
                Stop(End.Voluntary);
            }
            else if (!UiOpen())
            {
                if (Pressed(Settings.PingKey.Value) && CameraOnBird)
                    FlightPing.Ping(Utils.GetMainCamera());
                if (ZInput.GetButtonDown("Attack"))
                    bird.Caw(1);
                if (ZInput.GetButtonDown("Use"))
                    Cargo.UseKey(bird);
            }
            return;
        }

        // On the ground the leave key, an open UI or death cancels any pending tap or hold.
        if (UiOpen() || player.IsDead() || Pressed(Settings.LeaveKey.Value))
        {
            s_downAt = -1f;
            s_tapAt = -99f;
            return;
        }

        // Tapped: a flight, once no second tap follows. Twice: the shoulder. Held: a call.
        if (fly.IsDown())
        {
            // IsDown is true only on the frame of the press, so the hold timer starts once per
            // press.
            s_downAt = Time.time;
            s_held = false;
        }
        if (s_downAt >= 0f)
        {
            if (fly.IsPressed())
            {
                // The recall fires once per hold. s_held then keeps the release from being read as
                // a tap, and clearing s_tapAt cancels any tap still pending.
                if (!s_held && Time.time - s_downAt >= HoldFor)
                {
                    s_held = true;
                    s_tapAt = -99f;
                    Bond.Recall(player);
                }
                // While the key is down, the pending-tap check below is skipped, so a slow second
                // tap can still become a double tap.
                return;
            }

            s_downAt = -1f;
            if (!s_held)
            {
                // A first tap released at 10.0 s and a second released at 10.2 s gives 0.2 < 0.35,
                // so the shoulder toggles and no flight starts.
                if (Time.time - s_tapAt < TwiceWithin)
                {
                    s_tapAt = -99f;
                    Bond.ToggleShoulder(player);
                    return;
                }
                s_tapAt = Time.time;
            }
        }

        // -99 marks no pending tap. A real tap is acted on 0.35 s after its release, and only then
        // is CannotStart checked.
        if (s_tapAt > 0f && Time.time - s_tapAt >= TwiceWithin)
        {
            s_tapAt = -99f;
            string why = CannotStart(player);
            if (why != null)
                Bond.TellCenter(player, why);
            else
                Begin(player, Companion.Local);
        }
    }

    // ---- a flight ----------------------------------------------------------------

    private static void Begin(Player player, Companion bird)
    {
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
        Vector3 look = eye.forward;
        s_yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        // The pitch comes from the camera's forward and is clamped to ±20°. A camera looking
        // straight down therefore starts the flight at -20°.
        s_pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, -20f, 20f);
        // Loop, free look, camera placement and the low-strength pulse all start fresh each
        // flight.
        s_looping = s_freeLook = s_wasFree = s_placed = s_low = false;

        // Sitting, it waits for the first wingbeat; on the shoulder it is off at once.
        if (bird.State is Companion.Mode.Perched or Companion.Mode.Grounded)
        {
            // A bird that is sitting stays put as ControlledPerched and sets off on its own first
            // wingbeat. A bird on the shoulder is launched first.
            bird.State = Companion.Mode.ControlledPerched;
        }
        else
        {
            if (bird.State == Companion.Mode.Shoulder)
                bird.TakeOff(bird.CurrentGoal, false);
            bird.State = Companion.Mode.Controlled;
        }
        bird.Controls = new FlightControls { Aim = LoopAim.Direction(s_pitch, s_yaw) };
        bird.Wind = Vector3.zero;

        s_active = true;
        s_fading = false;
        s_origin = player.transform.position;
        s_range = Bond.Range(player);
        s_unknownReach = Bond.UnknownReach(player);
        s_intoUnknown = 0f;
        s_checkIn = 0f;
        s_flownFor = 0f;
        Faults.FlightStarted();
        LoadingGuard.TellOnce(player);
        FlightHud.Pulse(0.4f);
        BirdheimPlugin.Log.LogInfo($"flight: {Bond.Name(player)} flown from {s_origin:F0}, reach {s_range:F0} m, {s_unknownReach:F0} m past walked land, {Bond.Strength:F1} s of strength");
    }

    private static void Fly(Player player, Companion bird, float dt)
    {
        // Origin and range follow the player's body each frame, so the reach is measured from
        // where the body is now.
        s_origin = player.transform.position;
        s_range = Bond.Range(player);
        s_unknownReach = Bond.UnknownReach(player);
        bool perched = bird.State == Companion.Mode.ControlledPerched;
        Vector3 at = bird.Body;
        // The known-land check and map marking run every 0.25 s, not every frame. Map cells are
        // marked only while the camera is on the bird.
        if ((s_checkIn -= dt) <= 0f)
        {
            s_checkIn = 0.25f;
            s_intoUnknown = KnownLand.Beyond(at, s_unknownReach);
            if (CameraOnBird)
                MarkFlown(at);
        }

        float far = s_range > 0f ? VectorMath.Flat(at - s_origin).magnitude / s_range : 0f;
        float unknown = s_unknownReach > 0f ? s_intoUnknown / s_unknownReach : 0f;
        float reach = Mathf.Max(far, unknown);
        // over is how far past the reach the bird is, as a fraction of it. With a range of 200 m
        // and the bird 220 m out, far is 1.1 and over is 0.1.
        float over = Mathf.Max(0f, reach - 1f);

        bool input = !UiOpen();
        // The mouse turns things only while the camera is on the bird. Holding Block switches to
        // free look.
        Look(bird, input && CameraOnBird ? ZInput.GetMouseDelta() : Vector2.zero, input && ZInput.GetButton("Block"));

        bool flap = input && ZInput.GetButton("Forward");
        bool burst = input && ZInput.GetButton("Jump");
        bool dive = input && ZInput.GetButton("Run");
        bool flare = input && ZInput.GetButton("Backward");
        Vector3 aim = LoopAim.Direction(s_pitch, s_yaw);

        // Above the ceiling the wings give less and the nose goes down.
        float height = Companion.HeightAboveGround(at);
        float ceiling = Ceiling * Settings.HeightCeilingScale.Value;
        // Example with a scale of 1: at 112.5 m, above is (112.5 - 100) / 25 = 0.5.
        float above = Mathf.Clamp01((height - ceiling) / (ceiling * 0.25f));
        // The ceiling's nose-down is not applied while looping, so a loop is not cut off at the
        // top.
        if (above > 0f && !s_looping)
            aim.y = Mathf.Min(aim.y, -0.3f * above);
        // Close to the ground, the nose is lifted if the player asked for it.
        if (Settings.GroundAssist.Value && !perched && !dive)
        {
            float low = Mathf.Min(height, Companion.HeightAboveGround(at + bird.Flight.Velocity * 0.8f));
            if (low < AssistBelow)
                aim.y = Mathf.Max(aim.y, (AssistBelow - low) / AssistBelow * 0.6f);
        }
        // Past the reach the bond turns it home.
        Vector3 home = VectorMath.Flat(s_origin - at);
        home = home.sqrMagnitude > 0.01f ? home.normalized : Vector3.zero;
        if (over > 0f && home != Vector3.zero)
            aim = Vector3.Slerp(aim.normalized, home, Mathf.Clamp01(over * 4f));

        // Climb is twice the aim's upward part, clamped, and only counts while flapping or
        // bursting. An aim y of 0.25 gives 0.5.
        float climb = flap || burst ? Mathf.Clamp01(aim.normalized.y * 2f) : 0f;
        bird.Controls = new FlightControls
        {
            Aim = aim,
            Flap = flap,
            Burst = burst,
            Dive = dive,
            Flare = flare,
            LoopAxis = s_looping ? LoopAim.Axis(s_yaw) : Vector3.zero,
            Climb = climb,
        };
        bird.Wind = Wind(height);
        bird.Flight.Load = Cargo.LoadFactor;
        bird.Flight.LiftScale = Mathf.Lerp(1f, CeilingLift, above);

        // Held within reach: the way out is taken away, and it is pushed back.
        if (over > 0f && !perched && home != Vector3.zero)
        {
            Vector3 velocity = bird.Flight.Velocity;
            // outward is the speed away from home. A fraction of it is removed each frame, and a
            // push toward home is added on top. With over 0.1 and dt 0.02, 8% of the outward speed
            // goes and 0.06 is added homeward.
            float outward = -Vector3.Dot(velocity, home);
            if (outward > 0f)
                velocity += home * outward * Mathf.Clamp01(dt * (2f + over * 20f));
            bird.Flight.Velocity = velocity + home * (over * 30f * dt);
            // The warning pulse repeats at most every 1.5 s while the bird is past its reach.
            if (Time.time - s_pulsedAt > 1.5f)
            {
                s_pulsedAt = Time.time;
                FlightHud.Pulse(0.6f);
            }
        }

        // What it costs: gliding, flapping, climbing, the load, and more past the reach.
        s_effort = perched ? 0f
            : (flap || burst ? Mathf.Lerp(Settings.EffortFlap.Value, Settings.EffortClimb.Value, climb) : Settings.EffortGlide.Value)
              * Cargo.LoadFactor * (1f + over * 4f);
        Bond.Spend(s_effort * dt);
        float strength = Bond.StrengthFraction(player);
        // Strain rises from 70% of the reach and below 30% strength. At reach 0.85 or strength
        // 0.15 it is 0.5.
        s_strain = Mathf.Max(Mathf.InverseLerp(0.7f, 1f, reach), Mathf.InverseLerp(0.3f, 0f, strength));
        // The low-strength pulse fires once on crossing below 25%, and again only after strength
        // has recovered and dropped once more.
        if (!s_low && strength < 0.25f)
            FlightHud.Pulse(0.8f);
        s_low = strength < 0.25f;

        if (!perched)
        {
            s_flownFor += dt;
            if (s_flownFor >= 1f)
            {
                // Subtracting keeps the leftover fraction, so 1.3 s flown rewards once and carries
                // 0.3 s forward.
                s_flownFor -= 1f;
                Birdsight.Raise(player, SkillPerSecond);
            }
        }

        // Running out of strength ends the flight as spent, which fades the view and shows the
        // out-of-strength message. On a perch no effort is spent, so a perched flight does not end
        // this way.
        if (!perched && Bond.Strength <= 0f)
            Finish(End.Voluntary, true, false);
    }

    // The mouse turns the aim, through a loop past the pitch limits; with look around it turns
    // the eyes only.
    private static void Look(Companion bird, Vector2 mouse, bool free)
    {
        float degrees = MouseDegrees * Settings.MouseSensitivity.Value;
        float yaw = mouse.x * degrees;
        // A positive mouse y raises the pitch unless InvertMouseY flips the sign.
        float pitch = mouse.y * degrees * Settings.PitchSensitivity.Value * (Settings.InvertMouseY.Value ? -1f : 1f);
        s_freeLook = free;
        if (free)
        {
            // On entering free look, the look angles start from the current view, so the camera
            // does not jump.
            if (!s_wasFree)
            {
                Vector3 forward = s_view * Vector3.forward;
                s_lookYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                s_lookPitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
            s_lookYaw += yaw;
            s_lookPitch = Mathf.Clamp(s_lookPitch + pitch, -85f, 85f);
        }
        else
        {
            // Yaw wraps into 0 to 360. The pitch call updates s_looping by reference as the aim
            // passes the pitch limits.
            s_yaw = Mathf.Repeat(s_yaw + yaw, 360f);
            s_pitch = LoopAim.Pitch(s_pitch, pitch, bird.Flight.Course, s_yaw, ref s_looping);
        }
        s_wasFree = free;
    }

    // The wind the bird flies in, less near the ground.
    private static Vector3 Wind(float height)
    {
        EnvMan env = EnvMan.instance;
        if (env == null || Settings.WindEffect.Value <= 0f)
            return Vector3.zero;
        // Wind grows with height: 30% at the ground, 65% at 15 m, and full from 30 m up, since
        // Lerp clamps its factor.
        return env.GetWindDir() * (env.GetWindIntensity() * MostWind * Settings.WindEffect.Value * Mathf.Lerp(0.3f, 1f, height / 30f));
    }

    // The map cells around the bird that are not explored yet will be seen in flight only.
    private static void MarkFlown(Vector3 at)
    {
        Minimap map = Minimap.instance;
        if (map == null || map.m_explored == null || map.m_pixelSize <= 0f)
            return;

        int size = map.m_textureSize;
        // The square's half-width is the explore radius in map pixels, plus a margin of 2.
        int range = Mathf.CeilToInt(map.m_exploreRadius / map.m_pixelSize) + 2;
        map.WorldToPixel(at, out int cx, out int cy);
        // The square around the bird is clipped to the texture, and only cells within the circle
        // are passed on. The index is row-major, y × size + x.
        for (int y = Mathf.Max(0, cy - range); y <= Mathf.Min(size - 1, cy + range); y++)
        {
            for (int x = Mathf.Max(0, cx - range); x <= Mathf.Min(size - 1, cx + range); x++)
            {
                int index = y * size + x;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= range * range && !map.m_explored[index])
                    KnownLand.Flown(index);
            }
        }
    }

    // The flight ends: the bird flies on its own again (or stays, left there), the view goes back.
    private static void Finish(End why, bool spent, bool leave)
    {
        // A second end request in the same frame, such as a loss followed by a death, does
        // nothing.
        if (!s_active)
            return;

        s_active = false;
        s_freeLook = false;
        // Only a voluntary end with strength left uses the short blink. Every other end fades
        // slowly.
        s_fading = spent || why != End.Voluntary;
        s_effort = 0f;
        Player player = Player.m_localPlayer;
        Companion bird = Companion.Local;
        if (bird != null)
        {
            // Controls, wind, lift and load go back to neutral so the bird's own flying is not
            // steered by leftovers.
            bird.Controls = default;
            bird.Wind = Vector3.zero;
            if (bird.Flight != null)
            {
                bird.Flight.LiftScale = 1f;
                bird.Flight.Load = 1f;
            }
            if (bird.IsControlled)
            {
                // A bird still on its perch stays perched. Otherwise it becomes a free flier, and
                // then it stays, is recalled without a whistle, or comes back.
                bird.State = bird.State == Companion.Mode.ControlledPerched ? Companion.Mode.Perched : Companion.Mode.Flying;
                if (player != null && leave)
                    Bond.StayHere(player);
                else if (player != null && bird.Staying)
                    Bond.Recall(player, whistle: false);
                else
                    bird.ComeBack();
            }
        }

        BirdheimPlugin.Log.LogInfo($"flight ended: {(spent ? "out of strength" : leave ? "left there" : why.ToString())}");
        if (player == null)
        {
            // Without a player there is nothing to blink back to, so the view returns at once.
            s_blend = 0f;
            s_fading = false;
            return;
        }

        string name = Bond.Name(player);
        // Only a spent flight, a crash or a hurt body is announced. Voluntary, Lost and Unknown
        // ends are silent.
        string told = spent ? Loc.L("birdflight.out_of_strength", name)
            : why == End.Crash ? Loc.L("birdflight.bird_hit", name)
            : why == End.Hurt ? Loc.L("birdflight.you_are_hit", name)
            : null;
        if (told != null)
            Bond.TellCenter(player, told);
    }

    // ---- the camera --------------------------------------------------------------

    // After the game's camera: behind the bird once the blink is past its darkest.
    public static void ApplyCamera(GameCamera camera, float dt)
    {
        Player player = Player.m_localPlayer;
        Companion bird = Companion.Local;
        bool away = CameraOnBird && camera != null && player != null && bird != null && bird.Flight != null;
        // The first-person view is told every frame whether the camera is away, so it follows the
        // blink both ways.
        FirstPersonMods.ViewAway(player, away);
        if (!away)
        {
            // On the first frame the camera is back, the markers are placed once more with a blend
            // of 0.
            if (s_placed && bird != null && bird.Flight != null)
                FlightHud.PlaceMarkers(Utils.GetMainCamera(), bird, 0f, bird.Body, MarkersAhead);
            s_placed = false;
            return;
        }

        float motion = Settings.CameraMotion.Value;
        if (!UiOpen())
            s_distance = Mathf.Clamp(s_distance - ZInput.GetMouseScrollWheel() * FirstPersonMods.ZoomSens(camera) * ZoomStep, NearDistance, FarDistance);

        Quaternion want = Eyes(bird, motion);
        // The first frame snaps to the wanted view. After that it eases at a rate from 30 (no
        // camera motion) down to 6 (full motion). At dt 0.016 and full motion, each frame moves
        // about 9% of the way.
        s_view = s_placed ? Quaternion.Slerp(s_view, want, 1f - Mathf.Exp(-dt * Mathf.Lerp(30f, 6f, motion))) : want;
        s_placed = true;

        Vector3 from = bird.Body;
        // The camera backs off further with speed. At distance 4, speed 20 and full motion it sits
        // 5.2 back and 0.78 up.
        float back = s_distance + bird.Flight.Speed * 0.06f * motion;
        Vector3 spot = Clear(from, from - s_view * Vector3.forward * back + s_view * Vector3.up * (back * 0.15f));
        camera.transform.SetPositionAndRotation(spot, s_view);
        FlightHud.PlaceMarkers(Utils.GetMainCamera(), bird, s_blend, from, MarkersAhead);
    }

    // Looking around, along the course (the eyes follow the bird), or where the aim is.
    private static Quaternion Eyes(Companion bird, float motion)
    {
        if (s_freeLook)
            return Quaternion.Euler(-s_lookPitch, s_lookYaw, 0f);

        Quaternion aim = AimRotation();
        Vector3 course = bird.Flight.Course;
        // The eyes follow the course only above 2 m/s (sqrMagnitude above 4) and never while
        // perched. After a flight ends, they always follow.
        bool follow = (EyesFollow || !s_active) && bird.State != Companion.Mode.ControlledPerched && course.sqrMagnitude > 4f;
        Vector3 forward = follow ? course.normalized : aim * Vector3.forward;
        Vector3 up = aim * Vector3.up;
        // When the forward and the up nearly coincide, LookRotation has no usable up, so the
        // previous view's up is used.
        if (Mathf.Abs(Vector3.Dot(forward, up)) > 0.98f)
            up = s_view * Vector3.up;
        // The bird's bank, as much as the camera is let move.
        up = Vector3.Slerp(up, bird.Flight.Up, 0.35f * motion);
        return Quaternion.LookRotation(forward, up);
    }

    // Kept out of what stands between the bird and the camera, and above the ground.
    private static Vector3 Clear(Vector3 from, Vector3 spot)
    {
        // From just outside the bird's own body.
        Vector3 way = spot - from;
        float length = way.magnitude;
        // The ray starts 0.5 out along the line to the camera. On a hit, the camera is put 0.2 in
        // front of the surface, but never closer than 0.5 to the bird.
        if (length > 0.6f && Physics.Raycast(from + way / length * 0.5f, way / length, out RaycastHit hit, length - 0.5f, Perches.SolidMask, QueryTriggerInteraction.Ignore))
            spot = from + way / length * Mathf.Max(0.5f, hit.distance + 0.3f);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float ground))
            spot.y = Mathf.Max(spot.y, ground + 0.4f);
        return spot;
    }
}
