// Stand-in for the game's LightLod: a plain stand-in (a light's range follows its base range and fades out far from the player, or from the camera in free fly).
using System.Runtime.CompilerServices;
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public float m_baseRange;
    public Light m_light;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null && m_baseRange <= 0f) m_baseRange = m_light.range;
    }

    public void Update()
    {
        if (m_light == null || !m_lightLod) return;
        float distance = Vector3.Distance(GetLightReferencePoint(), transform.position);
        float fade = Mathf.Clamp01(1f - (distance - m_lightDistance * 0.8f) / (m_lightDistance * 0.2f));
        m_light.range = m_baseRange * fade;
        m_light.enabled = fade > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 GetLightReferencePoint()
    {
        Camera camera = Utils.GetMainCamera();
        if (GameCamera.InFreeFly() || Player.m_localPlayer == null)
            return camera != null ? camera.transform.position : Vector3.zero;
        return Player.m_localPlayer.transform.position;
    }
}
