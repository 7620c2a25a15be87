/*
 * Each test builds a command script, plays it through Play.Run in a root made fresh by
 * Play.FreshRoot with a starter bird, and checks the printed text, mostly per screen split on "===
 * screen". Start raises Bird Bond to 60 and double-taps B to put the bird on the shoulder. ToForge
 * then picks up whatever was spawned and opens a forge, so item spawns must come between the two.
 * Buckler chains Start, the buckler's materials, ToForge and the craft, then appends the test's
 * own commands.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // The bird's gear as a player meets it in the example: made at the forge, worn, upgraded, and at work in fights.
    public class GearTests
    {
        // A starter bird at Bird Bond 60, called to the shoulder so it is near when gear is put on.
        const string Start = "wait 3\n/raiseskill birdbond 60\npress B\npress B\nwait 3\n";

        // Picks up what was spawned before the player, puts a forge there and opens it.
        const string ToForge = "wait 1\nhold Forward 0.6\nwait 1\n/spawn forge\nwait 1\nlook forge\npress Use\n";

        /// <summary>
        /// A new root per call keeps one test's world and inventory out of the next.
        /// </summary>
        static string Run(string commands) => Play.Run(commands, Play.FreshRoot("[Bird]\nStarterBird = true\n"));

        /// <summary>
        /// The Iron 4 is not part of the buckler's cost; it is left over for the upgrade. The
        /// crafted buckler lands at Element 4,0, one slot past the four picked-up stacks, which the
        /// callers' clicks rely on.
        /// </summary>
        static string Buckler(string after) => Run(Start + "/spawn Bronze 4\n/spawn TrollHide 2\n/spawn Feathers 6\n/spawn Iron 4\n" + ToForge
            + "click Bird buckler\nclick CraftButton\n" + after);

        // The last screen printed.
        static string LastScreen(string output) => output.Substring(output.LastIndexOf("=== screen"));

        [Fact]
        public void CraftsTheThreePiecesAtTheForgeWithTheirCostsAndLevels()
        {
            // Bronze 10 is exactly the three costs together: 4 for the talons, 4 for the buckler
            // and 2 for the leaf, so no Bronze is left afterwards.
            string output = Run(Start + "/spawn Bronze 10\n/spawn TrollHide 2\n/spawn Feathers 6\n/spawn BoneFragments 6\n/spawn LeatherScraps 2\n"
                + "/spawn Thistle 3\n/spawn Dandelion 4\n/spawn Honey 2\n" + ToForge
                + "click Bird talons\nshow\nclick CraftButton\nclick Bird leaf\nclick CraftButton\nclick Bird buckler\nclick CraftButton\nshow\n");

            // The first screen is shown with the talons selected but not yet crafted.
            string talons = output.Substring(output.IndexOf("=== screen"));
            Assert.Contains("RecipeDescription: Bird talons", talons);
            // Pierce rises by 6 per quality: 10, 16, 22.
            Assert.Contains("Quality 1: 10 Pierce | Quality 2: 16 Pierce | Quality 3: 22 Pierce | Bronze 4 | Bone Fragments 6 | Leather Scraps 2", talons);
            string made = LastScreen(output);
            // The last recipe selected is the buckler, so its description is the one on the final
            // screen.
            Assert.Contains("Quality 2: catches cost 25% less | Quality 3: catches cost 50% less | Bronze 4 | Troll Hide 2 | Feathers 6", made);
            foreach (string piece in new[] { "Bird talons", "Bird leaf", "Bird buckler" })
                Assert.Matches("inventory: " + piece + " x1 at", made);
            // Every Bronze and Honey spawned is spent, so neither stack remains.
            Assert.DoesNotContain("inventory: Bronze", made);
            Assert.DoesNotContain("inventory: Honey", made);
        }

        [Fact]
        public void WearsThePieceInTheGearSlotAndRightClickTakesItBack()
        {
            // The left click on 4,0 lifts the buckler, and the click on the gear grid drops it
            // into the slot.
            string output = Buckler("click Element 4,0\nclick gear/grid/Root/Element 0,0\nshow\nrightclick gear/grid/Root/Element 0,0\nshow\n");

            // Regex.Split puts the text before the first screen at index 0, so Length - 2 and
            // Length - 1 are the last two screens.
            string[] screens = Regex.Split(output, "=== screen");
            Assert.DoesNotContain("inventory: Bird buckler", screens[screens.Length - 2]);
            // Iron is still x4, so wearing the piece costs nothing.
            Assert.Contains("inventory: Iron x4", screens[screens.Length - 2]);
            Assert.Contains("inventory: Bird buckler x1", screens[screens.Length - 1]);
        }

        [Fact]
        public void BelowTheBondTheGearSlotRefusesThePiece()
        {
            // Only Bond 40 here, and no Iron, so the buckler lands at 3,0; the right click tries
            // to wear it.
            string output = Run("wait 3\n/raiseskill birdbond 40\npress B\npress B\nwait 3\n/spawn Bronze 4\n/spawn TrollHide 2\n/spawn Feathers 6\n" + ToForge
                + "click Bird buckler\nclick CraftButton\nrightclick Element 3,0\nshow\n");

            // Refused, the buckler stays in the bag and the gear asks for Bond 50.
            Assert.Contains("inventory: Bird buckler x1 at 3,0", LastScreen(output));
            Assert.Contains("Bird Bond 50", LastScreen(output));
        }

        [Fact]
        public void UpgradesTheWornPieceAtTheForge()
        {
            // The right click on 4,0 wears the buckler, so the upgrade tab works on the worn
            // piece.
            string output = Buckler("rightclick Element 4,0\nclick TabUpgrade\nshow\nclick Bird buckler\nclick CraftButton\nshow\n");

            string[] screens = Regex.Split(output, "=== screen");
            Assert.Contains("name: Bird buckler +2 (worn by Hrafn)", screens[screens.Length - 2]);
            Assert.Contains("gear: the worn", output);
            Assert.Contains("upgraded to level 2", output);
            string after = screens[screens.Length - 1];
            Assert.Contains("name: Bird buckler +3 (worn by Hrafn)", after);
            // The upgrade used 2 of the 4 Iron.
            Assert.Contains("inventory: Iron x2", after);
        }

        [Fact]
        public void TheBucklerCatchesAnArrowShotAtThePlayer()
        {
            // Rested a little, the player faces an archer and backs away from it.
            string output = Buckler("rightclick Element 4,0\npress Esc\nwait 10\n/spawn Skeleton\nhold Backward 3\nwait 6\n");

            // The dive must be logged before the catch; both must be present.
            int dive = output.IndexOf("guard: Hrafn dives");
            int caught = output.IndexOf("guard: Hrafn catches a shot (6 damage)");
            Assert.True(dive >= 0 && caught > dive, output);
            // Between dive and catch, the arrow hit neither the player nor the player's health.
            Assert.DoesNotContain("guard: a shot hit the player", output.Substring(dive, caught - dive));
            Assert.DoesNotContain("-6 health", output.Substring(dive, caught - dive));
            // The catch starts a rest: the next arrows are not caught.
            Assert.Contains("no dive for it", output.Substring(caught));
        }

        [Fact]
        public void TheTalonsStrikeTheFoeThePlayerHits()
        {
            // Without Iron, the talons land at 3,0. After a 15-second rest, the player turns away,
            // spawns a Draugr and hits it.
            string output = Run(Start + "/spawn Bronze 4\n/spawn BoneFragments 6\n/spawn LeatherScraps 2\n" + ToForge
                + "click Bird talons\nclick CraftButton\nrightclick Element 3,0\npress Esc\nwait 15\nlook 0 1 -10\n/spawn Draugr\nwait 0.3\nlook Draugr\npress Attack\nwait 8\n");

            Assert.Contains("talon: Hrafn joins the fight against a $enemy_draugr", output);
            // 10.0 to 12.9 pierce, close to the 10 Pierce that quality 1 lists.
            Assert.Matches(@"talon: Hrafn strikes the \$enemy_draugr: 1[0-2]\.\d pierce, 24 % of its stagger bar", output);
        }

        [Fact]
        public void SpentTalonsSaySoAndSitOutTheFight()
        {
            // A wolf hunts the player and outlasts the bird's strength.
            string output = Run(Start + "/spawn Bronze 4\n/spawn BoneFragments 6\n/spawn LeatherScraps 2\n" + ToForge
                + "click Bird talons\nclick CraftButton\nrightclick Element 3,0\npress Esc\nwait 15\nlook 0 1 -10\n/spawn Wolf\nwait 20\n");

            // The check is above 0, not 0 or more, because the text must also contain at least one
            // strike before the message.
            int spent = output.IndexOf("[message] Hrafn is spent and keeps out of fights until it has rested.");
            Assert.True(spent > 0, output);
            Assert.Contains("talon: Hrafn strikes the $enemy_wolf", output.Substring(0, spent));
            // After the message, the bird makes no further attacks.
            Assert.DoesNotContain("talon: Hrafn stoops", output.Substring(spent));
        }

        [Fact]
        public void TheLeafForagesBerriesAndHealsThePlayerInAFight()
        {
            // Away from the world's creatures, so there is no fight while it forages.
            string output = Run(Start + "look -40 1 -20\nhold Forward 11\n/spawn Bronze 2\n/spawn Thistle 3\n/spawn Dandelion 4\n/spawn Honey 2\n" + ToForge
                + "click Bird leaf\nclick CraftButton\nrightclick Element 4,0\npress Esc\nwait 75\nmouse 180 0\n/spawn RaspberryBush\nwait 30\npress Tab\nshow\npress Tab\n"
                + "/spawn Draugr\nwait 3.5\ndown Run\nhold Backward 3\nup Run\nshow\n");

            // screens[^2] is the bag opened after 30 seconds by the bush; the cargo slot holds 3
            // berries of 50.
            string[] screens = Regex.Split(output, "=== screen");
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 3/50", screens[screens.Length - 2]);
            // Below half after two blows or more, the player ends with more health than the blows left.
            int blows = Regex.Matches(output, @"\[message\] -8 health").Count;
            Match health = Regex.Match(screens[screens.Length - 1], @"health (\d+)/25");
            // Worked case: with 2 blows of 8, blows alone would leave 25 - 16 = 9, so health above
            // 9 shows that the leaf healed.
            Assert.True(blows >= 2 && health.Success && int.Parse(health.Groups[1].Value) > 25 - 8 * blows, output);
        }

        [Fact]
        public void TheWornPieceIsDrawnOnTheBird()
        {
            // Three screens follow: before wearing, while worn, and after it is taken back off.
            string output = Buckler("press Esc\nlook Crow\nshow\npress Tab\nrightclick Element 4,0\npress Tab\nwait 1\nshow\n"
                + "press Tab\nrightclick gear/grid/Root/Element 0,0\npress Tab\nwait 1\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.Contains("in view: Crow at", screens[^3]);
            Assert.DoesNotContain("Birdheim_Worn", screens[^3]);
            // Worn, the bird carries a cord and the buckler model.
            Assert.Contains("on Crow: Birdheim_Worn_cord (gear), Birdheim_Worn_buckler (gear)", screens[^2]);
            Assert.DoesNotContain("Birdheim_Worn", screens[^1]);
        }

        [Fact]
        public void ASparrowsGearKeepsItsLookWhenTheBirdComesBackIntoView()
        {
            // A sparrow wearing the buckler is left staying; the player runs far off (it is unloaded) and back.
            string output = Play.Run("wait 3\n/raiseskill birdbond 60\npress B\npress B\nwait 3\n/spawn Bronze 4\n/spawn TrollHide 2\n/spawn Feathers 6\n/spawn Iron 4\n"
                + ToForge + "click Bird buckler\nclick CraftButton\nrightclick Element 4,0\npress Esc\nwait 30\npress B\nwait 3\ndown Shift\npress B\nup Shift\nwait 1\nshow\n"
                + "look 0 0 -900\ndown Run\nhold Forward 60\nshow\nlook 0 0 900\nhold Forward 59\nup Run\nwait 2\nlook Birdheim_Sparrow\nshow\n",
                Play.FreshRoot("[Bird]\nStarterBird = true\nPrefab = Birdheim_Sparrow\n[Wild]\nSparrowsPerArea = 0\n"));
            // screens[^3] shows the staying sparrow in its gear, screens[^2] is far off, and
            // screens[^1] is after the run back.
            string[] screens = Play.Screens(output);
            Assert.Contains("on Birdheim_Sparrow: Birdheim_Worn_cord (gear), Birdheim_Worn_buckler (gear)", screens[^3]);
            // 60 seconds of running puts the sparrow out of view, so it must be loaded again on
            // return.
            Assert.DoesNotContain("in view: Birdheim_Sparrow", screens[^2]);
            Assert.Contains("on Birdheim_Sparrow: Birdheim_Worn_cord (gear), Birdheim_Worn_buckler (gear)", screens[^1]);
        }
    }
}
