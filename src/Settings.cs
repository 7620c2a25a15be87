/*
 * Declares every configuration entry of the mod as a static field and fills them all in one call
 * to Bind, which must run before any field is read because they stay null until then. Each entry
 * goes through the private Bind helper, which looks up "section.key" in s_shown to decide whether
 * a configuration manager shows it. The same helper writes the description into the file in
 * English and adds every entry that Local does not mark as per-player to Synced. For shown entries
 * it keeps the untranslated category, name and description in s_window, so that Translate can put
 * them into the current language again whenever it is called. KeyText turns a bound shortcut into
 * display text.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Birdheim;

// Every setting this mod binds, and what a configuration manager is shown of them.
internal static class Settings
{
  // The keys for flying, staying put, letting go, and pinging the map.
  public static ConfigEntry<KeyboardShortcut> FlyKey,
    StayKey,
    LeaveKey,
    PingKey;

  // How long the flying hints stay up.
  public static ConfigEntry<float> FlightHintsFor;

  /// <summary>
  /// Bound in the Flight section with a default of 1 and accepted values from 0 to 2; it is synced
  /// and hidden from the configuration manager.
  /// </summary>
  public static ConfigEntry<float> WindEffect;

  // How much each manoeuvre costs.
  public static ConfigEntry<float> EffortGlide,
    EffortFlap,
    EffortClimb;

  /// <summary>
  /// Three switches. DebugReadout is in the Debug section, so it stays each player's own.
  /// StarterBird and Taming are synced, and none of the three is shown in the configuration
  /// manager.
  /// </summary>
  public static ConfigEntry<bool> DebugReadout,
    StarterBird,
    Taming;

  // What each sort of bird will eat, as prefab names separated by commas, and how much has to be
  // offered for one of them to be tamed.
  public static ConfigEntry<string> CrowFood,
    AshCrowFood,
    GullFood,
    SparrowFood,
    AlsoFeeds;
  /// <summary>
  /// Whole-number limits bound with ranges: SparrowsPerArea 0 to 12 (Wild section), SeedsToTame 2
  /// to 12 and FrightsToLeave 1 to 20 (Taming section).
  /// </summary>
  public static ConfigEntry<int> SparrowsPerArea,
    SeedsToTame,
    FrightsToLeave;

  /// <summary>
  /// Accepted from 0.5 to 30, default 4.
  /// </summary>
  public static ConfigEntry<float> EatTime;
  /// <summary>
  /// Stored in the file under the key BandRecipe rather than BandCost, as name:count pairs like the
  /// default "LeatherScraps:2".
  /// </summary>
  public static ConfigEntry<string> BandCost;

  /// <summary>
  /// The prefab name of the bird, "Crow" by default. It is synced, so every peer gets the host's
  /// value.
  /// </summary>
  public static ConfigEntry<string> BirdPrefab;

  // The bond's numbers, by skill level.
  public static ConfigEntry<float> RangeAtZero,
    RangeAtFifty,
    RangeAtHundred,
    UnknownAtZero,
    UnknownAtHundred,
    TimeAtZero,
    TimeAtHundred,
    RecoveryAtZero,
    RecoveryAtHundred,
    FlyAgainAt,
    SkillGain;

  // Feeding.
  public static ConfigEntry<float> MealsPerDay,
    MealLevelsLow,
    MealLevelsHigh,
    MealStrength;

  // The bird house.
  public static ConfigEntry<int> HouseCapacity;
  /// <summary>
  /// Recipe texts as name:count pairs separated by commas, bound under the keys Cost and SmallCost
  /// in the BirdHouse section.
  /// </summary>
  public static ConfigEntry<string> HouseRecipe,
    SmallHouseCost;
  /// <summary>
  /// FindDays accepts 0.1 to 20, FindAfterHours 0 to 48 and TreasureChance 0 to 1, with defaults of
  /// 1, 6 and 0.08.
  /// </summary>
  public static ConfigEntry<float> FindDays,
    FindAfterHours,
    TreasureChance;

  // Flight and its controls.
  public static ConfigEntry<bool> Flying,
    GroundAssist,
    InvertMouseY,
    EyesFollowBird;
  /// <summary>
  /// HeightCeilingScale is in the Flight section and synced. The other three are in the Controls
  /// section, so they stay local.
  /// </summary>
  public static ConfigEntry<float> HeightCeilingScale,
    MouseSensitivity,
    PitchSensitivity,
    CameraMotion;

  /// <summary>
  /// Both limits accept 1 to 12, with defaults of 3 and 1. Nothing here keeps MostBirdsEarly at or
  /// below MostBirds.
  /// </summary>
  public static ConfigEntry<int> MostBirds,
    MostBirdsEarly;

  /// <summary>
  /// One of the Bird keys that Local keeps per player, although Bird is otherwise a synced section.
  /// </summary>
  public static ConfigEntry<bool> MapMarker;

  /// <summary>
  /// Local like MapMarker, and shown under the display category.
  /// </summary>
  public static ConfigEntry<bool> ReachOnLargeMap;

  /// <summary>
  /// Speedometer is a local, shown switch that is off by default.
  /// </summary>
  public static ConfigEntry<bool> Speedometer;
  /// <summary>
  /// Restricted to the entries of FlightHud.SpeedUnits, and kept per player.
  /// </summary>
  public static ConfigEntry<string> SpeedUnit;

  /// <summary>
  /// A local scale from 0 to 3, default 1.
  /// </summary>
  public static ConfigEntry<float> MoveSounds;

  // The bird panel: folded to its tab, and where the tab was dragged to (shares of the screen, "x,y").
  public static ConfigEntry<bool> PanelMinimized;
  /// <summary>
  /// Bound with an empty default. The Panel section is local, so each player keeps their own
  /// position.
  /// </summary>
  public static ConfigEntry<string> PanelTabPlace;

  /// <summary>
  /// Bound under the key BlueLights in the Bird section, and shown in the server category.
  /// </summary>
  public static ConfigEntry<bool> BirdLight;

  /// <summary>
  /// Both are synced. Only ShoulderMark is shown in the configuration manager.
  /// </summary>
  public static ConfigEntry<bool> Watch,
    ShoulderMark;

  // What a bird may carry.
  public static ConfigEntry<bool> CargoEnabled;
  /// <summary>
  /// Shown in the server category together with CargoEnabled.
  /// </summary>
  public static ConfigEntry<bool> OpenChests;
  /// <summary>
  /// Cargo thresholds under the keys OneSlotFromBond, TwoSlotsFromSkill and ChestsFromBond. The
  /// first two accept 0 to 100, while the chests threshold accepts up to 101.
  /// </summary>
  public static ConfigEntry<int> CargoFrom,
    CargoTwoSlotsFrom,
    CargoChestsFrom;
  /// <summary>
  /// Weights accept 0.1 to 300 (defaults 5 and 10), LoadSlows 0 to 2 and Near 1 to 50.
  /// </summary>
  public static ConfigEntry<float> CargoWeightOne,
    CargoWeightTwo,
    CargoSlows,
    CargoNear;

  // The buckler.
  public static ConfigEntry<bool> GearEnabled;
  /// <summary>
  /// Bound under WearFromBond, 0 to 100, default 50.
  /// </summary>
  public static ConfigEntry<int> GearFrom;
  /// <summary>
  /// Bound under the keys BucklerRecipe ("Bronze:4,TrollHide:2,Feathers:6") and UpgradeRecipe
  /// ("Iron:2").
  /// </summary>
  public static ConfigEntry<string> GearShieldCost,
    GearUpgradeCost;
  /// <summary>
  /// Each pair ending in 0 and 100 holds the buckler value at bond 0 and at bond 100.
  /// GuardCostLessPerLevel is capped at 0.5, and the two catch shares run from 0 to 1.
  /// </summary>
  public static ConfigEntry<float> GuardCostLessPerLevel,
    GuardWatch0,
    GuardWatch100,
    GuardReach0,
    GuardReach100,
    GuardEvery0,
    GuardEvery100,
    GuardCost0,
    GuardCost100;

  // The talons.
  public static ConfigEntry<string> GearTalonCost;
  /// <summary>
  /// The talon values: flat damage and damage per level (0 to 500), then pairs at bond 0 and bond
  /// 100 for stagger, interval, strike cost and reach.
  /// </summary>
  public static ConfigEntry<float> TalonDamage,
    TalonDamagePerLevel,
    TalonStagger0,
    TalonStagger100,
    TalonEvery0,
    TalonEvery100,
    TalonCost0,
    TalonCost100,
    TalonReach0,
    TalonReach100;

  /// <summary>
  /// TalonStoopSpeed accepts 8 to 70. TalonHeight shares its 2 to 20 range with GuardHeight.
  /// </summary>
  public static ConfigEntry<float> TalonStoopSpeed,
    TalonHeight;

  /// <summary>
  /// Bound in the Gear section among the buckler settings, although they are declared apart from
  /// them.
  /// </summary>
  public static ConfigEntry<float> GuardHeight,
    CircleWave;

  // The leaf.
  public static ConfigEntry<float> HerbPotencyPerLevel,
    HerbRadius0,
    HerbRadius100,
    HerbEvery0,
    HerbEvery100,
    HerbStop0,
    HerbStop100,
    HerbRested,
    HerbTripCost,
    HerbBelow,
    HerbMost,
    HerbPotency0,
    HerbPotency100,
    HerbPerHeal0,
    HerbPerHeal100,
    HerbWait0,
    HerbWait100,
    HerbOver,
    HerbHealCost;
  /// <summary>
  /// GearHerbCost is the LeafRecipe text. HerbBerries is a comma-separated list of berry prefab
  /// names, bound under LeafBerries.
  /// </summary>
  public static ConfigEntry<string> GearHerbCost,
    HerbBerries;

  // The file these were bound from.
  public static ConfigFile File { get; private set; } = null!;

  // The shortcut as its text: a mouse button as the one the button is named by, rather than as
  // a number.
  public static string KeyText(KeyboardShortcut shortcut)
  {
    // Only the main key is tested, so a mouse binding with modifiers takes this branch too.
    // Without a Localization instance, the code falls back to the shortcut's own text.
    bool mouse = shortcut.MainKey is >= KeyCode.Mouse0 and <= KeyCode.Mouse6 && Localization.instance is not null;
    // The offset from Mouse0 names the button, so the default PingKey, Mouse2, is looked up as
    // "$button_mouse2". The non-mouse path uses KeyboardShortcut.ToString(), which includes the
    // modifiers.
    return mouse ? Localization.instance.Localize("$button_mouse" + ((int)shortcut.MainKey - (int)KeyCode.Mouse0)) : shortcut.ToString();
  }

  /// <summary>
  /// Binds every entry in one pass and assigns each static field. The order of the calls is the
  /// order of Synced, so moving a call moves its entry in that list.
  /// </summary>
  public static void Bind(ConfigFile config)
  {
    // Set before any entry is bound, so File is already available during the rest of the pass.
    File = config;
    // The switches the server window shows.
    Flying = Bind(config, "Flight", "Enabled", true, Loc.N("setting.Flight.Enabled.description"));
    BirdLight = Bind(config, "Bird", "BlueLights", true, Loc.N("setting.Bird.BlueLights.description"));
    ShoulderMark = Bind(config, "Bird", "ShoulderMark", true, Loc.N("setting.Bird.ShoulderMark.description"));
    GearEnabled = Bind(config, "Gear", "Enabled", true, Loc.N("setting.Gear.Enabled.description"));
    CargoEnabled = Bind(config, "Cargo", "Enabled", true, Loc.N("setting.Cargo.Enabled.description"));
    OpenChests = Bind(config, "Cargo", "OpenChests", true, Loc.N("setting.Cargo.OpenChests.description"));

    // What keys the player presses.
    FlyKey = Bind(
      config,
      "Controls",
      "FlyKey",
      new KeyboardShortcut(KeyCode.B),
      Loc.N("setting.Controls.FlyKey.description")
    );
    // Shares the main key B with FlyKey and differs only by the LeftShift modifier, which is the
    // second constructor argument.
    LeaveKey = Bind(
      config,
      "Controls",
      "LeaveKey",
      new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift),
      Loc.N("setting.Controls.LeaveKey.description")
    );
    // Mouse2 by default; KeyText shows it as a localized mouse button name rather than a key code.
    PingKey = Bind(
      config,
      "Controls",
      "PingKey",
      new KeyboardShortcut(KeyCode.Mouse2),
      Loc.N("setting.Controls.PingKey.description")
    );
    // Accepts 0 to 60. It is in the Controls section, so it is local, and it has no entry in
    // s_shown, so it is hidden.
    FlightHintsFor = Bind(
      config,
      "Controls",
      "FlightHintsFor",
      6f,
      new ConfigDescription(Loc.N("config.Controls.FlightHintsFor"), new AcceptableValueRange<float>(0f, 60f))
    );
    // F by default. It is shown fourth in the controls category, after FlyKey, LeaveKey and
    // StayKey by descending order.
    StayKey = Bind(
      config,
      "Controls",
      "StayKey",
      new KeyboardShortcut(KeyCode.F),
      Loc.N("setting.Controls.StayKey.description")
    );
    // The AcceptableValueRange keeps the value between 0.2 and 3.
    MouseSensitivity = Bind(
      config,
      "Controls",
      "MouseSensitivity",
      1f,
      new ConfigDescription(
        Loc.N("setting.Controls.MouseSensitivity.description"),
        new AcceptableValueRange<float>(0.2f, 3f)
      )
    );
    // A plain switch that is off by default; it is local because of its section.
    InvertMouseY = Bind(config, "Controls", "InvertMouseY", false, Loc.N("setting.Controls.InvertMouseY.description"));
    // The default of 0.6 lies inside the accepted range of 0.1 to 2.
    PitchSensitivity = Bind(
      config,
      "Controls",
      "PitchSensitivity",
      0.6f,
      new ConfigDescription(
        Loc.N("setting.Controls.PitchSensitivity.description"),
        new AcceptableValueRange<float>(0.1f, 2f)
      )
    );

    // How a bird comes to us, which birds do.
    StarterBird = Bind(config, "Bird", "StarterBird", false, Loc.N("config.Bird.StarterBird"));
    // The Taming section is synced, so the host's values for this and the food lists apply to
    // everyone.
    Taming = Bind(config, "Taming", "Enabled", true, Loc.N("config.Taming.Enabled"));
    // A comma-separated list of prefab names with no AcceptableValues, so any text is stored as
    // written.
    CrowFood = Bind(config, "Taming", "CrowFood", "CarrotSeeds,TurnipSeeds,OnionSeeds,BeechSeeds,BirchSeeds,Acorn,FirCone,PineCone,Barley", Loc.N("config.Taming.CrowFood"));
    AshCrowFood = Bind(config, "Taming", "AshCrowFood", "VineberrySeeds,Vineberry,CarrotSeeds,TurnipSeeds,OnionSeeds,Barley", Loc.N("config.Taming.AshCrowFood"));
    // Same format as CrowFood. Changing the list changes what gulls take for taming on every
    // synced peer.
    GullFood = Bind(config, "Taming", "GullFood", "FishRaw,FishAnglerRaw,Fish1,Fish2,Fish3,Fish4_cave,Fish5,Fish6,Fish7,Fish8,Fish9,Fish10,Fish11,Fish12,NeckTail,FishingBait", Loc.N("config.Taming.GullFood"));
    SparrowFood = Bind(config, "Taming", "SparrowFood", "Raspberry,Blueberries,CarrotSeeds,TurnipSeeds,OnionSeeds,Barley,Flax,BarleyFlour,Bread", Loc.N("config.Taming.SparrowFood"));
    // At least 2 and at most 12, default 5.
    SeedsToTame = Bind(
      config,
      "Taming",
      "SeedsToTame",
      5,
      new ConfigDescription(Loc.N("config.Taming.SeedsToTame"), new AcceptableValueRange<int>(2, 12))
    );
    // 1 to 20, default 3.
    FrightsToLeave = Bind(
      config,
      "Taming",
      "FrightsToLeave",
      3,
      new ConfigDescription(Loc.N("config.Taming.FrightsToLeave"), new AcceptableValueRange<int>(1, 20))
    );
    // 0.5 to 30, default 4.
    EatTime = Bind(
      config,
      "Taming",
      "EatTime",
      4f,
      new ConfigDescription(Loc.N("config.Taming.EatTime"), new AcceptableValueRange<float>(0.5f, 30f))
    );
    // The file key is BandRecipe. Renaming a section or key in any of these calls creates a new
    // entry and leaves a player's saved value unused.
    BandCost = Bind(config, "Taming", "BandRecipe", "LeatherScraps:2", Loc.N("config.Taming.BandRecipe"));

    // Which prefab is the bird, and how many birds there may be.
    BirdPrefab = Bind(config, "Bird", "Prefab", "Crow", Loc.N("config.Bird.Prefab"));
    // The only entry in the Wild section; 0 is accepted.
    SparrowsPerArea = Bind(
      config,
      "Wild",
      "SparrowsPerArea",
      4,
      new ConfigDescription(
        Loc.N("config.Wild.SparrowsPerArea"),
        new AcceptableValueRange<int>(0, 12)
      )
    );
    // 1 to 12, default 3, synced.
    MostBirds = Bind(
      config,
      "Bird",
      "MostBirds",
      3,
      new ConfigDescription(Loc.N("config.Bird.MostBirds"), new AcceptableValueRange<int>(1, 12))
    );
    // Also 1 to 12, but default 1.
    MostBirdsEarly = Bind(
      config,
      "Bird",
      "MostBirdsEarly",
      1,
      new ConfigDescription(Loc.N("config.Bird.MostBirdsEarly"), new AcceptableValueRange<int>(1, 12))
    );
    // Synced, because Watch is not among the Bird keys that Local keeps per player.
    Watch = Bind(config, "Bird", "Watch", true, Loc.N("config.Bird.Watch"));
    // Local and shown; accepted from 0 to 3.
    MoveSounds = Bind(
      config,
      "Bird",
      "MoveSounds",
      1f,
      new ConfigDescription(
        Loc.N("setting.Bird.MoveSounds.description"),
        new AcceptableValueRange<float>(0f, 3f)
      )
    );
    // Shown in the display category with order 30, the highest there, so it is listed first.
    MapMarker = Bind(config, "Bird", "MapMarker", true, Loc.N("setting.Bird.MapMarker.description"));
    // Off by default and local.
    ReachOnLargeMap = Bind(
      config,
      "Bird",
      "ReachOnLargeMap",
      false,
      Loc.N("setting.Bird.ReachOnLargeMap.description")
    );
    // Local; shown with order 28, between MapMarker and SpeedUnit.
    Speedometer = Bind(config, "Bird", "Speedometer", false, Loc.N("setting.Bird.Speedometer.description"));
    // Panel settings are local and hidden, so each player's panel state is kept only in their own
    // file.
    PanelMinimized = Bind(config, "Panel", "Minimized", false, Loc.N("config.Panel.Minimized"));
    // Bound with an empty default. Its description calls the value "x,y" shares of the screen; no
    // acceptable values are set.
    PanelTabPlace = Bind(config, "Panel", "TabPlace", "", Loc.N("config.Panel.TabPlace"));
    // The stored value must be one of FlightHud.SpeedUnits, which must exist when this runs. The
    // default "km/h" is used until a player changes it.
    SpeedUnit = Bind(
      config,
      "Bird",
      "SpeedUnit",
      "km/h",
      new ConfigDescription(
        Loc.N("setting.Bird.SpeedUnit.description"),
        new AcceptableValueList<string>(FlightHud.SpeedUnits)
      )
    );

    // The bond's numbers every player shares.
    RangeAtZero = Bind(
      config,
      "Bond",
      "ReachAtSkill0",
      160f,
      new ConfigDescription(Loc.N("config.Bond.ReachAtSkill0"), new AcceptableValueRange<float>(20f, 5000f))
    );
    // Reach is given at three skill points (0, 50 and 100) with defaults of 160, 700 and 2000,
    // each accepting 20 to 5000.
    RangeAtFifty = Bind(
      config,
      "Bond",
      "ReachAtSkill50",
      700f,
      new ConfigDescription(Loc.N("config.Bond.ReachAtSkill50"), new AcceptableValueRange<float>(20f, 5000f))
    );
    // The upper point of the three reach values; all three share the same range.
    RangeAtHundred = Bind(
      config,
      "Bond",
      "ReachAtSkill100",
      2000f,
      new ConfigDescription(Loc.N("config.Bond.ReachAtSkill100"), new AcceptableValueRange<float>(20f, 5000f))
    );
    // The file key is PastWalkedAtSkill0, not the field name, and 0 is accepted here.
    UnknownAtZero = Bind(
      config,
      "Bond",
      "PastWalkedAtSkill0",
      20f,
      new ConfigDescription(Loc.N("config.Bond.PastWalkedAtSkill0"), new AcceptableValueRange<float>(0f, 5000f))
    );
    // Pairs with UnknownAtZero: 20 at skill 0 and 100 at skill 100 by default.
    UnknownAtHundred = Bind(
      config,
      "Bond",
      "PastWalkedAtSkill100",
      100f,
      new ConfigDescription(Loc.N("config.Bond.PastWalkedAtSkill100"), new AcceptableValueRange<float>(0f, 5000f))
    );
    // 5 to 900, default 10.
    TimeAtZero = Bind(
      config,
      "Bond",
      "TimeAtSkill0",
      10f,
      new ConfigDescription(Loc.N("config.Bond.TimeAtSkill0"), new AcceptableValueRange<float>(5f, 900f))
    );
    // Defaults to 180, the top of its pair.
    TimeAtHundred = Bind(
      config,
      "Bond",
      "TimeAtSkill100",
      180f,
      new ConfigDescription(Loc.N("config.Bond.TimeAtSkill100"), new AcceptableValueRange<float>(5f, 900f))
    );
    // The lower bound is 0.01 rather than 0, so the value stays positive.
    RecoveryAtZero = Bind(
      config,
      "Bond",
      "RecoveryAtSkill0",
      0.5f,
      new ConfigDescription(Loc.N("config.Bond.RecoveryAtSkill0"), new AcceptableValueRange<float>(0.01f, 20f))
    );
    // Defaults to 1.5 against 0.5 at skill 0.
    RecoveryAtHundred = Bind(
      config,
      "Bond",
      "RecoveryAtSkill100",
      1.5f,
      new ConfigDescription(Loc.N("config.Bond.RecoveryAtSkill100"), new AcceptableValueRange<float>(0.01f, 20f))
    );
    // The effort values are in the Bond section and synced. Each accepts 0 to 5.
    EffortGlide = Bind(
      config,
      "Bond",
      "EffortGlide",
      0.3f,
      new ConfigDescription(Loc.N("config.Bond.EffortGlide"), new AcceptableValueRange<float>(0f, 5f))
    );
    // Default 1, between the glide value of 0.3 and the climb value of 1.5.
    EffortFlap = Bind(
      config,
      "Bond",
      "EffortFlap",
      1f,
      new ConfigDescription(Loc.N("config.Bond.EffortFlap"), new AcceptableValueRange<float>(0f, 5f))
    );
    // The highest effort default, 1.5.
    EffortClimb = Bind(
      config,
      "Bond",
      "EffortClimb",
      1.5f,
      new ConfigDescription(Loc.N("config.Bond.EffortClimb"), new AcceptableValueRange<float>(0f, 5f))
    );

    // Debugging, and feeding.
    DebugReadout = Bind(config, "Debug", "Readout", false, Loc.N("config.Debug.Readout"));
    // 0.1 to 10 meals, default 2.
    MealsPerDay = Bind(
      config,
      "Feeding",
      "MealsPerDay",
      2f,
      new ConfigDescription(Loc.N("config.Feeding.MealsPerDay"), new AcceptableValueRange<float>(0.1f, 10f))
    );
    // The file key is MealLevelsAtSkill0. The default of 1 falls to 0.45 at skill 100.
    MealLevelsLow = Bind(
      config,
      "Feeding",
      "MealLevelsAtSkill0",
      1f,
      new ConfigDescription(Loc.N("config.Feeding.MealLevelsAtSkill0"), new AcceptableValueRange<float>(0f, 5f))
    );
    // Bound under the key MealLevelsAtSkill100.
    MealLevelsHigh = Bind(
      config,
      "Feeding",
      "MealLevelsAtSkill100",
      0.45f,
      new ConfigDescription(Loc.N("config.Feeding.MealLevelsAtSkill100"), new AcceptableValueRange<float>(0f, 5f))
    );
    // Bound under the key MealRestores; accepted from 0 to 1.
    MealStrength = Bind(
      config,
      "Feeding",
      "MealRestores",
      1f,
      new ConfigDescription(Loc.N("config.Feeding.MealRestores"), new AcceptableValueRange<float>(0f, 1f))
    );
    // Bound under the key AnyBirdEats with an empty default list.
    AlsoFeeds = Bind(config, "Feeding", "AnyBirdEats", "", Loc.N("config.Feeding.AnyBirdEats"));
    // Accepts only 1 to 3, default 3.
    HouseCapacity = Bind(
      config,
      "BirdHouse",
      "Capacity",
      3,
      new ConfigDescription(Loc.N("config.BirdHouse.Capacity"), new AcceptableValueRange<int>(1, 3))
    );
    // The file key is Cost, and its default is a comma-separated name:count list.
    HouseRecipe = Bind(config, "BirdHouse", "Cost", "FineWood:10,Iron:3,Feathers:6", Loc.N("config.BirdHouse.Cost"));
    // Bound under SmallCost, with a smaller default than Cost.
    SmallHouseCost = Bind(config, "BirdHouse", "SmallCost", "FineWood:6,Bronze:2,Feathers:3", Loc.N("config.BirdHouse.SmallCost"));
    // 0.1 to 20 days.
    FindDays = Bind(
      config,
      "BirdHouse",
      "FindDays",
      1f,
      new ConfigDescription(Loc.N("config.BirdHouse.FindDays"), new AcceptableValueRange<float>(0.1f, 20f))
    );
    // 0 to 48 hours, default 6.
    FindAfterHours = Bind(
      config,
      "BirdHouse",
      "FindAfterHours",
      6f,
      new ConfigDescription(Loc.N("config.BirdHouse.FindAfterHours"), new AcceptableValueRange<float>(0f, 48f))
    );
    // A share from 0 to 1; the default is 0.08.
    TreasureChance = Bind(
      config,
      "BirdHouse",
      "TreasureChance",
      0.08f,
      new ConfigDescription(Loc.N("config.BirdHouse.TreasureChance"), new AcceptableValueRange<float>(0f, 1f))
    );
    // In the Bond section despite being declared after the bond pairs. Accepts 0 to 1, default
    // 0.3.
    FlyAgainAt = Bind(
      config,
      "Bond",
      "FlyAgainAt",
      0.3f,
      new ConfigDescription(Loc.N("config.Bond.FlyAgainAt"), new AcceptableValueRange<float>(0f, 1f))
    );
    // 0 to 20, default 1.
    SkillGain = Bind(
      config,
      "Bond",
      "SkillGain",
      1f,
      new ConfigDescription(Loc.N("config.Bond.SkillGain"), new AcceptableValueRange<float>(0f, 20f))
    );

    // What a bird may carry.
    CargoFrom = Bind(
      config,
      "Cargo",
      "OneSlotFromBond",
      35,
      new ConfigDescription(Loc.N("config.Cargo.OneSlotFromBond"), new AcceptableValueRange<int>(0, 100))
    );
    // Named with "Skill" where its neighbours use "Bond". The key is the one written to the file.
    CargoTwoSlotsFrom = Bind(
      config,
      "Cargo",
      "TwoSlotsFromSkill",
      75,
      new ConfigDescription(Loc.N("config.Cargo.TwoSlotsFromSkill"), new AcceptableValueRange<int>(0, 100))
    );
    // The upper bound is 101, one above the other two thresholds.
    CargoChestsFrom = Bind(
      config,
      "Cargo",
      "ChestsFromBond",
      95,
      new ConfigDescription(Loc.N("config.Cargo.ChestsFromBond"), new AcceptableValueRange<int>(0, 101))
    );
    // 0.1 to 300, default 5.
    CargoWeightOne = Bind(
      config,
      "Cargo",
      "WeightOneSlot",
      5f,
      new ConfigDescription(Loc.N("config.Cargo.WeightOneSlot"), new AcceptableValueRange<float>(0.1f, 300f))
    );
    // Default 10, twice the one-slot weight.
    CargoWeightTwo = Bind(
      config,
      "Cargo",
      "WeightTwoSlots",
      10f,
      new ConfigDescription(Loc.N("config.Cargo.WeightTwoSlots"), new AcceptableValueRange<float>(0.1f, 300f))
    );
    // 0 to 2, default 0.25.
    CargoSlows = Bind(
      config,
      "Cargo",
      "LoadSlows",
      0.25f,
      new ConfigDescription(Loc.N("config.Cargo.LoadSlows"), new AcceptableValueRange<float>(0f, 2f))
    );
    // 1 to 50, default 5.
    CargoNear = Bind(
      config,
      "Cargo",
      "Near",
      5f,
      new ConfigDescription(Loc.N("config.Cargo.Near"), new AcceptableValueRange<float>(1f, 50f))
    );

    // The buckler.
    GearFrom = Bind(
      config,
      "Gear",
      "WearFromBond",
      50,
      new ConfigDescription(Loc.N("config.Gear.WearFromBond"), new AcceptableValueRange<int>(0, 100))
    );
    // The file key is BucklerRecipe; Bronze:4, TrollHide:2 and Feathers:6 by default.
    GearShieldCost = Bind(config, "Gear", "BucklerRecipe", "Bronze:4,TrollHide:2,Feathers:6", Loc.N("config.Gear.BucklerRecipe"));
    // A single pair, "Iron:2", under the key UpgradeRecipe.
    GearUpgradeCost = Bind(config, "Gear", "UpgradeRecipe", "Iron:2", Loc.N("config.Gear.UpgradeRecipe"));
    // Capped at 0.5, default 0.25.
    GuardCostLessPerLevel = Bind(
      config,
      "Gear",
      "BucklerCatchLessPerLevel",
      0.25f,
      new ConfigDescription(Loc.N("config.Gear.BucklerCatchLessPerLevel"), new AcceptableValueRange<float>(0f, 0.5f))
    );
    // Watch pair from 1 to 100: 20 at bond 0 and 45 at bond 100.
    GuardWatch0 = Bind(
      config,
      "Gear",
      "GuardWatchAtBond0",
      20f,
      new ConfigDescription(Loc.N("config.Gear.GuardWatchAtBond0"), new AcceptableValueRange<float>(1f, 100f))
    );
    // The bond 100 end of the watch pair.
    GuardWatch100 = Bind(
      config,
      "Gear",
      "GuardWatchAtBond100",
      45f,
      new ConfigDescription(Loc.N("config.Gear.GuardWatchAtBond100"), new AcceptableValueRange<float>(1f, 100f))
    );
    // 2 to 20, default 9, two below TalonHeight's default of 11.
    GuardHeight = Bind(
      config,
      "Gear",
      "GuardCircleHeight",
      9f,
      new ConfigDescription(Loc.N("config.Gear.GuardCircleHeight"), new AcceptableValueRange<float>(2f, 20f))
    );
    // 0 to 5, default 1.
    CircleWave = Bind(
      config,
      "Gear",
      "CircleWave",
      1f,
      new ConfigDescription(Loc.N("config.Gear.CircleWave"), new AcceptableValueRange<float>(0f, 5f))
    );
    // 0.5 to 40, default 9.
    GuardReach0 = Bind(
      config,
      "Gear",
      "GuardReachAtBond0",
      9f,
      new ConfigDescription(Loc.N("config.Gear.GuardReachAtBond0"), new AcceptableValueRange<float>(0.5f, 40f))
    );
    // Default 16 at bond 100.
    GuardReach100 = Bind(
      config,
      "Gear",
      "GuardReachAtBond100",
      16f,
      new ConfigDescription(Loc.N("config.Gear.GuardReachAtBond100"), new AcceptableValueRange<float>(0.5f, 40f))
    );
    // Accepts 0 to 600. The default falls from 20 at bond 0 to 6 at bond 100.
    GuardEvery0 = Bind(
      config,
      "Gear",
      "GuardEveryAtBond0",
      20f,
      new ConfigDescription(Loc.N("config.Gear.GuardEveryAtBond0"), new AcceptableValueRange<float>(0f, 600f))
    );
    // The bond 100 end of the interval pair.
    GuardEvery100 = Bind(
      config,
      "Gear",
      "GuardEveryAtBond100",
      6f,
      new ConfigDescription(Loc.N("config.Gear.GuardEveryAtBond100"), new AcceptableValueRange<float>(0f, 600f))
    );
    // Stored as BucklerCatchShareAtBond0; a share from 0 to 1.
    GuardCost0 = Bind(
      config,
      "Gear",
      "BucklerCatchShareAtBond0",
      0.4f,
      new ConfigDescription(Loc.N("config.Gear.BucklerCatchShareAtBond0"), new AcceptableValueRange<float>(0f, 1f))
    );
    // Default 0.2, half the bond 0 share.
    GuardCost100 = Bind(
      config,
      "Gear",
      "BucklerCatchShareAtBond100",
      0.2f,
      new ConfigDescription(Loc.N("config.Gear.BucklerCatchShareAtBond100"), new AcceptableValueRange<float>(0f, 1f))
    );

    // The talons.
    GearTalonCost = Bind(config, "Gear", "TalonsRecipe", "Bronze:4,BoneFragments:6,LeatherScraps:2", Loc.N("config.Gear.TalonsRecipe"));
    // A flat amount from 0 to 500, default 10.
    TalonDamage = Bind(
      config,
      "Gear",
      "TalonDamage",
      10f,
      new ConfigDescription(Loc.N("config.Gear.TalonDamage"), new AcceptableValueRange<float>(0f, 500f))
    );
    // Added per level; 0 to 500, default 6.
    TalonDamagePerLevel = Bind(
      config,
      "Gear",
      "TalonDamagePerLevel",
      6f,
      new ConfigDescription(Loc.N("config.Gear.TalonDamagePerLevel"), new AcceptableValueRange<float>(0f, 500f))
    );
    // 0 to 1, default 0.15.
    TalonStagger0 = Bind(
      config,
      "Gear",
      "TalonStaggerAtBond0",
      0.15f,
      new ConfigDescription(Loc.N("config.Gear.TalonStaggerAtBond0"), new AcceptableValueRange<float>(0f, 1f))
    );
    // Doubles the bond 0 stagger by default.
    TalonStagger100 = Bind(
      config,
      "Gear",
      "TalonStaggerAtBond100",
      0.3f,
      new ConfigDescription(Loc.N("config.Gear.TalonStaggerAtBond100"), new AcceptableValueRange<float>(0f, 1f))
    );
    // 0.5 to 120, default 5.
    TalonEvery0 = Bind(
      config,
      "Gear",
      "TalonEveryAtBond0",
      5f,
      new ConfigDescription(Loc.N("config.Gear.TalonEveryAtBond0"), new AcceptableValueRange<float>(0.5f, 120f))
    );
    // Default 3, shorter than the bond 0 value.
    TalonEvery100 = Bind(
      config,
      "Gear",
      "TalonEveryAtBond100",
      3f,
      new ConfigDescription(Loc.N("config.Gear.TalonEveryAtBond100"), new AcceptableValueRange<float>(0.5f, 120f))
    );
    // Stored as TalonStrikeCostAtBond0, 0 to 1.
    TalonCost0 = Bind(
      config,
      "Gear",
      "TalonStrikeCostAtBond0",
      0.2f,
      new ConfigDescription(Loc.N("config.Gear.TalonStrikeCostAtBond0"), new AcceptableValueRange<float>(0f, 1f))
    );
    // Default 0.12 at bond 100.
    TalonCost100 = Bind(
      config,
      "Gear",
      "TalonStrikeCostAtBond100",
      0.12f,
      new ConfigDescription(Loc.N("config.Gear.TalonStrikeCostAtBond100"), new AcceptableValueRange<float>(0f, 1f))
    );
    // Shares the 2 to 20 range with GuardHeight.
    TalonHeight = Bind(
      config,
      "Gear",
      "TalonCircleHeight",
      11f,
      new ConfigDescription(Loc.N("config.Gear.TalonCircleHeight"), new AcceptableValueRange<float>(2f, 20f))
    );
    // 1 to 60, default 14.
    TalonReach0 = Bind(
      config,
      "Gear",
      "TalonReachAtBond0",
      14f,
      new ConfigDescription(Loc.N("config.Gear.TalonReachAtBond0"), new AcceptableValueRange<float>(1f, 60f))
    );
    // Default 22 at bond 100.
    TalonReach100 = Bind(
      config,
      "Gear",
      "TalonReachAtBond100",
      22f,
      new ConfigDescription(Loc.N("config.Gear.TalonReachAtBond100"), new AcceptableValueRange<float>(1f, 60f))
    );
    // 8 to 70, default 22.
    TalonStoopSpeed = Bind(
      config,
      "Gear",
      "TalonStoopSpeed",
      22f,
      new ConfigDescription(Loc.N("config.Gear.TalonStoopSpeed"), new AcceptableValueRange<float>(8f, 70f))
    );

    // The leaf.
    GearHerbCost = Bind(config, "Gear", "LeafRecipe", "Bronze:2,Thistle:3,Dandelion:4,Honey:2", Loc.N("config.Gear.LeafRecipe"));
    // Bound under LeafPotencyPerLevel, 0 to 2.
    HerbPotencyPerLevel = Bind(
      config,
      "Gear",
      "LeafPotencyPerLevel",
      0.25f,
      new ConfigDescription(Loc.N("config.Gear.LeafPotencyPerLevel"), new AcceptableValueRange<float>(0f, 2f))
    );
    // A comma-separated list of berry prefab names with no acceptable values.
    HerbBerries = Bind(config, "Gear", "LeafBerries", "Raspberry,Blueberries,Cloudberry", Loc.N("config.Gear.LeafBerries"));
    // The leaf keys all begin with "Leaf", while the fields begin with "Herb". Radius runs from 5
    // to 200.
    HerbRadius0 = Bind(
      config,
      "Gear",
      "LeafRadiusAtBond0",
      40f,
      new ConfigDescription(Loc.N("config.Gear.LeafRadiusAtBond0"), new AcceptableValueRange<float>(5f, 200f))
    );
    // Default 100 against 40 at bond 0.
    HerbRadius100 = Bind(
      config,
      "Gear",
      "LeafRadiusAtBond100",
      100f,
      new ConfigDescription(Loc.N("config.Gear.LeafRadiusAtBond100"), new AcceptableValueRange<float>(5f, 200f))
    );
    // 5 to 1800, default 180.
    HerbEvery0 = Bind(
      config,
      "Gear",
      "LeafEveryAtBond0",
      180f,
      new ConfigDescription(Loc.N("config.Gear.LeafEveryAtBond0"), new AcceptableValueRange<float>(5f, 1800f))
    );
    // Default 60, a third of the bond 0 value.
    HerbEvery100 = Bind(
      config,
      "Gear",
      "LeafEveryAtBond100",
      60f,
      new ConfigDescription(Loc.N("config.Gear.LeafEveryAtBond100"), new AcceptableValueRange<float>(5f, 1800f))
    );
    // 1 to 200, default 10.
    HerbStop0 = Bind(
      config,
      "Gear",
      "LeafStopAtBond0",
      10f,
      new ConfigDescription(Loc.N("config.Gear.LeafStopAtBond0"), new AcceptableValueRange<float>(1f, 200f))
    );
    // Default 25.
    HerbStop100 = Bind(
      config,
      "Gear",
      "LeafStopAtBond100",
      25f,
      new ConfigDescription(Loc.N("config.Gear.LeafStopAtBond100"), new AcceptableValueRange<float>(1f, 200f))
    );
    // A share from 0 to 1, default 0.6.
    HerbRested = Bind(
      config,
      "Gear",
      "LeafRested",
      0.6f,
      new ConfigDescription(Loc.N("config.Gear.LeafRested"), new AcceptableValueRange<float>(0f, 1f))
    );
    // 0 to 60, default 2.
    HerbTripCost = Bind(
      config,
      "Gear",
      "LeafTripCost",
      2f,
      new ConfigDescription(Loc.N("config.Gear.LeafTripCost"), new AcceptableValueRange<float>(0f, 60f))
    );
    // Bound under LeafHealBelow; 0.05 to 1, default 0.5.
    HerbBelow = Bind(
      config,
      "Gear",
      "LeafHealBelow",
      0.5f,
      new ConfigDescription(Loc.N("config.Gear.LeafHealBelow"), new AcceptableValueRange<float>(0.05f, 1f))
    );
    // Bound under LeafHealMost; 0.01 to 1, default 0.35.
    HerbMost = Bind(
      config,
      "Gear",
      "LeafHealMost",
      0.35f,
      new ConfigDescription(Loc.N("config.Gear.LeafHealMost"), new AcceptableValueRange<float>(0.01f, 1f))
    );
    // 0.1 to 10, default 1. Its bond 100 pair is bound three calls later.
    HerbPotency0 = Bind(
      config,
      "Gear",
      "LeafPotencyAtBond0",
      1f,
      new ConfigDescription(Loc.N("config.Gear.LeafPotencyAtBond0"), new AcceptableValueRange<float>(0.1f, 10f))
    );
    // 1 to 50 berries, default 2.
    HerbPerHeal0 = Bind(
      config,
      "Gear",
      "LeafBerriesPerHealAtBond0",
      2f,
      new ConfigDescription(Loc.N("config.Gear.LeafBerriesPerHealAtBond0"), new AcceptableValueRange<float>(1f, 50f))
    );
    // Default 5 at bond 100.
    HerbPerHeal100 = Bind(
      config,
      "Gear",
      "LeafBerriesPerHealAtBond100",
      5f,
      new ConfigDescription(Loc.N("config.Gear.LeafBerriesPerHealAtBond100"), new AcceptableValueRange<float>(1f, 50f))
    );
    // The bond 100 partner of HerbPotency0, default 1.5.
    HerbPotency100 = Bind(
      config,
      "Gear",
      "LeafPotencyAtBond100",
      1.5f,
      new ConfigDescription(Loc.N("config.Gear.LeafPotencyAtBond100"), new AcceptableValueRange<float>(0.1f, 10f))
    );
    // 0 to 900, default 90.
    HerbWait0 = Bind(
      config,
      "Gear",
      "LeafHealWaitAtBond0",
      90f,
      new ConfigDescription(Loc.N("config.Gear.LeafHealWaitAtBond0"), new AcceptableValueRange<float>(0f, 900f))
    );
    // Default 40.
    HerbWait100 = Bind(
      config,
      "Gear",
      "LeafHealWaitAtBond100",
      40f,
      new ConfigDescription(Loc.N("config.Gear.LeafHealWaitAtBond100"), new AcceptableValueRange<float>(0f, 900f))
    );
    // Bound under LeafHealOver; 0 to 30, default 3.
    HerbOver = Bind(
      config,
      "Gear",
      "LeafHealOver",
      3f,
      new ConfigDescription(Loc.N("config.Gear.LeafHealOver"), new AcceptableValueRange<float>(0f, 30f))
    );
    // The file key is LeafHealShare; a share from 0 to 1.
    HerbHealCost = Bind(
      config,
      "Gear",
      "LeafHealShare",
      0.4f,
      new ConfigDescription(Loc.N("config.Gear.LeafHealShare"), new AcceptableValueRange<float>(0f, 1f))
    );

    // In the Flight section, so it is synced; accepted from 0.2 to 4.
    HeightCeilingScale = Bind(
      config,
      "Flight",
      "HeightCeilingScale",
      1f,
      new ConfigDescription(Loc.N("config.Flight.HeightCeilingScale"), new AcceptableValueRange<float>(0.2f, 4f))
    );
    // Local and shown last but one in the controls category, with order 20.
    CameraMotion = Bind(
      config,
      "Controls",
      "CameraMotion",
      0.6f,
      new ConfigDescription(
        Loc.N("setting.Controls.CameraMotion.description"),
        new AcceptableValueRange<float>(0f, 1f)
      )
    );
    // On by default; order 10 puts it last in the controls category.
    EyesFollowBird = Bind(
      config,
      "Controls",
      "EyesFollowBird",
      true,
      Loc.N("setting.Controls.EyesFollowBird.description")
    );
    // Off by default, synced and hidden.
    GroundAssist = Bind(config, "Flight", "GroundAssist", false, Loc.N("config.Flight.GroundAssist"));
    // Bound last, so it is the final entry added to Synced.
    WindEffect = Bind(
      config,
      "Flight",
      "WindEffect",
      1f,
      new ConfigDescription(Loc.N("config.Flight.WindEffect"), new AcceptableValueRange<float>(0f, 2f))
    );
  }

  // The settings a configuration manager shows, with their category, name and order.
  private static readonly Dictionary<string, (string section, string name, int order)> s_shown =
    new()
    {
      ["Flight.Enabled"] = (Loc.N("setting.category.1_server"), Loc.N("setting.Flight.Enabled.name"), 60),
      ["Bird.BlueLights"] = (Loc.N("setting.category.1_server"), Loc.N("setting.Bird.BlueLights.name"), 50),
      ["Bird.ShoulderMark"] = (
        Loc.N("setting.category.1_server"),
        Loc.N("setting.Bird.ShoulderMark.name"),
        40
      ),
      ["Gear.Enabled"] = (Loc.N("setting.category.1_server"), Loc.N("setting.Gear.Enabled.name"), 30),
      ["Cargo.Enabled"] = (Loc.N("setting.category.1_server"), Loc.N("setting.Cargo.Enabled.name"), 20),
      ["Cargo.OpenChests"] = (Loc.N("setting.category.1_server"), Loc.N("setting.Cargo.OpenChests.name"), 10),
      ["Controls.FlyKey"] = (Loc.N("setting.category.2_controls"), Loc.N("setting.Controls.FlyKey.name"), 90),
      ["Controls.LeaveKey"] = (Loc.N("setting.category.2_controls"), Loc.N("setting.Controls.LeaveKey.name"), 80),
      ["Controls.StayKey"] = (Loc.N("setting.category.2_controls"), Loc.N("setting.Controls.StayKey.name"), 70),
      ["Controls.PingKey"] = (Loc.N("setting.category.2_controls"), Loc.N("setting.Controls.PingKey.name"), 60),
      ["Controls.MouseSensitivity"] = (
        Loc.N("setting.category.2_controls"),
        Loc.N("setting.Controls.MouseSensitivity.name"),
        50
      ),
      ["Controls.PitchSensitivity"] = (
        Loc.N("setting.category.2_controls"),
        Loc.N("setting.Controls.PitchSensitivity.name"),
        40
      ),
      ["Controls.InvertMouseY"] = (
        Loc.N("setting.category.2_controls"),
        Loc.N("setting.Controls.InvertMouseY.name"),
        30
      ),
      ["Controls.CameraMotion"] = (
        Loc.N("setting.category.2_controls"),
        Loc.N("setting.Controls.CameraMotion.name"),
        20
      ),
      ["Controls.EyesFollowBird"] = (
        Loc.N("setting.category.2_controls"),
        Loc.N("setting.Controls.EyesFollowBird.name"),
        10
      ),
      ["Bird.MapMarker"] = (Loc.N("setting.category.3_display"), Loc.N("setting.Bird.MapMarker.name"), 30),
      ["Bird.Speedometer"] = (Loc.N("setting.category.3_display"), Loc.N("setting.Bird.Speedometer.name"), 28),
      ["Bird.SpeedUnit"] = (Loc.N("setting.category.3_display"), Loc.N("setting.Bird.SpeedUnit.name"), 26),
      ["Bird.ReachOnLargeMap"] = (
        Loc.N("setting.category.3_display"),
        Loc.N("setting.Bird.ReachOnLargeMap.name"),
        20
      ),
      ["Bird.MoveSounds"] = (Loc.N("setting.category.3_display"), Loc.N("setting.Bird.MoveSounds.name"), 10),
    };

  // The entries shared between peers, in the order they were bound.
  public static readonly List<ConfigEntryBase> Synced = [];

  // Each shown entry's attributes with the untranslated category, name and description.
  private static readonly List<(ConfigurationManagerAttributes, string, string, string)> s_window = [];

  /// <summary>
  /// Wraps plain text in a ConfigDescription with no acceptable values, then uses the main
  /// overload.
  /// </summary>
  private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description)
  {
    return Bind(config, section, key, value, new ConfigDescription(description));
  }

  /// <summary>
  /// Binds one entry and records it for display and syncing. The same T is used for the default
  /// value and the returned entry.
  /// </summary>
  private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, ConfigDescription description)
  {
    // Hidden unless s_shown lists this setting.
    ConfigurationManagerAttributes attributes = new() { Browsable = false };
    // The lookup key joins section and key with a dot. For example, section "Controls" with key
    // "FlyKey" gives "Controls.FlyKey".
    if (s_shown.TryGetValue($"{section}.{key}", out var shown))
    {
      // A new attributes object is built, so only shown entries reach s_window.
      attributes = new ConfigurationManagerAttributes
      {
        Browsable = true,
        Category = shown.section,
        DispName = shown.name,
        Order = shown.order,
      };
      // The texts are kept untranslated because Translate overwrites the attributes with localized
      // text and needs the originals each time.
      s_window.Add((attributes, shown.section, shown.name, description.Description));
    }

    // The file itself is written in English.
    ConfigEntry<T> entry = config.Bind(
      section,
      key,
      value,
      new ConfigDescription(Loc.En(description.Description), description.AcceptableValues, attributes)
    );
    // Contains keeps an entry from being listed twice if the same section and key is bound again.
    if (!Local(section, key) && !Synced.Contains(entry))
      Synced.Add(entry);
    // Runs after every bind, so the shown entries bound so far always carry the current language.
    // Each call walks the whole of s_window.
    Translate();
    return entry;
  }

  // Settings that stay each player's own and are not synced.
  private static bool Local(string section, string key) =>
    section is "Controls" or "Debug" or "Panel" || (section == "Bird" && key is "MapMarker" or "ReachOnLargeMap" or "MoveSounds" or "Speedometer" or "SpeedUnit");

  // Puts the shown settings' category, name and description in the current language.
  public static void Translate()
  {
    // Only entries listed in s_shown are in s_window, so hidden settings are never touched here.
    foreach (var (attributes, category, name, description) in s_window)
    {
      // Reads the stored untranslated text, so calling Translate again after a language change
      // gives the new language, not a translation of a translation.
      attributes.Category = Loc.L(category);
      attributes.DispName = Loc.L(name);
      // Replaces the English description set at bind time with the current-language one for
      // display only; the file keeps English.
      attributes.Description = Loc.L(description);
    }
  }
}
