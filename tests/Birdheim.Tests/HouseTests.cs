using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // Job 13, the bird houses, played in the example: built with the hammer, used, emptied, let go, found into, broken.
    public class HouseTests
    {
        // The hammer is picked up first (so it lies in the first slot), then the small house's cost; the hammer is put in
        // hand, the small house chosen in the build menu and placed on the ground ahead (at 0, 0, 9).
        const string BuildSmall = @"wait 2
/spawn Hammer
hold Forward 0.8
/spawn FineWood 10
/spawn Bronze 2
/spawn Feathers 3
hold Forward 0.8
wait 0.5
press Tab
rightclick Element 0,0
press Tab
press BuildMenu
click Birdheim_BirdHouseSmall
look 0 0 9
press Attack
wait 1
look Birdheim_BirdHouseSmall
";

        // The bird flies to the house and into its seat.
        const string PutIn = "press Use\nwait 10\n";

        static string Run(string commands, string settings = "")
        {
            string root = Play.FreshRoot("[Bird]\nStarterBird = true\n" + settings);
            string output = Play.Run(commands, root);
            Assert.DoesNotContain("Exception", output);
            return output;
        }

        [Fact]
        public void BuildsBothHousesWithTheHammer()
        {
            string output = Run(@"wait 2
/spawn Hammer
hold Forward 0.8
/spawn FineWood 16
/spawn Bronze 2
/spawn Feathers 9
/spawn Iron 3
hold Forward 0.8
wait 0.5
press Tab
rightclick Element 0,0
press Tab
press BuildMenu
show
click Birdheim_BirdHouseSmall
look 2 0 9
press Attack
wait 1
look Birdheim_BirdHouseSmall
show
press BuildMenu
click Birdheim_BirdHouse
look -2 0 9
press Attack
wait 1
look Birdheim_BirdHouse
show
");
            string[] screens = Play.Screens(output);
            Assert.Equal(3, screens.Length);
            // The build menu offers both houses.
            Assert.Contains("PieceSelection/Birdheim_BirdHouseSmall/name: Small bird house", screens[0]);
            Assert.Contains("PieceSelection/Birdheim_BirdHouse/name: Bird house", screens[0]);
            // The small one stands, with one seat, and its cost (FineWood:6,Bronze:2,Feathers:3) was taken.
            Assert.Contains("hover: Small bird house | Birds resting: 0/1 | [E] Leave Hrafn here", screens[1]);
            Assert.Contains("in view: Birdheim_BirdHouseSmall at (", screens[1]);
            Assert.Contains("Small bird house | Fine Wood 10/6 | Bronze 0/2 | Feathers 6/3", screens[1]);
            // The large one has three seats and cost FineWood:10,Iron:3,Feathers:6.
            Assert.Contains("hover: Bird house | Birds resting: 0/3 | [E] Leave Hrafn here", screens[2]);
            Assert.Contains("in view: Birdheim_BirdHouse at (", screens[2]);
            Assert.Contains("Bird house | Fine Wood 0/10 | Iron 0/3 | Feathers 0/6", screens[2]);
        }

        [Fact]
        public void PutsTheBirdInAndTakesItAlong()
        {
            string output = Run(BuildSmall + PutIn + "show\nlook Birdheim_HousedBird\nwait 0.1\nshow\npress Use\nwait 3\nlook Birdheim_BirdHouseSmall\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.Contains("[message] Hrafn flies into the bird house.", output);
            Assert.Contains("[message] Hrafn rests in the bird house now, and you go on alone.", output);
            // Housed: it sits on its seat on the roof; the house is full.
            Assert.Contains("hover: Small bird house | Birds resting: 1/1", screens[0]);
            Assert.Contains("in view: Birdheim_HousedBird at (0.0, 1.6, 9.", screens[0]);
            Assert.Contains("hover: Hrafn | [E] Take along | [LeftShift + E] Let go", screens[1]);
            // Taken along: it comes out and follows, the seat is free again.
            Assert.Contains("[message] Hrafn comes with you.", output);
            Assert.Contains("hover: Small bird house | Birds resting: 0/1 | [E] Leave Hrafn here", screens[2]);
            Assert.DoesNotContain("Birdheim_HousedBird", screens[2]);
        }

        [Fact]
        public void LetsTheHousedBirdGoOnTheSecondAsk()
        {
            string output = Run(BuildSmall + PutIn + "look Birdheim_HousedBird\nwait 0.1\ndown AltPlace\npress Use\nshow\npress Use\nup AltPlace\nwait 3\npress Tab\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.Contains("Press again to let Hrafn go back to the wild.", screens[0]);
            Assert.Contains("[LeftShift + E] Again: let go for good", screens[0]);
            Assert.Contains("[message] Hrafn flies off to the wild.", output);
            // The house is empty and the band is back in the bag.
            Assert.DoesNotContain("Birdheim_HousedBird", screens[1]);
            Assert.Contains("inventory: Bird band x1", screens[1]);
        }

        [Fact]
        public void AHouseWithABirdIsNotRemovedAnEmptyOneGivesItsCostBack()
        {
            string output = Run(BuildSmall + PutIn + "press Remove\nwait 1\nshow\nlook Birdheim_HousedBird\nwait 0.1\npress Use\nwait 3\nlook Birdheim_BirdHouseSmall\npress Remove\nwait 2\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.Contains("message (Center): Can't remove this now", screens[0]);
            Assert.Contains("in view: Birdheim_BirdHouseSmall", screens[0]);
            Assert.DoesNotContain("Birdheim_BirdHouseSmall", screens[1]);
            foreach (string item in new[] { "FineWood", "Bronze", "Feathers" })
                Assert.Matches(@"in view: " + item + @" at \(0\.\d, 0\.\d, 9\.\d\)", screens[1]);
        }

        [Fact]
        public void BringsFindsIntoTheBoxWithTheMessage()
        {
            // A find about every tenth of a day: game time is skipped in steps short enough that each find is seen coming.
            string skipping = string.Concat(Enumerable.Repeat("/skiptime 45\nwait 5\n", 30));
            string output = Run(BuildSmall + PutIn + skipping + "show\n", "[BirdHouse]\nFindDays = 0.1\nFindAfterHours = 0\n");
            Match told = Regex.Match(output, @"\[message\] Hrafn brings (.+) to the bird house\.");
            Assert.True(told.Success, "no find was told of");
            // What was brought lies in the box (its floor is 1 m up), not on the ground.
            string screen = Play.Screens(output).Last();
            Assert.Matches(@"in view: \w+ at \(0\.\d, 1\.\d, 9\.\d\)", screen);
            // Besides treasure, what the meadows' plants and creatures hand out.
            Assert.Matches(@"bird house finds for Meadows: [1-9]\d* kinds", output);
            Assert.Matches(@"in view: (Feathers|Raspberry|PineCone|BeechSeeds) at \(\S+, 1\.\d, 9\.\d\)", screen);
            Assert.DoesNotMatch(@"in view: (Coins|Amber|AmberPearl|Ruby) at \(\S+, 0\.\d,", screen);
        }

        [Fact]
        public void SwapsTheHousedBirdForANewlyTamedOne()
        {
            // With the first bird housed, a wild crow is won over with the band (third slot) and a ring of seeds; the iron
            // makes the large house known, so two birds may be kept. Use on the housed bird then swaps the two.
            string tame = @"look 0 0 0
/spawn Birdheim_Band
hold Forward 0.5
/spawn BeechSeeds 10
/spawn Iron
hold Forward 0.5
wait 0.5
press 3
hold Backward 2
wait 100
hold Forward 2.2
look Crow
wait 0.1
press 3
wait 5
look Birdheim_HousedBird
hold Forward 0.8
look Birdheim_HousedBird
wait 0.1
press Use
wait 10
show
";
            string output = Run(BuildSmall + PutIn + tame);
            Match named = Regex.Match(output, @"\[message\] Now the crow is yours\. You call it (\w+)\.");
            Assert.True(named.Success, "no crow was tamed");
            string fresh = named.Groups[1].Value;
            Assert.Contains($"[message] {fresh} flies into the bird house and Hrafn comes out.", output);
            Assert.Contains($"[message] Hrafn comes with you; {fresh} rests in the bird house.", output);
            Assert.Contains($"hover: {fresh} | [E] Take along", Play.Screens(output).Last());
        }

        [Fact]
        public void ABrokenHouseGivesTheBirdBack()
        {
            // The hammer is put away, and the house is hit with bare hands until it breaks.
            string hits = string.Concat(Enumerable.Repeat("press Attack\nwait 0.8\n", 25));
            string output = Run(BuildSmall + PutIn + "press Tab\nrightclick Element 0,0\npress Tab\nhold Forward 0.3\n" + hits + "wait 3\nshow\n");
            Assert.Contains("[message] The bird house is broken: Hrafn comes back to you.", output);
            string screen = Play.Screens(output).Last();
            Assert.DoesNotContain("Birdheim_BirdHouseSmall", screen);
            Assert.DoesNotContain("Birdheim_HousedBird", screen);
        }
    }
}
