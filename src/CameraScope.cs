using UnityEngine;

namespace Birdheim;

// Tracks Camera.Render nesting so world-space effects can tell whether the view
// being rendered contains the bird. Render can nest, so per-depth flags replace a
// single bool that would be cleared by the inner camera: bit (depth-1) records
// whether the camera at that depth was rendering a view with the bird.
internal static class CameraScope
{
  private static int s_depth;
  private static int s_withBird;

  public static bool Active => s_depth > 0 && s_depth <= 30 && (s_withBird & (1 << (s_depth - 1))) != 0;

  public static void Enter(bool viewWithBird)
  {
    s_depth++;

    if (viewWithBird && s_depth <= 30)
      s_withBird |= 1 << (s_depth - 1);
  }

  public static void Exit()
  {
    if (s_depth <= 0)
    {
      s_depth = 0;
      s_withBird = 0;

      return;
    }

    if (s_depth <= 30)
      s_withBird &= ~(1 << (s_depth - 1));

    s_depth--;
  }

  public static void Reset()
  {
    s_depth = 0;
    s_withBird = 0;
  }
}
