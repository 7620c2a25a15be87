// Stand-in for the game's Vector2i: a plain replacement written for the Birdheim example and tests.
public struct Vector2i
{
}
