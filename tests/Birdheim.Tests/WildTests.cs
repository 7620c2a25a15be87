using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // Winning a wild bird with the band, the whistle, and the wild sparrows, played in the example.
    public class WildTests
    {
        // The band crafted at the workbench, the seeds picked up, the band used from the hotbar (slot 3), the player steps back.
        const string Band = @"/spawn piece_workbench
look 0 0 -5
/spawn LeatherScraps 2
/spawn CarrotSeeds 20
wait 1
hold Forward 0.5
wait 1
look piece_workbench
press Use
click RecipeElement(Clone)
click CraftButton
wait 3
press Esc
look -10 0 -2
press 3
show
hold Backward 2
";

        static string Root(string cfg) => Play.FreshRoot(cfg);

        [Fact]
        public void TheBandWinsAWildCrowThatBecomesYours()
        {
            // No sparrows about: they eat carrot seeds too.
            string output = Play.Run(Band + "wait 40\nlook Crow\nhold Forward 2.2\nlook Crow\nshow\npress 3\nwait 3\nhold Forward 3\nwait 5\nshow\n",
                Root("[Wild]\nSparrowsPerArea = 0\n"));
            Assert.Contains("You lay out a ring of 5 Carrot Seeds.", output);
            // The screen right after shows the ring: five seeds on the ground.
            string ring = output.Substring(output.IndexOf("): You lay out a ring"));
            ring = ring.Substring(0, ring.IndexOf("=== screen"));
            Assert.Equal(5, Regex.Matches(ring, @"in view: CarrotSeeds at [^\n]*0\.1, ").Count);
            Assert.Contains("Now the crow trusts you. Use the band on it.", output);
            Assert.Contains("hover: Crow | Trust 5/5 | [1-8] Put the band on", output);
            Assert.Contains("is yours. You call it", output);
            // It follows: the last screen has the crow with the player, who walked on.
            string last = output.Substring(output.LastIndexOf("=== screen"));
            Assert.Matches(@"in view: Crow at [^\n]*, 1\.\d m", last);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void RunningAtTheRingFrightensTheBirdOff()
        {
            string output = Play.Run(Band + "wait 20\nlook CarrotSeeds\ndown Shift\nhold Forward 2\nup Shift\nwait 30\nshow\n",
                Root("[Taming]\nFrightsToLeave = 1\n[Wild]\nSparrowsPerArea = 0\n"));
            Assert.Contains("has had enough frights and leaves.", output);
            Assert.DoesNotContain("trusts you", output);
        }

        [Fact]
        public void SparrowsComeByDayInTheMeadows()
        {
            string output = Play.Run("wait 300\nlook Birdheim_Sparrow\nshow\n");
            Assert.Contains("in view: Birdheim_Sparrow", output);
        }

        [Fact]
        public void SparrowsHopOnTheGroundAndStartleWithTheAlarm()
        {
            string steps = string.Concat(Enumerable.Repeat("wait 1\nshow\n", 6));
            string output = Play.Run("/spawn Birdheim_Sparrow 4\nhold Backward 2\nwait 5\nlook Birdheim_Sparrow\n" + steps
                + "hold Forward 1.2\nshow\nwait 2\nshow\n");
            // On the ground (y 0.0) the nearest sparrow's place changes from screen to screen.
            var landed = Regex.Matches(output, @"in view: Birdheim_Sparrow at \((-?[\d.]+), -?0\.0, (-?[\d.]+)\)").Select(m => m.Groups[1].Value + "," + m.Groups[2].Value).Distinct().Count();
            Assert.True(landed >= 3, output);
            // Walked at, they go up with the alarm call.
            Assert.Contains("heard: Birdheim_sparrow_alarm", output);
            string last = output.Substring(output.LastIndexOf("=== screen"));
            Assert.DoesNotMatch(@"in view: Birdheim_Sparrow at [^\n]*, [0-4]\.\d m", last);
        }

        [Fact]
        public void SparrowsCloseTogetherCallInTurns()
        {
            // Six sparrows about the player for two minutes, what is heard looked at every half second.
            string output = Play.Run("/spawn Birdheim_Sparrow 6\nhold Backward 2\n" + string.Concat(Enumerable.Repeat("wait 0.5\nshow\n", 240)),
                Root("[Wild]\nSparrowsPerArea = 0\n"));
            var calls = Play.Screens(output).SelectMany(screen => Regex.Matches(screen, @"heard: Birdheim_sparrow_(?!alarm)\S+(?: x(\d+))?")
                .SelectMany(m => Enumerable.Repeat(float.Parse(screen.Substring(0, screen.IndexOf(" s")), System.Globalization.CultureInfo.InvariantCulture),
                    m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1))).ToList();
            // A call waits 2.5 s after another within 25 m: only sparrows far apart call close after each other.
            int close = calls.Zip(calls.Skip(1), (a, b) => b - a).Count(gap => gap < 2f);
            Assert.True(calls.Count >= 20 && close * 3 < calls.Count, $"{calls.Count} calls, {close} within 2 s of the one before\n" + output);
        }

        [Fact]
        public void SparrowsAreCocksAndHens()
        {
            string output = Play.Run("/spawn Birdheim_Sparrow 2\nhold Backward 3\nwait 1\nshow\n", Root("[Wild]\nSparrowsPerArea = 0\n"));
            Assert.Contains("skin: Birdheim_Sparrow sparrow_cock", output);
            Assert.Contains("skin: Birdheim_Sparrow sparrow_hen", output);
        }
    }
}
