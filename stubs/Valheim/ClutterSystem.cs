// Stand-in for the game's ClutterSystem: a plain stand-in (grass is placed around the player, or around the camera in free fly; nothing is drawn).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public Vector3 m_center;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Camera camera = Utils.GetMainCamera();
        Player player = Player.m_localPlayer;
        if (camera == null && player == null) return;
        m_center = GameCamera.InFreeFly() || player == null ? camera.transform.position : player.transform.position;
    }
}
