using UnityEngine;

namespace Birdheim
{
	// Wing physics for a flying character: flapping gives thrust and some
	// hover, lift needs airspeed. Units are metres, seconds and m/s.
	internal sealed class FlightModel
	{
		private const float Gravity = 9.81f;

		/// <summary>A fixed stroke value used in place of the wingbeat sine.
		/// Null: the beat runs on its own phase.</summary>
		public float? Stroke;

		public Vector3 Position;
		public Vector3 Velocity;
		/// <summary>The part of Velocity that comes from wingbeats, fading
		/// over PulseMemory</summary>
		public Vector3 PulseVelocity;
		/// <summary>Memory of a beat, seconds</summary>
		private const float PulseMemory = 0.4f;
		/// <summary>True when the wanted lift was cut to a ceiling below
		/// 0.9 g while pointing up. Read after Step.</summary>
		public bool Stalled;

		public float AngleOfAttack;
		public float Lift;
		public float ThrustNow;
		public float DragNow;

		/// <summary>Seconds until the next burst beat can be taken</summary>
		public float BurstTimer;
		private float m_phase;
		private bool m_burstHeld;
		private bool m_strongBeat;
		/// <summary>Seconds a strong beat has waited for its downstroke</summary>
		private float m_strongBeatWait;
		/// <summary>Last step's downstroke value, rising-edge detector</summary>
		private float m_lastDown;

		// The push's current size, with its timer running from its start.
		private float m_pushSize;
		private float m_pushTime;

		// How close to the wanted up the body must come to stop rolling on
		// its own.
		private const float BackWithin = (float)(Mathf.PI / 60.0);

		/// <summary>Velocity without the wingbeats' share</summary>
		public Vector3 Course
		{
			get
			{
				return Velocity - PulseVelocity;
			}
		}
		/// <summary>True while a burst waits for its downstroke</summary>
		public bool StrongBeat => m_strongBeat;
		public bool Pushing => m_pushSize > 0f;

		/// <summary>True while the body rolls on its own (a loop and its
		/// way back)</summary>
		public bool LoopBody { get; private set; }

		public float Speed => Velocity.magnitude;

		/// <summary>The gull: big wings, a shallow glide, a slow wingbeat.</summary>
		public static void Gull(FlightModel model)
		{
			model.ParasiteDrag = 0.0038f;
			model.InducedDrag = 0.55f;
			model.FlapThrust = 4f;
			model.FlapFade = 22f;
			model.HoverLift = 1.1f;
			model.MaxTurnRate = 1.2f;
			model.TurnGain = 1.3f;
			model.ProtectSpeed = 10f;
			model.DiveDrag = 0.45f;
			model.WingbeatPeriod = 0.75f;
			model.RollRate = 3.5f;
		}

		/// <summary>The sparrow: small quick wings, high drag, the strongest
		/// stroke and the quickest turns.</summary>
		public static void Sparrow(FlightModel model)
		{
			model.LiftSlope = 0.58f;
			model.StallAngle = 30f * Mathf.Deg2Rad;
			model.MaxLoad = 6f;
			model.ParasiteDrag = 0.0095f;
			model.InducedDrag = 1.35f;
			model.FlapThrust = 16f;
			model.FlapFade = 7.6f;
			model.HoverLift = 1.6f;
			model.HoverFade = 15f;
			model.TurnGain = 6f;
			model.MaxTurnRate = 5.5f;
			model.ProtectSpeed = 8f;
			model.ProtectSpeedFlapping = 4f;
			model.FlareDrag = 14f;
			model.FlareBrake = 1.6f;
			model.DiveDrag = 0.75f;
			model.BurstImpulse = 3.2f;
			model.BurstCooldown = 0.45f;
			model.WingbeatPeriod = 0.16f;
			model.RollRate = 8f;
			model.GlideDrag = 1.6f;
		}

		/// <summary>Puts the flight at a spot with the given velocity and
		/// nose, wings level.</summary>
		public void Reset(Vector3 position, Vector3 velocity, Vector3 nose)
		{
			Position = position;
			Velocity = velocity;
			PulseVelocity = Vector3.zero;
			Nose = nose.sqrMagnitude > 1e-6f ? nose.normalized : Vector3.forward;
			Up = Vector3.up;
			Stalled = false;
			BurstTimer = 0f;
			LoopBody = false;
			m_bodyUp = Vector3.up;
		}

		/// <summary>Rolls the body's own up toward <paramref name="steerUp"/>
		/// while it loops; false when the body isn't rolling on its own.
		/// <paramref name="want"/> is the wanted lift along the body's up,
		/// no lower than -<paramref name="bellyMax"/>.</summary>
		private bool LoopsBody(float dt, bool dive, Vector3 dir, Vector3 steerUp, Vector3 wanted, bool looping, float bellyMax, out float want)
		{
			want = 0f;
			if (dive)
			{
				LoopBody = false;
			}
			else if (looping)
			{
				LoopBody = true;
			}
			if (!LoopBody)
			{
				return false;
			}
			m_bodyUp -= Vector3.Dot(m_bodyUp, dir) * dir;
			if (m_bodyUp.sqrMagnitude < 1e-4f)
			{
				m_bodyUp = steerUp;
			}
			m_bodyUp.Normalize();
			float turn = Vector3.SignedAngle(m_bodyUp, steerUp, dir) * Mathf.Deg2Rad;
			if (!looping)
			{
				// Nearly upside down: always roll back the same way.
				if (Mathf.Abs(turn) > 150f * Mathf.Deg2Rad)
				{
					turn = Mathf.Abs(turn);
				}
				if (Mathf.Abs(turn) < BackWithin)
				{
					LoopBody = false;
					return false;
				}
			}
			m_bodyUp = VectorMath.Rotate(m_bodyUp, dir, Mathf.Clamp(turn, -RollRate * dt, RollRate * dt));
			m_bodyUp -= Vector3.Dot(m_bodyUp, dir) * dir;
			m_bodyUp.Normalize();
			want = Mathf.Max(Vector3.Dot(wanted, m_bodyUp), -bellyMax);
			return true;
		}

		/// <summary>Advances the flight by <paramref name="dt"/> seconds in air
		/// moving at <paramref name="wind"/>.</summary>
		public void Step(float dt, FlightControls controls, Vector3 wind)
		{
			Vector3 gravity = new Vector3(0f, -Gravity, 0f);
			Vector3 airVelocity = Velocity - wind;
			float oldSpeed = airVelocity.magnitude;
			Vector3 oldHeading = oldSpeed > 0.05f ? airVelocity / oldSpeed : Nose;
			Vector3 aim = controls.Aim.sqrMagnitude > 1e-6f ? controls.Aim.normalized : oldHeading;
			bool flap = controls.Flap && !controls.Dive;
			bool burst = controls.Burst && !controls.Dive;

			// Clamp the wingbeats' share to a fraction of the velocity.
			if (PulseVelocity.sqrMagnitude > 0.25f * Velocity.sqrMagnitude)
			{
				PulseVelocity = Vector3.ClampMagnitude(PulseVelocity, 0.5f * Velocity.magnitude);
			}
			Vector3 oldCourse = Course - wind;
			Vector3 forward = oldCourse.sqrMagnitude > 0.0025f ? oldCourse.normalized : oldHeading;
			float oldPitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f));
			float aimPitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f));
			float oldYaw = Mathf.Atan2(forward.x, forward.z);

			// Above the wind's speed the heading over the ground counts.
			Vector3 groundCourse = new Vector3(Course.x, 0f, Course.z);
			float closure = groundCourse.sqrMagnitude > 4f ? Mathf.Clamp01((oldSpeed - wind.magnitude * 1.2f) / 3f) : 0f;
			float oldAirHead = oldYaw + Mathf.DeltaAngle(oldYaw * Mathf.Rad2Deg, Mathf.Atan2(groundCourse.x, groundCourse.z) * Mathf.Rad2Deg) * Mathf.Deg2Rad * closure;
			// Pitched straight up or down the heading means nothing.
			float aimYaw = Mathf.Abs(aim.y) > 0.999f ? oldAirHead : Mathf.Atan2(aim.x, aim.z);
			float yawError = Mathf.DeltaAngle(oldAirHead * Mathf.Rad2Deg, aimYaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
			// Wing axes: the wing's own up in the flight plane, and
			// horizontal across the nose.
			Vector3 wing = Vector3.up - Vector3.Dot(Vector3.up, oldHeading) * oldHeading;
			if (wing.sqrMagnitude <= 1e-6f)
			{
				wing = Vector3.Cross(oldHeading, Vector3.right).normalized;
			}
			else
			{
				wing = wing.normalized;
			}
			Vector3 across = Vector3.Cross(Vector3.up, oldHeading);
			across = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.Cross(wing, oldHeading);
			Vector3 wantedLift = gravity - Vector3.Dot(gravity, oldHeading) * oldHeading;

			bool looping = controls.LoopAxis.sqrMagnitude > 0.25f;
			Vector3 steerUp = wing;
			Vector3 steerWing = across;
			float wantPitch;
			float wantYaw;
			if (looping)
			{
				// The course turns about the loop's axis.
				Vector3 face = controls.LoopAxis.normalized;
				Vector3 spin = Vector3.Cross(face, Vector3.up);
				float oldTrail = Mathf.Atan2(forward.y, Vector3.Dot(forward, spin));
				float wantTrail = Mathf.Atan2(aim.y, Vector3.Dot(aim, spin));
				float move = Mathf.DeltaAngle(oldTrail * Mathf.Rad2Deg, wantTrail * Mathf.Rad2Deg) * Mathf.Deg2Rad;
				float offLoopPlane = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(forward, face), -1f, 1f));
				steerUp = -spin * Mathf.Sin(oldTrail) + Vector3.up * Mathf.Cos(oldTrail);
				steerUp -= Vector3.Dot(steerUp, oldHeading) * oldHeading;
				steerUp = steerUp.sqrMagnitude > 1e-4f ? steerUp.normalized : wing;
				steerWing = face - Vector3.Dot(face, oldHeading) * oldHeading;
				steerWing = steerWing.sqrMagnitude > 1e-4f ? steerWing.normalized : across;
				wantPitch = Mathf.Clamp(move * TurnGain * 2f, -MaxTurnRate * 1.5f, MaxTurnRate * 1.5f);
				wantYaw = Mathf.Clamp(offLoopPlane * TurnGain, -MaxTurnRate, MaxTurnRate);
				wantedLift = steerWing * (wantYaw * oldSpeed) + steerUp * (wantPitch * oldSpeed) - wantedLift;
			}
			else
			{
				float floor = flap ? ProtectSpeedFlapping : ProtectSpeed;
				if (!controls.Flare && oldSpeed < floor && oldSpeed > 0.5f)
				{
					// Too slow: the nose is held down to gain speed.
					float shortfall = Mathf.Min((floor - oldSpeed) * ProtectGain, 40f * Mathf.Deg2Rad);
					aimPitch = Mathf.Min(aimPitch, oldPitch + 0.1f) - shortfall;
					aimPitch = Mathf.Max(aimPitch, -60f * Mathf.Deg2Rad);
				}
				float pitchStep = aimPitch - oldPitch;
				wantYaw = Mathf.Clamp(yawError * TurnGain, -MaxTurnRate, MaxTurnRate);
				wantPitch = Mathf.Clamp(pitchStep * TurnGain, -MaxTurnRate, MaxTurnRate);
				wantedLift = across * (wantYaw * oldSpeed * Mathf.Cos(oldPitch)) + wing * (wantPitch * oldSpeed) - wantedLift;
			}
			float liftPerRadian = LiftSlope * LiftScale * (controls.Dive ? DiveLift : 1f);
			float stallLift = Mathf.Min(oldSpeed * oldSpeed * liftPerRadian * (StallAngle + ZeroLiftAngle), MaxLoad * Gravity * LiftScale);
			if (controls.Dive)
			{
				stallLift = Mathf.Min(stallLift, DiveMaxLoad * Gravity);
			}
			BurstTimer = Mathf.Max(0f, BurstTimer - dt);
			if (burst && !m_burstHeld && BurstTimer <= 0f)
			{
				m_strongBeat = true;
				m_strongBeatWait = 0f;
				BurstTimer = BurstCooldown;
				if (!Stroke.HasValue)
				{
					m_phase = 0.999f;
				}
			}
			m_burstHeld = burst;

			// All beats share one clock: every beat, flap or burst, paces by
			// the same phase and downstroke trigger.
			float lastPhase = m_phase;
			if (flap || burst || m_strongBeat)
			{
				m_phase = Mathf.Repeat(m_phase + dt / WingbeatPeriod, 1f);
			}
			float downstroke = Mathf.Max(0f, Stroke ?? Mathf.Sin(m_phase * 2f * Mathf.PI));
			m_sinceDownstroke += dt;
			// Start of a downstroke: the phase wrapping, or with a fixed
			// stroke its rising edge.
			bool downstrokeStep = (Stroke.HasValue ? m_lastDown <= 0f && downstroke > 0f : m_phase < lastPhase) && m_sinceDownstroke > WingbeatPeriod * 0.48f;
			if (downstrokeStep)
			{
				m_sinceDownstroke = 0f;
			}
			m_lastDown = downstroke;

			float thrust = 0f;
			float hover = 0f;
			float boost = 1f;
			if (flap)
			{
				boost = 1f + PulseDepth * (Stroke ?? Mathf.Sin(m_phase * 2f * Mathf.PI));
				float fade = oldSpeed / FlapFade;
				thrust = FlapThrust / (1f + fade * fade * fade * fade) * boost * LiftScale / Mathf.Max(1f, Load);
				hover = HoverLift * Gravity * Mathf.Clamp01(1f - oldSpeed / HoverFade) * LiftScale / Mathf.Max(1f, Load);
			}
			Vector3 lift = wantedLift;
			float maxLift = stallLift + hover;
			Stalled = false;
			if (lift.magnitude > maxLift)
			{
				lift = lift.normalized * maxLift;
				Stalled = maxLift < 0.9f * Gravity && Vector3.Dot(wantedLift, Vector3.up) > 0f;
			}
			Vector3 spanwise = Vector3.Cross(wing, oldHeading);
			float liftUp = Vector3.Dot(lift, wing);
			float liftSide = Vector3.Dot(lift, spanwise);
			Vector3 spread = wing * Mathf.Max(liftUp, 0.35f * Mathf.Abs(liftSide) + 1f) + spanwise * liftSide;
			Vector3 liftDir = spread.normalized;
			if (looping)
			{
				spread = steerUp * Mathf.Max(Vector3.Dot(wantedLift, steerUp), 0.5f * Gravity) + steerWing * Vector3.Dot(wantedLift, steerWing);
				liftDir = spread.normalized;
			}
			float bellyMax = Mathf.Min(BellyLoad * Gravity * LiftScale, BellyShare * stallLift);
			bool belly = false;
			if (LoopsBody(dt, controls.Dive, oldHeading, liftDir, wantedLift, looping, bellyMax, out float bodyLift))
			{
				// The body rolls on its own: lift goes along its up, and a
				// negative share is lift on the belly.
				belly = bodyLift < 0f;
				lift = m_bodyUp * (belly ? bodyLift : Mathf.Min(bodyLift, maxLift));
				liftDir = m_bodyUp;
				Stalled = false;
			}
			else
			{
				m_bodyUp = liftDir;
			}
			Lift = lift.magnitude;
			float excess = belly ? Lift : Mathf.Max(0f, Lift - hover);
			AngleOfAttack = oldSpeed > 0.5f ? Mathf.Clamp((belly ? -1f : 1f) * excess / (oldSpeed * oldSpeed * liftPerRadian + 1e-3f) - ZeroLiftAngle, -0.3f, StallAngle + 0.2f) : 0f;
			float drag = ParasiteDrag * (controls.Flare ? FlareDrag : controls.Dive ? DiveDrag : 1f) * oldSpeed * oldSpeed + InducedDrag * (belly ? BellyDrag : 1f) * excess * excess / Mathf.Max(oldSpeed * oldSpeed, 4f);
			if (!flap && !burst && !controls.Dive && !controls.Flare && !LoopBody)
			{
				drag *= GlideDrag;
			}
			ThrustNow = thrust;
			DragNow = drag;
			// Slow flight blends the pose toward an upright takeoff.
			float blend = Mathf.Clamp01((oldSpeed - 2f) / 5f);
			Vector3 flapDir = VectorMath.Flat(aim);
			flapDir = flapDir.sqrMagnitude > 1e-4f ? flapDir.normalized : VectorMath.Flat(Nose).normalized;
			Vector3 takeoff = flapDir + Vector3.up * 0.3f;
			Vector3 thrustDir = VectorMath.Slerp(takeoff.normalized, Nose, blend);
			Vector3 bodyUp = VectorMath.Slerp(Vector3.up, liftDir, blend);
			Vector3 pulse = Vector3.zero;
			if (flap)
			{
				Vector3 inflow = bodyUp * ((belly ? 0f : Mathf.Min(Lift, hover)) * (boost - 1f));
				lift += inflow;
				pulse = inflow + thrustDir * (thrust * (boost - 1f) / boost);
			}
			// Flapping at a standstill: only the hover lifts.
			if (oldSpeed < 0.5f & flap)
			{
				lift = Vector3.up * Mathf.Min(hover * boost, 1.2f * Gravity);
			}
			Vector3 push = gravity + lift - oldHeading * drag + thrustDir * thrust;
			if (controls.Flare)
			{
				push -= new Vector3(airVelocity.x, 0f, airVelocity.z) * FlareBrake;
			}
			// A strong beat waits for the downstroke, at most 0.6 s.
			if (m_strongBeat)
			{
				m_strongBeatWait += dt;
				if (downstrokeStep || m_strongBeatWait > 0.6f)
				{
					m_pushSize = BurstImpulse;
					m_pushTime = 0f;
					m_strongBeat = false;
				}
			}
			else if ((burst || flap && controls.Climb > 0.01f && bodyUp.y > 0.2f) & downstrokeStep && m_pushSize <= 0f)
			{
				// Held bursts and climbing flaps push on each downstroke.
				m_pushSize = BurstImpulse * WingbeatPeriod / BurstCooldown * (burst ? 1f : Mathf.Clamp01(controls.Climb));
				m_pushTime = 0f;
			}
			if (m_pushSize > 0f)
			{
				// A half sine over the push, adding up to m_pushSize.
				float pushLength = WingbeatPeriod * 0.45f;
				Vector3 pushDir = bodyUp * 0.8f + thrustDir * 0.45f;
				push += pushDir.normalized * (m_pushSize * LiftScale / Mathf.Max(1f, Load) * Mathf.PI / (2f * pushLength) * Mathf.Sin(Mathf.PI * m_pushTime / pushLength));
				m_pushTime += dt;
				if (m_pushTime >= pushLength)
				{
					m_pushSize = 0f;
				}
			}
			Velocity += push * dt;
			// Your beats pass.
			PulseVelocity = PulseVelocity * Mathf.Exp(-dt / PulseMemory) + pulse * dt;
			Position += Velocity * dt;
			float noseAngle = AngleOfAttack + (controls.Flare ? 0.35f : 0f);
			Vector3 normal = noseAngle >= 0f ? liftDir : -liftDir;
			Vector3 drive = VectorMath.RotateTowards(oldHeading, normal, Mathf.Min(Mathf.Abs(noseAngle), 0.8f));
			Vector3 level = VectorMath.Slerp((flapDir + Vector3.up * 0.35f).normalized, drive, blend);
			Nose = level.normalized;
			Up = Vector3.Cross(Nose, Vector3.Cross(bodyUp, Nose)).normalized;
			if (Up.sqrMagnitude < 0.5f)
			{
				Up = Vector3.up;
			}
		}

		// ---- per-bird data (assign, or use Gull/Sparrow) -----------

		public float LiftSlope = 0.772f;
		public float ZeroLiftAngle = 2f * Mathf.Deg2Rad;
		public float StallAngle = 18f * Mathf.Deg2Rad;
		public float MaxLoad = 3.5f;
		public float ParasiteDrag = 0.0046f;
		public float InducedDrag = 0.73f;
		public float GlideDrag = 1.0f;
		public float FlapThrust = 8f;
		public float FlapFade = 11.9f;
		public float HoverLift = 1.2f;
		public float HoverFade = 9f;
		public float TurnGain = 2.2f;
		public float MaxTurnRate = 2.2f;
		// Below this speed the nose is held down to gain speed.
		public float ProtectSpeed = 9.5f;
		public float ProtectSpeedFlapping = 6.5f;
		public float ProtectGain = 0.12f;
		public float FlareDrag = 10f;
		public float FlareBrake = 0.8f;
		public float DiveLift = 0.35f;
		public float DiveMaxLoad = 0.35f;
		public float DiveDrag = 0.58f;
		public float BurstImpulse = 4.2f;
		public float BurstCooldown = 0.9f;
		public float WingbeatPeriod = 0.42f;
		public float RollRate = 5f;
		public float BellyLoad = 0.6f;
		public float BellyShare = 0.35f;
		public float BellyDrag = 2f;
		public float PulseDepth = 0.6f;
		public Vector3 Nose = Vector3.forward;
		public Vector3 Up = Vector3.up;

		/// <summary>Scales lift, thrust and the lift ceiling.</summary>
		public float LiftScale = 1f;

		/// <summary>Carried load; above 1 it divides thrust, hover and push.</summary>
		public float Load = 1f;

		// ---- per-flight counters ------------------
		private float m_sinceDownstroke = 1f;
		// The body's up, carried through the loop.
		private Vector3 m_bodyUp = Vector3.up;
	}
}
