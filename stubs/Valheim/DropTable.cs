// Stand-in for the game's DropTable: a plain replacement written for the Birdheim example and tests.
public class DropTable
{
}
