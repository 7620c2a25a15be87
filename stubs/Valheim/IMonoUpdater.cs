// Stand-in for the game's IMonoUpdater: a plain replacement written for the Birdheim example and tests.
public interface IMonoUpdater
{
    void CustomFixedUpdate(float dt);
}
