// Stand-in for the game's SimulationDistance: a plain stand-in (how many zones around the reference zone are kept loaded).
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }
}
