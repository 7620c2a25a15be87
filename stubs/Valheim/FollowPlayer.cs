// Stand-in for the game's FollowPlayer: a plain stand-in (keeps an object, e.g. weather particles, over the player, or at the camera in free fly).
using System.Runtime.CompilerServices;
using UnityEngine;

public class FollowPlayer : MonoBehaviour
{
    public bool m_follow = true;
    public Vector3 m_offset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!m_follow) return;
        Camera camera = Utils.GetMainCamera();
        Player player = Player.m_localPlayer;
        Vector3 at;
        if (GameCamera.InFreeFly() || player == null)
        {
            if (camera == null) return;
            at = camera.transform.position;
        }
        else
        {
            at = player.transform.position;
        }
        transform.position = at + m_offset;
    }
}
