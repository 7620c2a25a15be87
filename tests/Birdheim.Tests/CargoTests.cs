/*
 * Plays the bird's pack through scripted input and checks the text of the screens the script
 * shows. Each test builds one command script from Start, which raises the birdbond skill, picks
 * items up and calls the bird, and from helpers that drag a stack into the pack or fly the bird
 * off and use what it faces. The asserts then look at slot amounts, pack weight, bag contents and
 * messages. Output split at "=== screen" keeps the text before the first screen at index 0, so
 * shows[^1] is the last screen and shows[^2] the one before it.
 */
using System;
using System.IO;
using Xunit;

namespace Birdheim.Tests
{
    // The bird's pack (issue 10), played in the example as a player would.
    public class CargoTests
    {
        /// <summary>
        /// Prefix of a pack slot's element; slot x is this plus "x,0", as IntoPack and the asserts
        /// build it.
        /// </summary>
        const string Pack = "cargo/grid/Root/Element ";
        /// <summary>
        /// The player's first bag slot, where the picked-up stack lies and from which IntoPack
        /// drags.
        /// </summary>
        const string Bag = "PlayerGrid/Root/Element 0,0";

        /// <summary>
        /// Every call starts from a new root from Play.FreshRoot with the starter bird switched on,
        /// so two runs in one test begin alike.
        /// </summary>
        static string Run(string commands) => Play.Run(commands, Play.FreshRoot("[Bird]\nStarterBird = true\n"));

        // Skill raised, `n` of a prefab picked up, the bird called to the shoulder (and rested when `rest`).
        static string Start(int skill, string prefab, int n, bool rest = false)
        {
            string s = $"wait 3\n/raiseskill birdbond {skill}\n/spawn {prefab} {n}\nwait 2\n";
            // Each of the n items is looked at and taken with E in turn; for n = 8 that is eight
            // look/press pairs.
            for (int i = 0; i < n; i++) s += $"look {prefab}\npress E\n";
            // The final wait is 30 s when rest is set and 5 s otherwise; the tests that later fly
            // the bird from the shoulder ask for the longer one.
            return s + "press B\nwait 0.3\npress B\n" + (rest ? "wait 30\n" : "wait 5\n");
        }

        // With the inventory open: the bag's first stack dragged into a pack slot.
        static string IntoPack(int slot) => $"click {Bag}\nclick {Pack}{slot},0\n";

        [Fact]
        public void DragInIsCappedByWeightAndCtrlClickTakesItOut()
        {
            // Opens the inventory, drags the bag stack into slot 0 and shows, then Ctrl-clicks
            // that slot and shows again.
            string output = Run(Start(80, "Wood", 8) + "press Tab\n" + IntoPack(0) + "show\n"
                + $"down Ctrl\nclick {Pack}0,0\nup Ctrl\nshow\n");
            // The screen after the drag is shows[^2] and the one after the Ctrl-click is
            // shows[^1].
            string[] shows = output.Split("=== screen");
            // 8 wood of 2 kg: 5 fit under the 10 kg of two slots, 3 stay in the bag.
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 5/50", shows[^2]);
            Assert.Contains("cargo/weight: 10/10", shows[^2]);
            Assert.Contains("inventory: Wood x3", shows[^2]);
            // After the Ctrl-click all 8 are back in the bag: the 3 left there plus the 5 taken
            // out of the pack.
            Assert.Contains("inventory: Wood x8", shows[^1]);
            Assert.Contains("cargo/weight: 0/10", shows[^1]);
        }

        /// <summary>
        /// With one wood, slot 0 at skill 20 is refused with "Not yet" and slot 1 at skill 40 with
        /// "Locked".
        /// </summary>
        [Theory]
        [InlineData(20, 0, "Not yet")]
        [InlineData(40, 1, "Locked")]
        public void SlotsOpenBySkill(int skill, int slot, string refused)
        {
            string output = Run(Start(skill, "Wood", 1) + "press Tab\n" + IntoPack(slot) + "show\n");
            Assert.Contains("message (TopLeft): " + refused, output);
            // A refused drag leaves the single wood in the bag.
            Assert.Contains("inventory: Wood x1", output);
        }

        [Fact]
        public void RightClickAndDropOutsidePutItDownAtTheBird()
        {
            // Right-clicking the filled slot drops both wood at the bird, and wood is then in view
            // on the last screen.
            string output = Run(Start(80, "Wood", 2) + "press Tab\n" + IntoPack(0)
                + $"rightclick {Pack}0,0\nwait 1\nshow\n");
            Assert.Contains("cargo: Hrafn drops $item_wood x2", output);
            Assert.Contains("in view: Wood", output.Split("=== screen")[^1]);

            // Second run: the slot is picked up with a click and left mouse is pressed away from
            // the grid, which drops the one wood and leaves the weight at 0.
            output = Run(Start(80, "Wood", 1) + "press Tab\n" + IntoPack(0)
                + $"click {Pack}0,0\npress lmb\nwait 1\nshow\n");
            Assert.Contains("cargo: Hrafn drops $item_wood x1", output);
            Assert.Contains("cargo/weight: 0/10", output.Split("=== screen")[^1]);
        }

        [Fact]
        public void MovesNeedTheBirdNear()
        {
            // The bird is packed while resting, sent off with B, set to stay with Shift+B, and the
            // player walks 5 s the other way before Ctrl-clicking the slot.
            string output = Run(Start(80, "Wood", 1, rest: true) + "press Tab\n" + IntoPack(0) + "press Tab\n"
                + "press B\nwait 3\ndown Shift\npress B\nup Shift\nwait 1\nlook 0 0 -40\nhold Forward 5\n"
                + $"press Tab\ndown Ctrl\nclick {Pack}0,0\nup Ctrl\nshow\n");
            string last = output.Split("=== screen")[^1];
            Assert.Contains("state: Staying here", last);
            Assert.Contains("message (TopLeft): Too far away", last);
            // The refused Ctrl-click leaves the wood in slot 0.
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 1/50", last);
        }

        // The player steps back from what lies 2 m before them, so the bird, flown from the shoulder, perches
        // just short of it; the view goes down past the bird, shows what is there, Use is pressed.
        static string FlyAndUse(float back) =>
            $"look 0 1.6 40\nhold Backward {back:0.0#}\npress B\nwait 3\nmouse 0 -500\nwait 1\nshow\npress E\nwait 4\n";

        [Fact]
        public void FlownBirdTakesAnItemFromTheGround()
        {
            // The wood is put down before the perched bird, then taken back with Use.
            string output = Run(Start(80, "Wood", 2, rest: true) + "press Tab\n" + IntoPack(0) + "press Tab\n"
                + $"press B\nwait 3\npress Tab\nrightclick {Pack}0,0\npress Tab\nwait 1\nmouse 0 -500\nwait 1\nshow\npress E\nwait 4\npress Tab\nshow\n");
            // shows[^2] is the view looking down at the dropped wood before Use; shows[^1] is the
            // pack afterwards.
            string[] shows = output.Split("=== screen");
            Assert.Contains("hover: Wood x2 | [E] Pick up", shows[^2]);
            Assert.Contains("[message] Hrafn: Wood x2", output);
            // Both wood are back in slot 0 of the pack.
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 2/50", shows[^1]);
        }

        [Fact]
        public void FlownBirdPicksARipeBush()
        {
            // The bush is spawned after the 30 s rest on the shoulder, and FlyAndUse steps back
            // for 0.4 s so the bird perches short of it.
            string output = Run("wait 3\n/raiseskill birdbond 80\npress B\nwait 0.3\npress B\nwait 30\n/spawn RaspberryBush\nwait 1\n"
                + FlyAndUse(0.4f) + "press Tab\nshow\n");
            // Use picks three raspberries, which the test checks both in the bird's message and in
            // the amount of slot 0.
            Assert.Contains("[message] Hrafn: Raspberry x3", output);
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 3/50", output.Split("=== screen")[^1]);
        }

        [Fact]
        public void FlownBirdUsesAnItemStand()
        {
            // Use puts the pack's wood on the empty stand, and Use again takes it back.
            string output = Run(Start(100, "Wood", 1, rest: true) + "press Tab\n" + IntoPack(0) + "press Tab\n/spawn itemstandh\nwait 1\n"
                + FlyAndUse(0.5f) + "show\npress E\nwait 3\npress Tab\nshow\n");
            // shows[^3] comes before the first Use, shows[^2] after it (wood on the stand),
            // shows[^1] after the second Use with the inventory open.
            string[] shows = output.Split("=== screen");
            Assert.Contains("hover: Item stand | [E] Attach (Wood)", shows[^3]);
            Assert.Contains("hover: Item stand ( Wood ) | [E] Take", shows[^2]);
            Assert.Contains("cargo: Hrafn puts $item_wood on $piece_itemstandh", output);
            Assert.Contains("cargo: Hrafn takes $item_wood off $piece_itemstandh", output);
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 1/50", shows[^1]);
        }

        /// <summary>
        /// Skill 100 lets the flown bird open the chest; at 80 it does not.
        /// </summary>
        [Theory]
        [InlineData(100, true)]
        [InlineData(80, false)]
        public void FlownBirdOpensAChestFromItsLevel(int skill, bool opens)
        {
            // The player puts wood in a chest, then flies the bird to it, opens it and Ctrl-clicks the wood into the pack.
            string output = Run(Start(skill, "Wood", 1, rest: true) + "/spawn piece_chest_wood\nwait 1\nlook piece_chest_wood\npress E\nwait 0.5\n"
                + $"down Ctrl\nclick {Bag}\nup Ctrl\npress Tab\n" + FlyAndUse(0.4f) + "show\ndown Ctrl\nclick ContainerGrid/Root/Element 0,0\nup Ctrl\nshow\n");
            // shows[^3] is the screen from FlyAndUse before Use, shows[^2] the one after Use,
            // shows[^1] the one after Ctrl-clicking the chest slot.
            string[] shows = output.Split("=== screen");
            if (!opens)
            {
                // The flown bird sits at the chest, which offers it nothing to open.
                Assert.Contains("Birdheim_Hints: [W] take off", shows[^3]);
                float[] crow = Play.Vec(shows[^3], "in view: Crow"), chest = Play.Vec(shows[^3], "in view: piece_chest_wood");
                // The Crow and the chest must lie within 1.5 m of each other counted along x plus
                // z, so 0.8 + 0.6 = 1.4 passes; height is not compared.
                Assert.True(MathF.Abs(crow[0] - chest[0]) + MathF.Abs(crow[2] - chest[2]) < 1.5f, shows[^3]);
                Assert.DoesNotContain("hover: Chest", shows[^3]);
                Assert.DoesNotContain("container_name: Chest", shows[^2]);
                return;
            }
            Assert.Contains("hover: Chest | [E] Open", shows[^3]);
            Assert.Contains("container_name: Chest", shows[^2]);
            Assert.Contains("ContainerGrid/Root/Element 0,0/amount: 1/50", shows[^2]);
            Assert.Contains("cargo/grid/Root/Element 0,0/amount: 1/50", shows[^1]);
            // The wood has moved from the chest slot into pack slot 0, so the chest slot shows no
            // amount any more.
            Assert.DoesNotContain("ContainerGrid/Root/Element 0,0/amount", shows[^1]);
        }

        [Fact]
        public void OreInThePackIsLeftAtAPortal()
        {
            // One portal is spawned, the player walks 2.5 s the other way and spawns a second,
            // then walks towards it for 3 s; the asserts expect the ore left at the portal, the
            // pack weighing 0 and the ore in view.
            string output = Run(Start(80, "CopperOre", 1) + "press Tab\n" + IntoPack(0) + "press Tab\n"
                + "/spawn portal_wood\nlook 0 0 -30\nhold Forward 2.5\n/spawn portal_wood\nwait 1\nlook 0 1 2\nhold Forward 3\nwait 1\npress Tab\nshow\n");
            string last = output.Split("=== screen")[^1];
            Assert.Contains("portal: 1 thing(s) left at the portal (CopperOre x1)", output);
            Assert.Contains("message (Center): What your bird carried is left at the portal.", last);
            Assert.Contains("cargo/weight: 0/10", last);
            Assert.Contains("in view: CopperOre at (", last);
        }

        [Fact]
        public void ThePackShowsOnTheBirdWhileItHoldsSomething()
        {
            string output = Run(Start(80, "Wood", 1) + "look Crow\nshow\npress Tab\n" + IntoPack(0) + "press Tab\nwait 1\nshow\n"
                + $"press Tab\ndown Ctrl\nclick {Pack}0,0\nup Ctrl\npress Tab\nwait 1\nshow\n");
            // Play.Screens gives the screens from index 0: before packing, with the wood in the
            // pack, and after the Ctrl-click has emptied it.
            string[] shows = Play.Screens(output);
            Assert.Contains("in view: Crow at", shows[0]);
            Assert.DoesNotContain("Birdheim_Cargo", shows[0]);
            Assert.Contains("on Crow: Birdheim_Cargo (cargo)", shows[1]);
            // The cargo object shows on the Crow only while the pack holds something, so it is
            // absent from the first and last screens.
            Assert.DoesNotContain("Birdheim_Cargo", shows[2]);
        }

        [Fact]
        public void ABirdRestingInAHouseShowsItsPack()
        {
            // Materials are spawned and picked up over two short walks, the first bag slot is
            // right-clicked, the small bird house is chosen from the build menu and placed with
            // Attack while looking 9 m ahead, and Use is pressed on it.
            string output = Run(Start(80, "Wood", 1) + "press Tab\n" + IntoPack(0) + "press Tab\n"
                + "/spawn Hammer\nhold Forward 0.8\n/spawn FineWood 10\n/spawn Bronze 2\n/spawn Feathers 3\nhold Forward 0.8\nwait 0.5\n"
                + "press Tab\nrightclick Element 0,0\npress Tab\npress BuildMenu\nclick Birdheim_BirdHouseSmall\nlook 0 0 9\npress Attack\nwait 1\n"
                + "look Birdheim_BirdHouseSmall\npress Use\nwait 10\nshow\n");
            string last = Play.Screens(output)[^1];
            Assert.Contains("hover: Small bird house | Birds resting: 1/1", last);
            // The resting bird carries the resting cargo object because its pack still holds the
            // wood.
            Assert.Contains("on Birdheim_HousedBird: Birdheim_CargoResting (cargo)", last);
        }
    }
}
