/*
 * Runs the example with the starter bird and checks the bird panel through its printed screens.
 * The panel opens, folds to a tab that can be dragged, and writes its fold state and tab place
 * back to the settings file. Food from the bag is eaten or refused. Raising or resetting Bird Bond
 * shows milestone messages and locks or unlocks slots. A flight spent to its end leaves the bird
 * tired, then resting, with its light dimmed. The local Screens cuts each screen at its first line
 * starting with "[", so messages logged that way are checked against the whole output instead.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // The bird panel, feeding, the Bird Bond skill and the bird's rest, played in the example.
    public class PanelTests
    {
        /// <summary>
        /// The slot lock lines hang below this prefix, under cargo or gear.
        /// </summary>
        const string Panel = "root/Birdheim_Bird/Birdheim_Panel/";

        /// <summary>
        /// Settings passed in are appended after the [Bird] section, so each opens its own section,
        /// such as [Feeding].
        /// </summary>
        static string Root(string settings = "") => Play.FreshRoot("[Bird]\nStarterBird = true\n" + settings);

        /// <summary>
        /// Read after a run, to see what the example wrote back to the settings file.
        /// </summary>
        static string Config(string root) => File.ReadAllText(Play.SettingsFile(root));

        // Puts one item from the console into the bag: it lands in front of the player, who picks it up.
        static string PickUp(string prefab) => $"/spawn {prefab} 1\nwait 1\nlook {prefab}\nwait 0.1\npress Use\n";

        // Flies the bird straight on until its strength runs out.
        const string FlyOut = "press B\nwait 1\nhold W 14\nwait 0.2\n";

        // What each `show` printed, in order (the log lines and messages that follow it left out).
        static string[] Screens(string output) => output.Split("=== screen at ")[1..]
            .Select(screen => string.Join("\n", screen.Split('\n').TakeWhile(line => !line.StartsWith("[")))).ToArray();

        /// <summary>
        /// Four shows: the panel open, folded, still folded after the drag, and unfolded by the
        /// click.
        /// </summary>
        [Fact]
        public void PanelShowsTheBirdFoldsToATabAndTheTabMoves()
        {
            string root = Root();
            string[] screens = Screens(Play.Run("wait 2\npress Tab\nwait 0.1\nshow\n"
                + "click minimize\nwait 0.1\nshow\n"
                + "drag Birdheim_PanelTab -300 -200\nwait 0.1\nshow\n"
                + "click Birdheim_PanelTab\nwait 0.1\nshow\n", root));

            Assert.Equal(4, screens.Length);
            string open = screens[0];
            Assert.Contains(Panel + "TitlePanel/charactername: Hrafn", open);
            Assert.Contains(Panel + "species: Crow", open);
            Assert.Contains(Panel + "level: 0 / 100", open);
            // Checks only that some state word is shown.
            Assert.Matches(Regex.Escape(Panel) + @"state: \w+", open);
            Assert.Contains(Panel + "hint: B fly   hold B: call   B twice: shoulder", open);
            // Cargo and gear slots are there, locked until the bond is high enough.
            Assert.Contains(Panel + "cargo/grid/Root/locked0/level: 35", open);
            Assert.Contains(Panel + "cargo/grid/Root/locked1/level: 75", open);
            Assert.Contains(Panel + "gear/grid/Root/locked0/level: 50", open);

            // Folded to the tab; dragging the tab moves it and does not unfold it; a click does.
            Assert.DoesNotContain(Panel, screens[1]);
            Assert.DoesNotContain(Panel, screens[2]);
            Assert.Contains(Panel + "TitlePanel/charactername: Hrafn", screens[3]);

            // The panel ends unfolded, so the saved fold state must be false.
            string config = Config(root);
            Assert.Contains("Minimized = false", config);
            // Both tab coordinates are written as 0 followed by four decimals, so each is below 1.
            Assert.Matches(@"\nTabPlace = 0\.\d{4},0\.\d{4}\s", config);
        }

        /// <summary>
        /// Slot 0,0 holds the Wood, which is refused. The seeds at 1,0 are put down, eaten during
        /// the 12 s wait, and leave the bird not hungry for the fourth try.
        /// </summary>
        [Fact]
        public void FoodPutDownIsEatenRaisesTheBondAndOtherFeedsAreRefused()
        {
            string output = Play.Run("wait 2\n" + PickUp("Wood") + PickUp("CarrotSeeds") + "press Tab\n"
                + "click Element 0,0\nclick feed\nwait 0.1\nshow\nclick Element 0,0\n"
                + "click Element 1,0\nclick feed\nwait 0.1\nshow\n"
                + "wait 12\nshow\n"
                + "click Element 0,0\nclick feed\nwait 0.1\nshow\n", Root("[Feeding]\nMealLevelsAtSkill0 = 2\n"));

            // The eating message is logged after a screen and cut away by the local Screens, so it
            // is looked for in the whole output.
            string[] screens = Screens(output);
            Assert.Equal(4, screens.Length);
            Assert.Contains("message (TopLeft): Hrafn does not eat that.", screens[0]);
            Assert.Contains("message (TopLeft): You put down Carrot Seeds for Hrafn.", screens[1]);
            // The feed timer shows while the food lies on the ground, and is gone once it is
            // eaten.
            Assert.Contains(Panel + "feed/time: ...", screens[1]);
            Assert.Contains(Panel + "level: 1 / 100", screens[2]);
            Assert.Contains("inventory: Wood x1", screens[2]);
            Assert.DoesNotContain("inventory: Carrot Seeds", screens[2]);
            Assert.DoesNotContain(Panel + "feed/time", screens[2]);
            Assert.Contains("message (TopLeft): Hrafn is not hungry yet.", screens[3]);
            Assert.Contains("[message] Hrafn eats the Carrot Seeds.", output);
        }

        /// <summary>
        /// After flying out, B twice sets the tired bird on the shoulder. A meal there is eaten
        /// from the hand, never put down, and within 5.2 s the resting status is gone.
        /// </summary>
        [Fact]
        public void AMealFromTheHandOnTheShoulderRestoresStrength()
        {
            string output = Play.Run("wait 2\n" + PickUp("CarrotSeeds") + FlyOut
                + "press B\npress B\nwait 9\npress Tab\nshow\n"
                + "click Element 0,0\nclick feed\nwait 5.2\nshow\n", Root("[Feeding]\nMealLevelsAtSkill0 = 0\n"));

            string[] screens = Screens(output);
            Assert.Equal(2, screens.Length);
            Assert.Contains(Panel + "state: On your shoulder", screens[0]);
            Assert.Contains("status: Hrafn is resting", screens[0]);
            Assert.Contains("message (TopLeft): Hrafn eats the Carrot Seeds.", screens[1]);
            Assert.DoesNotContain("You put down", output);
            Assert.DoesNotContain("status: Hrafn", screens[1]);
        }

        /// <summary>
        /// The first raise to 40 passes only the cargo milestone at 35. The second passes 50 and 75
        /// in one step, each with its own message. The reset to 0 brings every lock back.
        /// </summary>
        [Fact]
        public void BirdBondMilestonesSkillsDialogAndConsoleCheats()
        {
            string output = Play.Run("wait 1\n/raiseskill birdbond 40\npress Tab\nclick SkillsButton\nwait 0.1\nshow\n"
                + "/raiseskill birdbond 40\n/resetskill birdbond\n/raiseskill swords 3\nwait 0.2\nshow\n", Root());

            string[] screens = Screens(output);
            Assert.Equal(2, screens.Length);
            string raised = screens[0];
            Assert.Contains("message (Center): Hrafn can carry things now.", raised);
            Assert.DoesNotContain("can wear gear", raised);
            Assert.Contains("root/Skills/List/SkillElement(Clone)/name: Bird Bond", raised);
            Assert.Contains("root/Skills/List/SkillElement(Clone)/level: 40", raised);
            Assert.Contains(Panel + "level: 40 / 100", raised);
            // At bond 40 one cargo slot is free, holding nothing against a limit of 5.
            Assert.Contains(Panel + "cargo/weight: 0/5", raised);
            Assert.DoesNotContain(Panel + "cargo/grid/Root/locked0", raised);

            // Past two milestones at once, then back to none: the locks come back.
            string reset = screens[1];
            Assert.Contains("message (Center): Hrafn can wear gear now.", reset);
            Assert.Contains("message (Center): Hrafn can carry two things now.", reset);
            Assert.Contains(Panel + "level: 0 / 100", reset);
            Assert.Contains(Panel + "cargo/grid/Root/locked0/level: 35", reset);
            Assert.Contains(Panel + "gear/grid/Root/locked0/level: 50", reset);
            // Another skill still goes to the game's own cheat.
            Assert.Contains("message (TopLeft): Skill increased Swords: 3", reset);
            // The panel must log no failure while the skill drops back below its milestones.
            Assert.DoesNotContain("BirdPanel failed", output);
        }

        /// <summary>
        /// The four shows come before the flight, just after it ends, 8 s into the rest, and 25 s
        /// later once the rest is over.
        /// </summary>
        [Fact]
        public void RestShowsAfterAFlightAndTheGlowFollowsStrength()
        {
            string output = Play.Run("wait 2\nshow\n" + FlyOut + "wait 0.3\nshow\nwait 8\nshow\nwait 25\nshow\n", Root());

            string[] screens = Screens(output);
            Assert.Equal(4, screens.Length);
            Assert.DoesNotContain("status: Hrafn", screens[0]);
            Assert.Contains("[message] Hrafn is out of strength: the flight ends.", output);
            Assert.Matches(@"status: Hrafn is tired \(\d+s left\)", screens[1]);
            Assert.Matches(@"status: Hrafn is resting \(\d+s left\)", screens[2]);
            Assert.DoesNotContain("status: Hrafn", screens[3]);

            // The glow follows the strength: full; dim once a higher bond leaves it far from its new most; full again.
            string[] glow = Screens(Play.Run("wait 3\nshow\n/raiseskill birdbond 40\nwait 3\nshow\n/resetskill birdbond\nwait 4\nshow\n", Root()));
            Assert.Equal(3, glow.Length);
            Assert.Contains("light: Crow Birdheim_Light 1.40", glow[0]);
            Assert.Contains("status: Hrafn is tired", glow[1]);
            // The light value is read to two decimals; a value between 0.1 and 0.5 means dimmed
            // but not out.
            float dim = float.Parse(Regex.Match(glow[1], @"light: Crow Birdheim_Light (\d\.\d\d)").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(dim, 0.1f, 0.5f);
            Assert.Contains("light: Crow Birdheim_Light 1.40", glow[2]);
        }
    }
}
