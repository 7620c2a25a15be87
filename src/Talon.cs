using UnityEngine;

namespace Birdheim
{
  // the eagle's damage build: it takes on whatever the player last hit, or the nearest thing
  // hunting the player, circles above it and stoops on it. Each strike staggers the thing and
  // spends bond strength; once the strength runs low it sits fights out until it has rested.
  internal static class Talon
  {
    private const float MinStrike = 0.35f;  // the shortest a stoop takes, in seconds
    private const float HitCounts = 8f;
    private const float FightReach = 25f;   // how near the player a thing must be to be fought
    private const float CircleToward = 0.35f; // the circle's centre sits this far from the thing towards the player
    private const float Above = 1f;         // it must be at least this much higher than the thing before it stoops
    private const float AboveWait = 1.5f;   // ...but not forever: after this long it stoops from where it is
    private const float StrikeReach = 1.5f; // how far from the thing, in metres, a landing stoop still hits

    private static Character s_lastHit;
    private static float s_lastHitAt = -99f;

    private static Character s_target;      // the thing being fought
    private static float s_next;           // when the next strike may go
    private static Vector3 s_centre;        // where the bird is circling, chasing the thing rather than jumping to it
    private static bool s_haveCentre;
    private static bool s_striking;         // between the stoop leaving the bird and landing
    private static float s_strikeAt;        // when, of 'Time.time', that strike began
    private static float s_waitingSince = -1f; // of Time.time: since when it has waited to climb, -1 when not waiting
    private static string s_trace = "";      // where the last decision left off, for 'hb_talon'
    private static bool s_own;              // set while the eagle's own strike lands, so it is not taken for the player's hit
    private static int s_strikes;
    private static int s_hits;

    // the share of bond strength it must be back to before it fights again
    private const float RestedAgain = 0.5f;
    private static bool s_spent;

    // the creature's share of its stagger bar the strike drains, as a fraction (0.25 = 25%)
    public static float Stagger(float level) => Gear.ParamAt(level, Settings.TalonStagger0.Value, Settings.TalonStagger100.Value);
    public static float Every(float level) => Gear.ParamAt(level, Settings.TalonEvery0.Value, Settings.TalonEvery100.Value);
    public static float Cost(Player player, float level) => Gear.ParamAt(level, Settings.TalonCost0.Value, Settings.TalonCost100.Value) * Bond.MaxTime(player);
    public static float Reach(float level) => Gear.ParamAt(level, Settings.TalonReach0.Value, Settings.TalonReach100.Value);

    // what the talons add to the strike, at their quality; 0 when there are no talons
    public static float Damage(ItemDrop.ItemData talons) =>
      talons != null ? Settings.TalonDamage.Value + Settings.TalonDamagePerLevel.Value * Mathf.Max(0, talons.m_quality - 1) : 0f;

    public static void Update(float dt)
    {
      Player player = Player.m_localPlayer;
      Companion bird = Companion.Local;
      if (player == null || bird == null || Gear.Active != GearKind.Talon)
      {
        s_target = null;
        return;
      }
      if (bird.IsControlled || bird.GoingHome || bird.Eating || player.InInterior() || player.IsDead())
      {
        s_target = null;
        s_trace = "not now";
        return;
      }
      float level = Gear.Level;

      // rested again: it may take fights again
      if (s_spent && Bond.StrengthFraction(player) >= RestedAgain)
        s_spent = false;

      // too weak for another strike: it says so and takes no fights until it has rested
      if (!s_spent && !s_striking && Bond.Strength < Cost(player, level))
      {
        s_spent = true;
        if (s_target != null)
          Bond.Tell(player, Loc.L("talon.is_spent", Bond.Name(player)));
        BirdheimPlugin.Log.LogInfo($"talon: {Bond.Name(player)} is spent ({Bond.Strength:0.0} s of strength), out of fights until {RestedAgain:P0} rested");
      }
      if (s_spent)
      {
        s_target = null;
        s_haveCentre = false;
        s_trace = $"spent, {Bond.StrengthFraction(player):P0} rested";
        return;
      }

      Character target = Target(player);
      if (target != s_target)
      {
        // picked its own fight: log it the first time it takes it on
        if (target != null)
          BirdheimPlugin.Log.LogInfo($"talon: {Bond.Name(player)} joins the fight against a {target.m_name} {Vector3.Distance(target.transform.position, player.transform.position):0} m off");
        s_target = target;
        s_waitingSince = -1f;
        // takes the thing in before fighting it: no strike for a moment, so it has not
        // leapt the instant the fight began
        s_next = Mathf.Max(s_next, Time.time + 1.2f);
      }
      if (s_target == null)
      {
        s_haveCentre = false;
        s_trace = "no fight";
        return;
      }

      // the bird circles above a point between the thing and the player; the centre slides
      // towards it rather than jumping
      float height = Settings.TalonHeight.Value;
      Vector3 want = Vector3.Lerp(s_target.transform.position, player.transform.position, CircleToward) + Vector3.up * height;
      s_centre = s_haveCentre ? Vector3.MoveTowards(s_centre, want, 8f * dt) : want;
      s_haveCentre = true;
      bird.Guard(s_centre);
      if (s_striking && !bird.Dashing && Time.time - s_strikeAt > 2f)
        s_striking = false; // the stoop ended harmlessly above it (or was refused): circling resumes, straight at the next one

      if (s_striking || bird.Dashing || Time.time < s_next)
      {
        s_trace = s_striking ? "stooping" : $"circling, next strike in {Mathf.Max(0, s_next - Time.time):0.0} s";
        return;
      }
      TryStrike(player, bird, level);
    }

    // the thing to fight: the current one while it is fair game and either recently hit by
    // the player or hunting them, else the player's last recent hit, else the nearest thing
    // hunting the player
    private static Character Target(Player player)
    {
      if (Fair(s_target, player))
      {
        if ((s_target == s_lastHit && Time.time - s_lastHitAt < HitCounts) || Hunts(s_target, player))
          return s_target;
      }
      if (Fair(s_lastHit, player) && Time.time - s_lastHitAt < HitCounts)
        return s_lastHit;
      Character nearest = null;
      float best = 15f;
      foreach (Character c in Character.GetAllCharacters())
      {
        if (!Fair(c, player) || !Hunts(c, player))
          continue;
        float d = Vector3.Distance(c.transform.position, player.transform.position);
        if (d < best)
        {
          best = d;
          nearest = c;
        }
      }
      return nearest;
    }

    private static bool Fair(Character c, Player player) =>
      c != null && !c.IsDead() && Companion.IsThreat(c) && !(c.GetBaseAI() is { } ai && ai.IsSleeping()) &&
      Vector3.Distance(c.transform.position, player.transform.position) < FightReach;

    private static bool Hunts(Character c, Player player)
    {
      if (!(c.GetBaseAI() is MonsterAI ai) || ai.GetTargetCreature() != player || !ai.IsAlerted())
        return false;
      return true;
    }

    // one strike: down on the thing from above it. The bird climbs first: while it is still
    // below the thing, no strike goes out for a while
    private static void TryStrike(Player player, Companion bird, float level)
    {
      Vector3 from = bird.Body;
      Vector3 aim = s_target.GetCenterPoint(); // the middle of the thing
      float distance = Vector3.Distance(from, aim);

      // the thing is led by how far it moves during the stoop, so the dive does not
      // arrive at an empty patch of ground
      float stoopSeconds = Mathf.Max(distance / Settings.TalonStoopSpeed.Value, MinStrike);
      aim += s_target.GetVelocity() * stoopSeconds;
      distance = Vector3.Distance(from, aim);

      if (distance > Reach(level))
      {
        s_trace = $"out of reach ({distance:0.0} m of {Reach(level):0.0})";
        return;
      }
      if (Physics.Linecast(from, aim, Perches.SolidMask, QueryTriggerInteraction.Ignore))
      {
        s_trace = "something in the way";
        return;
      }

      // height above the thing, to dive from: not level with it, unless that is how long it
      // has waited, after which it stoops from where it is
      if (s_waitingSince < 0f)
        s_waitingSince = Time.time;
      if (from.y < aim.y + Above && Time.time - s_waitingSince < AboveWait)
      {
        s_trace = "climbing to stoop";
        return;
      }

      Character target = s_target; // the thing as of now: remembered, because may change between now and when the stoop lands
      s_striking = true;
      s_strikeAt = Time.time;
      s_waitingSince = -1f;
      s_strikes++;
      // the length of the stoop: how hard it hits (Struck) scales with it
      float stoop = distance;
      bird.GearCaw(); // the stoop cry
      bird.Strike(aim, stoopSeconds, () => Struck(player, bird, target, stoop));

      // pause once if asked to freeze at the next dive
      if (ArrowGuard.FreezeOnDive)
      {
        ArrowGuard.FreezeOnDive = false;
        (Console.instance as Terminal)?.TryRunCommand("hb_pause 1", false, false);
      }
      BirdheimPlugin.Log.LogInfo($"talon: {Bond.Name(player)} stoops {distance:0.0} m ({distance / stoopSeconds:0} m/s) on a {target.m_name}: from {from:F1} at {aim:F1}, it stands at {target.GetCenterPoint():F1}");
    }

    // the stoop landing: a miss if the thing is gone, dead or too far from the bird; else a
    // hit that staggers it and spends the bond
    private static void Struck(Player player, Companion bird, Character target, float stoop)
    {
      s_striking = false;
      float level = Gear.Level;
      s_next = Time.time + Every(level);

      // gone by the time it lands: nothing is spent
      if (player == null || bird == null || target == null || target.IsDead())
        return;
      Vector3 aim = target.GetCenterPoint();
      if (Vector3.Distance(bird.Body, aim) > StrikeReach + target.GetRadius())
      {
        BirdheimPlugin.Log.LogInfo($"talon: missed the {target.m_name} ({Vector3.Distance(bird.Body, aim):0.0} m)");
        return;
      }

      // a longer stoop hits harder: 0.7x for none, up to 1.2x from 10 m
      float stoopBonus = Mathf.Lerp(0.7f, 1.2f, Mathf.Clamp01(stoop / 10f));
      float damage = Damage(Gear.Piece) * stoopBonus;
      // the stagger multiplier is chosen so this hit drains the wanted share of the bar
      float staggerBar = target.GetMaxHealth() * target.m_staggerDamageFactor; // the bar, as against its health
      float wanted = Stagger(level);
      HitData hit = new HitData();
      hit.m_damage.m_pierce = damage;
      hit.m_staggerMultiplier = damage > 0f ? Mathf.Min(99f, wanted * staggerBar / damage) : 0f;
      hit.m_point = aim;
      hit.m_dir = (aim - bird.transform.position).normalized;
      hit.m_pushForce = 2f;
      hit.m_dodgeable = false; // it cannot be dodged
      hit.m_blockable = false; // nor blocked
      hit.m_hitType = HitData.HitType.PlayerHit; // counted as the player's hit
      hit.SetAttacker(player);
      float staggerBefore = target.GetStaggerPercentage();
      s_own = true;
      try
      {
        target.Damage(hit);
      }
      finally
      {
        s_own = false;
      }
      s_hits++;
      Bond.Spend(Cost(player, level));
      // the bird's hit effect where it struck
      bird.GetComponent<Destructible>()?.m_hitEffect.Create(aim, Quaternion.identity, null);

      BirdheimPlugin.Log.LogInfo($"talon: {Bond.Name(player)} strikes the {target.m_name}: {damage:0.0} pierce, {wanted:P0} of its stagger bar ({staggerBefore:P0} before), {Cost(player, level):0.0} s of strength, {Bond.Strength:0} s left");
    }

    public static string Describe()
    {
      float level = Gear.Level;
      Player player = Player.m_localPlayer;
      return $"talons level {level:0.0} (damage {Damage(Gear.Worn == GearKind.Talon ? Gear.Piece : null):0}): stagger {Stagger(level):P0}, every {Every(level):0.0} s, {Cost(player, level):0.0} s of strength ({Bond.Strength:0} of {Bond.MaxTime(player):0}), reach {Reach(level):0.0} m; " +
        $"strikes {s_strikes}, hits {s_hits}; target {(s_target != null ? s_target.m_name : "-")}; {s_trace}";
    }

    public static void Now() => s_next = 0f;

    public static void Unload()
    {
      s_target = null;
      s_lastHit = null;
      s_striking = false;
      s_haveCentre = false;
      s_spent = false;
    }

    // remember the thing the player last struck, so the talon can pick up that fight
    // (the hit only counts for a while)
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Character_Damage
    {
      private static void Postfix(Character __instance, HitData hit)
      {
        if (s_own || hit == null || __instance == null || __instance.IsPlayer() || Player.m_localPlayer == null)
          return;
        if (hit.m_attacker != Player.m_localPlayer.GetZDOID())
          return;
        s_lastHit = __instance;
        s_lastHitAt = Time.time;
      }
    }
  }
}
