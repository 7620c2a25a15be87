// Stand-in for the game's GameCamera: a plain stand-in (the camera follows the local player from behind along the player's look; free-fly camera off).
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;
    public static GameCamera instance => m_instance;

    public Camera m_camera;
    public AudioListener m_listner;
    public float m_distance = 4f;
    public float m_minDistance;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;
    public float m_eyeHeight = 1.6f;
    public Vector3 m_offset = new Vector3(0.5f, 0.3f, 0f);
    public bool m_freeFly;

    public void Awake()
    {
        m_instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null) m_camera = gameObject.AddComponent<Camera>();
        gameObject.tag = "MainCamera";
        m_listner = GetComponentInChildren<AudioListener>();
        if (m_listner == null)
        {
            GameObject ears = new GameObject("Listner");
            ears.transform.SetParent(transform, false);
            m_listner = ears.AddComponent<AudioListener>();
        }
    }

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool InFreeFly() => m_instance != null && m_instance.m_freeFly;

    public void LateUpdate()
    {
        float dt = Time.unscaledDeltaTime;
        UpdateCamera(dt);
        UpdateListner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        if (m_freeFly) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The view looks where the player's eye looks (the body's facing when it has none).
        Quaternion rotation = player.m_eye != null ? player.m_eye.rotation : player.transform.rotation;
        Vector3 look = rotation * Vector3.forward;
        Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * m_eyeHeight;
        Vector3 at = eye + rotation * m_offset - look * m_distance;
        transform.SetPositionAndRotation(at, rotation);
    }

    // The ears are at the player's head while the camera is behind it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        if (m_listner == null) return;
        Player player = Player.m_localPlayer;
        m_listner.transform.position = player != null ? player.transform.position + Vector3.up * m_eyeHeight : transform.position;
        m_listner.transform.rotation = transform.rotation;
    }
}
