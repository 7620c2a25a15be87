// Stand-in for the game's SimulationDistance: a plain replacement written for the Birdheim example and tests.
public struct SimulationDistance
{
}
