// Stand-in for the game's Utils: a plain stand-in (small helpers: prefab names, the main camera, flat distances).
using UnityEngine;

public static class Utils
{
    // A clone's name without "(Clone)" and anything after it.
    public static string GetPrefabName(string name)
    {
        int at = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (at >= 0) name = name.Substring(0, at);
        at = name.IndexOf(" (", System.StringComparison.Ordinal);
        if (at >= 0) name = name.Substring(0, at);
        return name.Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static Camera GetMainCamera() => Camera.main;

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
}
